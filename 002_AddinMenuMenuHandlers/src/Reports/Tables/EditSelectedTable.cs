/*
 * Handles the edit-selected-table commands. It starts a loading operation, takes the first widget
 * under the selection and continues only for a new-style table. It then awaits GetElectron for
 * that widget's schema id and passes the id and schema name to AfterEditTable. Errors become an
 * alert, and the finally block logs and ends the operation.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Reports.Tables
{
    [MenuHandler(Names = new[] { "edit_selected_table_ribbon", "edit_selected_table_menu" })]
    public class EditSelectedTable : ManageTables
    {
        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("EditSelectedTableButton");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override async Task Do(ICallContext context)
        {
            if (IsRunningOrLoading(context, false))
            {
                return;
            }

            try
            {
                Ctrl.API.SendTrackAnalytics(Analytics(context), context.Cts.Token);

                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("LoadingData")).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                var firstWidgetUnderSelection = GetFirstWidgetUnderSelection(context, false);
                // Reads as null || (!IsNewTableInfo && !IsNewTable). It stops when nothing is
                // selected, or when the widget is neither flagged IsNewTableInfo nor has a config
                // that WidgetHelpers.IsNewTable accepts. Returning here still runs the finally,
                // which ends the operation begun above.
                if (firstWidgetUnderSelection == null || !firstWidgetUnderSelection.IsNewTableInfo && !WidgetHelpers.IsNewTable(firstWidgetUnderSelection.Widget.Config))
                {
                    return;
                }
                var schemaId = firstWidgetUnderSelection.Widget.SafeSchemaId();
                var res = await GetElectron(context, schemaId).ConfigureAwait(false);

                // Resumes on the UI context because ConfigureAwait(false) on GetElectron may leave
                // the method on another thread.
                await AddinManager.UiContext.SynchronizationContext;

                if (res == null)
                {
                    return;
                }

                // Retitles the already running operation with the schema name rather than
                // beginning a second one.
                Ctrl.UI.SetLabelText(string.Format(Ctrl.RM.GetString("RefreshParam1"), firstWidgetUnderSelection.SafeSchemaName()));
                await AfterEditTable(context, schemaId, firstWidgetUnderSelection.SafeSchemaName());

                await AddinManager.UiContext.SynchronizationContext;
            }
            catch (Exception e)
            {
                Ctrl.Alerts.ErrorMessage(e.Message, false, null, null, null);
            }
            finally
            {
                DotNetUtils.LogHelper.Info("end EditSelectedTable");
                Ctrl.UI.EndOperation();
            }
        }

        protected override AnalyticsData Analytics(ICallContext context) => new AnalyticsDataExcel(AnalyticsConstants.EDIT_EXISTING_TABLE, context);
    }
}

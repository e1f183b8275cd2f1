/*
 * Upgrades the table widget under the current selection from TableVersion.type_1 to type_2 once
 * the user confirms. It finds the widget's Excel list object on the active sheet and loads the
 * widget's data with its dependencies. It then copies each server field's named range onto the
 * header cell at the same column position, and saves the new version in the document's widget
 * configs. Finally it refreshes the table data and turns the sheet tab white. After each
 * ConfigureAwait(false) await, the code awaits the UI synchronization context before touching
 * Excel objects again.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Options
{
    [MenuHandler(Names = new[] { "convert_table" })]
    public class ConvertTable : MenuHandlerBase
    {
        public async override Task Do(ICallContext context)
        {
            LogHelper.Info("ConvertTable");
            try
            {
                // get current widget table
                var currWidget = GetFirstWidgetUnderSelection(context);
                // Only legacy type_1 tables are converted; a missing widget or one at any other
                // version just logs a warning and exits.
                if (currWidget?.Widget == null || currWidget.Widget.Config.TableVersion != TableVersion.type_1)
                {
                    LogHelper.Warn($"No relevant table table found.");
                    return;
                }

                var sheet = context.RunningApp.Sh.AsWorksheet();
                // The list object is looked up by the widget's ListName on the active sheet,
                // because its header cells are what receive the named ranges below.
                var currTable = sheet.ListObjects.GetListObjectByName(currWidget.Widget.ListName);
                if (currTable == null)
                {
                    LogHelper.Error($"Table {currWidget.Widget.ListName} not found.");
                    return;
                }

                // Nothing is changed until the user answers Yes; any other answer returns before
                // the table is touched.
                var res = MessageBox.Show($"This process will replace legacy table {currWidget.Widget.SchemaName} with new table implementation .\r\nClick 'Yes' to continue.", "Question",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                if (res != DialogResult.Yes)
                    return;

                var progrText = string.Format(Ctrl.RM.GetString("RefreshParam1"), currWidget.Widget.SafeSchemaName());
                await Ctrl.UI.BeginOperation(true, true, context.Cts, progrText).ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;
                // This call fills WidgetDataForTable.OrderedFields, the server field list that the
                // loop below maps onto the existing columns.
                await Ctrl.TablesData.GetDataWithDependencies(context, new AddinInterfaces.Models.Widgets.Widgets(new[] { currWidget.Widget }, Ctrl)).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                LogHelper.Info($"Number of existing {currTable.ListColumns.Count} -> number of server {currWidget.Widget.WidgetDataForTable.OrderedFields.Count}");

                // copy the names of the columns
                for (int x = 0; x < currWidget.Widget.WidgetDataForTable.OrderedFields.Count; x++)
                {
                    // ListColumns is 1-based while OrderedFields is 0-based, so field x goes to
                    // column x + 1; with 5 server fields and 3 table columns the loop stops after
                    // x = 2, leaving fields 3 and 4 unmapped.
                    var i = x + 1;
                    if (i > currTable.ListColumns.Count)
                        break;

                    var currCol = currTable.ListColumns[i];
                    var col = currWidget.Widget.WidgetDataForTable.OrderedFields[x];
                    var cell = currCol.Range.FirstCell();
                    LogHelper.Info($"index=>{x} name=>{cell.Value.ToString()} cell=>{cell.TryGetAddress()}=>{col.Name}=>{col.Field}");
                    // create a copy of name if exists
                    cell.TrySetName(col.NamedRange);
                }

                // set new version
                currWidget.Widget.Config.TableVersion = TableVersion.type_2;
                // save config
                var widgets = Ctrl.WP.Widgets.For(context);
                // The version change above only affects the in-memory config until the configs in
                // AllConfigs are written to the document here.
                Ctrl.DataStorage.SaveWidgetConfigs(context.RunningApp.Document, widgets.AllConfigs, true);

                // update data
                await Ctrl.TablesData.RefreshData(context, false, new AddinInterfaces.Models.Widgets.Widgets(new[] { currWidget.Widget }, Ctrl), true,
                    new AddinInterfaces.Interfaces.AnalyticsDataExcel(AddinInterfaces.Interfaces.AnalyticsConstants.REFRESH_TABLE_DATA, context)).ConfigureAwait(false);

                // The refresh awaited above may resume off the UI context, so this returns to it
                // before the sheet tab is changed.
                await Ctrl.UI.SynchronizationContext;

                // changing the tab color to white will remove migration message from the top
                sheet.Tab.Color = ColorTranslator.ToOle(Color.White);

                currWidget = null;
                sheet = null;
                currTable = null;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failure partway through keeps
                // whatever steps already ran, such as a saved type_2 version without refreshed
                // data.
                ex.LogExceptionError(nameof(ConvertTable));
            }
            finally
            {
                // Runs on every exit path, including the early returns that happen before
                // BeginOperation is reached.
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Upgrade ExTable";
        }

        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}

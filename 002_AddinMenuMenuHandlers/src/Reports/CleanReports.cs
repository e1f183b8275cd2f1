/*
 * Menu handler, registered under five names, that asks for a yes/no confirmation and then has the
 * file cleaner delete objects. It then shows how many objects were deleted and lists their names.
 * Enabling comes from ReportBase, while visibility is overridden to always be true.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using Talvezo.DotNet.WinUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports
{
    [MenuHandler(Names = new string[] { "clean_reports", "clean_reports_functions_ribbon",
    "clean_reports_functions_menu", "clean_reports_functions_table_menu", "clean_reports_tables_ribbon"})]
    public class CleanReports : ReportBase
    {
        public override async Task Do(ICallContext context)
        {
            // This check sits before the try, so returning here skips the finally and
            // EndOperation.
            if (IsRunningOrLoading(context))
                return;
            try
            {
                // Declining returns inside the try, so the finally still calls EndOperation even
                // though BeginOperation was never reached.
                if (MessageBox.Show(Ctrl.RM.GetString("ConfirmQuestion"), Ctrl.RM.GetString("TalveZo"),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                await Ctrl.UI.BeginOperation(true, true, context.Cts, "Cleaning...").ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;
                // Clean adds names to this set and duplicates collapse, so three distinct names
                // give "deleted 3 objects" followed by the three names, one per line.
                HashSet<string> tablesSet = new HashSet<string>();
                await Ctrl.FileCleaner.Clean(context, tablesSet);
                var tablesList = string.Join("\r\n", tablesSet);
                Ctrl.Alerts.InfoMessage(string.Format("The clean operation has deleted {0} objects.\r\n{1}", tablesSet.Count, tablesList));
            }
            catch (Exception e)
            {
                // Any failure, including one thrown from Clean, shows only its message text.
                Ctrl.Alerts.ErrorMessage(e.Message);
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }

        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.Clear_32x32;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("CleanTablesButton");
        }

        public override bool IsVisible(ICallContext context)
        {
            return true;
        }
    }
}

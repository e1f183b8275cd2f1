/*
 * Saves the pivot table under the current selection as a drill-down favorite. Do finds the first
 * pivot table that overlaps the selection and shows a save dialog seeded with a unique default
 * name. On OK it reads template metadata from row 1 of the active sheet and clones that sheet
 * under a new template name. It then switches off refresh on the pivot cache, saves the favorites
 * list and raises a change event if the save succeeds. A second handler supplies the connect
 * ribbon root's icon and a tooltip that changes when the file check fails.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinUI;
using DotNetUtils;
using System;
using System.Drawing;
using System.Threading.Tasks;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using AddinAPI;

namespace AddinMenu.MenuHandlers.DrillDown
{
    [MenuHandler(Names = new[] { "drill_down_ribbon_save_favorite", "drill_down_ribbon_save_favorite_menu", "drill_down_ribbon_save_favorite_pivot", "drill_down_ribbon_save_favorite_preview_menu", "drill_down_ribbon_save_favorite_connect" })]
    public class DrillDownPivotSaveFavorites : DrillDownBase
    {
        public override async Task Do(ICallContext context)
        {
            // The selection is first clipped to the used range, so a selection lying wholly in
            // blank cells exits silently with no warning.
            var xlRange = context.RunningApp.App.AsExcelApp().SelectionIntersectWithUsedRange();
            if (xlRange.IsNullOrEmpty())
            {
                return;
            }

            Excel.PivotTable pivotTable = GetFirstPivotTable(context, xlRange);
            if (pivotTable == null)
            {
                Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("NoPivotTableFoundWarn"));
                return;
            }

            var doc = context.RunningApp.Document.AsWorkbook();
            // This list is used only to pick a non-clashing default name; the dialog gets its own
            // freshly loaded list, and that list is the one saved later.
            var fav = Ctrl.DataStorage.LoadFavorites(context.RunningApp.Document);

            var favDrillDown =
                new FavoriteDrillDown { DisplayName = fav.NewUniqueName("New Favorite") };

            using (var form = new FavoriteSaveAs
            {
                Context = context,
                ControlObjects = this.Ctrl,
                FavoriteDrillDowns =  Ctrl.DataStorage.LoadFavorites(context.RunningApp.Document),
                NewFavorite = favDrillDown
            })
            {

                if (form.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK)
                {
                    SendTrackAnalytics(context, AnalyticsConstants.DRILL_DOWN_FAVORITE);
                    var sheet = context.RunningApp.Sh.AsWorksheet();

                    // Row 1, columns B to E, hold the template id, template name, drill-down flag
                    // and header text, each read through a lenient conversion.
                    object cellValue = sheet.Cells[1, 2].Value;
                    favDrillDown.TemplateId = cellValue.ToIntOrZero();
                    cellValue = sheet.Cells[1, 3].Value;
                    favDrillDown.TemplateName = cellValue.ToStringOrNull();
                    cellValue = sheet.Cells[1, 4].Value;
                    favDrillDown.IsTemplateDrillDown = cellValue.ToBoolOrDefault();
                    cellValue = sheet.Cells[1, 5].Value;
                    DrillDownFavoriteHeader.Apply(favDrillDown, cellValue.ToStringOrNull());


                    favDrillDown.TemplatePivotTableName = pivotTable.Name;
                    // The new template sheet takes the next free name under the template prefix,
                    // and the active sheet is copied under that name.
                    favDrillDown.TemplateSheetName = doc.Sheets.GetNextSheetName(Ctrl.DrillDownAPI.TableTemplatePrefix);

                    LogHelper.Info(
                        $"CopyWorksheet: Favorites-> TemplatePivotTableName->{favDrillDown.TemplatePivotTableName}, TemplateSheetName={favDrillDown.TemplateSheetName}");
                    Ctrl.WorksheetManager.CloneWorksheet(doc, sheet, sheet, favDrillDown.TemplateSheetName);

                    // A failure here is only logged, so the favorite is still saved with its cache
                    // refresh left as it was.
                    try
                    {
                        LogHelper.Info("EnableRefresh -> false for pivot cache.");
                        pivotTable.PivotCache().EnableRefresh = false;
                    }
                    catch (Exception exception)
                    {
                        exception.LogExceptionError("EnableRefresh");
                    }

                    LogHelper.Info("CopyWorksheet: Saving favorites");
                    // The change event fires only when the save reports success, and it is keyed
                    // by the workbook's full path.
                    if (Ctrl.DataStorage.SaveFavorites(context.RunningApp.Document, form.FavoriteDrillDowns))
                    {
                        var docName = context.RunningApp.Document.AsWorkbook().FullName;
                        Ctrl.GlobalEventsPublisher.RaiseAfterDrillDownFavoritesChanged(docName, form.FavoriteDrillDowns);
                    }


                    context.RunningApp.Sh.AsWorksheet().SafeSelect();
                }
            }
        }

        // Walks the sheet's pivot tables by their 1-based index and returns the first whose
        // TableRange2, which includes page fields, intersects the range; returns null when none
        // overlaps.
        private Excel.PivotTable GetFirstPivotTable(ICallContext context, Excel.Range xlRange)
        {
            Excel.PivotTables pivotTables = xlRange.Worksheet.PivotTables();
            for (int count = pivotTables.Count, index = 1; index <= count; index++)
            {
                Excel.Range pivotTableRange = xlRange.Worksheet.PivotTables(index).TableRange2;
 
                // Intersect yields null when the two ranges share no cells.
                if (context.RunningApp.App.AsExcelApp().Intersect(pivotTableRange, xlRange) != null)
                {
                    return xlRange.Worksheet.PivotTables(index);
                }
            }

            return null;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // This menu item shows no icon.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AddPivotToFavoriteButton");
        }
    }

    [MenuHandler(Names = new[] { "drill_down_root_ribbon_connect" })]
    public class DrillDownRootConnect : DrillDownMenuRoot
    {
        public override Bitmap GetBitmap(ICallContext context)
        {
            return Properties.Resources.DrillDown_connect_48x48;
        }

        public override string GetToolTip(ICallContext context)
        {
            // Blocks synchronously on the async check, and shows the connect tooltip only when the
            // check returns false.
            if (!IsValidFileAndNotLoading(context).Result)
            {
                return Ctrl.RM.GetString("DrillDownRootConnectTooltip");
            }

            return base.GetToolTip(context);
        }
    }
}

/*
 * Base form for favorite drill-down dialogs. It fills a list box from the FavoriteDrillDowns
 * collection, and it deletes a named worksheet from the active workbook with Excel silenced and
 * then restored.
 */
using System;
using System.Windows.Forms;
using AddinInterfaces.Models;
using AddinManagers;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.DrillDown
{
    public class FavoritesBase : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        public FavoriteDrillDowns FavoriteDrillDowns { get; set; }

        protected void LoadFavorites(ListBox listBox)
        {
            // FavoriteDrillDowns must be set before this is called. Items are appended to whatever
            // the list already holds, each labelled by DisplayName and carrying its favorite.
            foreach (var favorite in FavoriteDrillDowns)
            {
                listBox.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<FavoriteDrillDown>(favorite.DisplayName, favorite));
            }
        }

        /// <summary>Deletes the sheet if present, with Excel silenced; failures are logged, not fatal.</summary>
        protected void TryDeleteSheet(string sheetName)
        {
            AppPropsState appState = null;
            try
            {
                appState = Context.RunningApp.App.AsExcelApp().SetSilent();
                Context.RunningApp.Document.AsWorkbook().TryDeleteSheetByName(sheetName);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex);
            }
            finally
            {
                // Runs even when silencing or deletion throws. If SetSilent itself failed,
                // appState is still null at this point.
                Context.RunningApp.App.AsExcelApp().ResumeFromSilent(appState);
            }
        }
    }
}

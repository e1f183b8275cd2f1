/*
 * Ribbon button that opens a widget selector in functions mode and types the chosen widget's name
 * into Excel. The name is put on the clipboard, Ctrl+V is sent to Excel to paste it, and then the
 * function separator is sent as keystrokes. The button is enabled only while
 * IsValidFileAndNotLoading reports true, and any failure in Do is logged.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "formula_bar_select_widget" })]
    public class FormulaBarSelectWidget : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            try
            {
                Widget chosenWidget = GetWidgetFromDialog(context, null, false, WidgetSelector.WidgetSelectorMode.functions);

                // When no widget comes back, nothing is copied, pasted or typed.
                if (chosenWidget != null)
                {
                    string parameterDelimiter = ExcelExtensions.ExcelExtensions.GetFunctionsSeparator();

                    Clipboard.SetText(chosenWidget.Config.WidgetName);
                    // The clipboard must hold the name before Ctrl+V is sent. The separator is
                    // sent afterwards so that it lands after the pasted name.
                    AppExtensions.AsExcelApp(context.RunningApp.App).SendKeys("^v", Type.Missing);
                    AppExtensions.AsExcelApp(context.RunningApp.App).SendKeys(parameterDelimiter, Type.Missing);
                }

            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(FormulaBarSelectWidget));
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("SelectReportButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsValidFileAndNotLoading(context).Result;
        }

    }
}

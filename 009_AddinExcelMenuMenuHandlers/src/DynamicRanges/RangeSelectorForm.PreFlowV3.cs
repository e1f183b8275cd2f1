using AddinExcelMenu.MenuHandlers.DynamicRanges.HtmlModels;
using AddinInterfaces.Models.DynamicRanges;
using ExcelExtensions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using static AddinExcelMenu.MenuHandlers.DynamicRanges.RangeSelectorForm;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    public partial class RangeSelectorForm
    {
    }
}

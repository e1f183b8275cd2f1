using AddinExcelMenu.MenuHandlers.DynamicRanges.HtmlModels;
using AddinInterfaces.Constants;
using AddinInterfaces.DynamicRangeSchema;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.GlobalWebControlsModels;
using AddinInterfaces.Models.WebFormInterfaces;
using AddinInterfaces.Providers;
using AddinInterfaces.Validators;
using AddinUI.WebFormModels;
using AddinUI.WebFormModels.Controls;
using AddinUI.WebFormModels.Controls.State;
using WELRAREX;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.XLAddinFoundation.AddinExtensions;
using Talvezo.XLAddinFoundation.AddinInterfaces.Interfaces.Factory;
using ExcelExtensions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;
using System.Text.Json.Nodes;
using static AddinExcelMenu.MenuHandlers.DynamicRanges.RangeSelectorForm;
using static AddinInterfaces.Constants.Enums;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    public partial class RangeSelectorForm
    {
    }
}

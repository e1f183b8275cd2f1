/*
 * Defines the task-pane base for Dynamic Ranges, built on MenuPaneBase, and two manage handlers
 * that differ only in the analytics event they send. The base creates a new
 * DynamicRangesHtmlControl on each call and uses the same role, feature-flag and versioned-file
 * rule for enabling. Its Do only sends analytics.
 */
using AddinAPI;
using AddinExcelMenu.MenuHandlers.DynamicRanges;
using AddinInterfaces.Interfaces.Data;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using InteropExcel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using AddinInterfaces.Models.DynamicRanges;
using AddinMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using ExcelExtensions;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
  public abstract class DynamicRangesViewBase : MenuPaneBase
  {
    protected override string PaneName => "Dynamic Ranges";

    /// <summary>
    /// No existing control is looked up here, unlike in the HTML base, so each call builds a new
    /// control bound to the controller and file path.
    /// </summary>
    protected override object CreateUserControl(ICallContext cntx) => 
      new DynamicRangesHtmlControl()
      {
        Ctrl = Ctrl,
        File = cntx.FilePath,
      };

    public override Bitmap GetBitmap(ICallContext context) => null;
    /// <summary>
    /// Enabled when the role hides the handler but the enable_connect_dynamic_ranges flag is on, or
    /// when the current file is valid and versioned.
    /// </summary>
    public override bool IsEnabled(ICallContext context)
    {
      if (!this.IsVisibleByRole() && Ctrl.UI.AddinManager.HasFeatureFlag("enable_connect_dynamic_ranges"))
      {
        return true;
      }
      if (this.IsCurrentFileValidAndVersioned(context))
      {
        return true;
      }

      return false;
    }

    public override Task Do(ICallContext context)
    {
      var ad = Analytics(context);
      if (ad != null)
      {
        Ctrl.API.SendTrackAnalytics(ad, context.Cts.Token);
      }

      return Task.CompletedTask;
    }
  }

  [MenuHandler(Names = new[] { "dynamic_ranges_manage_ribbon", "dynamic_ranges_manage_menu",
      "dynamic_ranges_manage_ribbon_connect", "dynamic_ranges_manage_menu_connect" })]
  public class DynamicRangesViewManageRibbon : DynamicRangesViewManageBase
  {
    protected override AnalyticsData Analytics(ICallContext context)
      => new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_MANAGE_RIBBON, context);
  }

  [MenuHandler(Names = new[] { "dynamic_ranges_manage_menu", "dynamic_ranges_manage_menu_connect" })]
  public class DynamicRangesViewManageMenu : DynamicRangesViewManageBase
  {
    // Registered for the menu entry names and reports the menu analytics constant instead of the
    // ribbon one.
    protected override AnalyticsData Analytics(ICallContext context)
      => new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_MANAGE_MENU, context);
  }
}

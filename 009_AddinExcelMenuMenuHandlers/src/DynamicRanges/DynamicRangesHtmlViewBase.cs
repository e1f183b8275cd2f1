/*
 * Provides the menu handlers for the HTML Dynamic Ranges task pane. A shared base decides whether
 * a handler is enabled, sends analytics and supplies the pane's control. Nested manage and add
 * variants build on it. The manage path sends analytics through the base Do, then toggles the pane
 * on the UI context. The add path sends analytics itself, opens the pane and gives the control a
 * new schema through AddNew. Both variants turn themselves off and change their tooltip for split
 * files with restrictions.
 */
using AddinAPI;
using AddinExcelMenu.MenuHandlers.DynamicRanges;
using AddinInterfaces.Interfaces.Data;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using InteropExcel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using AddinInterfaces.Models.DynamicRanges;
using AddinMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using System.Threading;
using AddinManagers.Helpers;
using ExcelExtensions;
using AddinInterfaces.Properties;
using Microsoft.Web.WebView2.Core;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
  public abstract class DynamicRangesHtmlViewBase : MenuHandlerHtmlBase
  {
    protected override string PaneName => "Dynamic Ranges";

    /// <summary>
    /// Uses the control returned by GetControl when there is one, so an existing control is kept
    /// instead of replaced. Only otherwise is a new control created, bound to the controller and
    /// the current file path.
    /// </summary>
    protected override object CreateUserControl(ICallContext cntx) =>
      GetControl(cntx) ?? new DynamicRangesHtmlControl()
      {
        Ctrl = Ctrl,
        File = cntx.FilePath,
      };

    public override Bitmap GetBitmap(ICallContext context) => null;

    /// <summary>
    /// Enabled in two cases: the role does not make the handler visible but the
    /// enable_connect_dynamic_ranges flag is on, or the current file is valid and versioned. Every
    /// other combination returns false.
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

    /// <summary>
    /// Only sends the event returned by Analytics, and a null result skips it. The returned task is
    /// already complete, so derived handlers that await it continue at once.
    /// </summary>
    public override Task Do(ICallContext context)
    {
      var ad = Analytics(context);
      if (ad != null)
      {
        Ctrl.API.SendTrackAnalytics(ad, context.Cts.Token);
      }

      return Task.CompletedTask;
    }

    [MenuHandler(Names = new[] { "dynamic_ranges_manage_html_ribbon", "dynamic_ranges_manage_html_menu",
        "dynamic_ranges_manage_html_ribbon_connect", "dynamic_ranges_manage_html_menu_connect" })]
    public class DynamicRangesViewHtmlManageRibbon : DynamicRangesHtmlViewManageBase
    {
      protected override AnalyticsData Analytics(ICallContext context)
        => new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_MANAGE_RIBBON, context);
    }

    public abstract class DynamicRangesHtmlViewManageBase : DynamicRangesHtmlViewBase
    {
      /// <summary>
      /// Split-file restrictions are checked before the base role, flag and file checks, and they
      /// win over them.
      /// </summary>
      public override bool IsEnabled(ICallContext context)
      {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
        {
          return false;
        }
        return base.IsEnabled(context);
      }

      public override string GetToolTip(ICallContext context)
      {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
          return SplitFileHelper.GetSplitFileTooltip(Ctrl);
        return base.GetToolTip(context);
      }

      /// <summary>
      /// Does nothing while IsRunningOrLoading reports true. Otherwise it sends analytics through
      /// the base Do, moves to the UI synchronization context and toggles the pane. Any exception
      /// is shown as an alert with its message rather than passed on.
      /// </summary>
      public override async Task Do(ICallContext context)
      {
        if (IsRunningOrLoading(context))
        {
          return;
        }

        try
        {
          await base.Do(context);

          await Ctrl.UI.SynchronizationContext;

          LogHelper.Info("DynamicRangesViewManageBase->click");

          // Send blocks until ShowHidePane has run on the UI context. The call context goes in as
          // the state argument and is cast back.
          context.UI.SynchronizationContext.Send(c => ShowHidePane(c as ICallContext), context);
        }
        catch (Exception ex)
        {
          Ctrl.Alerts.ErrorMessage(ex.Message);
        }
      }

      public override string GetLabel(ICallContext context) => Ctrl.RM.GetString(nameof(Resources.ManageDynamicRangeButton));
    }

    public abstract class DynamicRangesHtmlViewAddBase : DynamicRangesHtmlViewBase
    {
      protected abstract InteropExcel.Range GetRange(ICallContext context);

      public override bool IsEnabled(ICallContext context)
      {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
        {
          return false;
        }

        return base.IsEnabled(context);
      }

      public override string GetToolTip(ICallContext context)
      {
        if (SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl))
          return SplitFileHelper.GetSplitFileTooltip(Ctrl);
        return base.GetToolTip(context);
      }

      /// <summary>
      /// Does not call the base Do, so analytics are sent here only once. The pane is then shown
      /// with a schema whose ListRange wraps the range from GetRange.
      /// </summary>
      public override async Task Do(ICallContext context)
      {
        if (IsRunningOrLoading(context)) return;

        LogHelper.Info("DynamicRangesViewAddBase->click");

        var ad = Analytics(context);
        if (ad != null)
        {
          Ctrl.API.SendTrackAnalytics(ad, context.Cts.Token);
        }

        await ShowDynamicRangesPane(context, new DynamicRangeSchema
        {
          ListRange = new SelectedRange(GetRange(context))
        });
      }

      /// <summary>
      /// Toggles the pane and calls AddNew only when the result is a CustomTaskPane whose content
      /// is a DynamicRangesHtmlControl. If either cast fails, nothing is added. Errors show the
      /// full exception text after the class name.
      /// </summary>
      protected virtual async Task ShowDynamicRangesPane(ICallContext context, DynamicRangeSchema dynamicRangeSchema)
      {
        try
        {
          await Ctrl.UI.SynchronizationContext;

          if (ShowHidePane(context) is CustomTaskPane pane && pane.ContentControl is DynamicRangesHtmlControl control)
          {
            await Ctrl.UI.SynchronizationContext;

            await control.AddNew(context, dynamicRangeSchema);
          }
        }
        catch (Exception ex)
        {
          Ctrl.Alerts.ErrorMessage("DynamicRangesViewAddBase:" + ex);
        }
      }

      public override string GetLabel(ICallContext context) => Ctrl.RM.GetString(nameof(Resources.AddDynamicRangeButton));
    }

    [MenuHandler(Names = new[] { "dynamic_ranges_add_html_ribbon", "dynamic_ranges_add_html_ribbon_connect" })]
    public class DynamicRangesViewHtmlAdd : DynamicRangesHtmlViewAddBase
    {
      protected override AnalyticsData Analytics(ICallContext context)
        => new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_ADD_RIBBON, context);

      // This ribbon entry supplies no range, so the schema's ListRange is built from null.
      protected override InteropExcel.Range GetRange(ICallContext context) => null;
    }
  }
}

/*
 * Implements the root Dynamic Ranges ribbon button. A click does nothing; the button picks its
 * icon, tooltip, visibility and enabled state from the document, the user's role and a feature
 * flag. Init also subscribes to BeforeDataFill. Before dynamic range data is filled, the handler
 * compares each existing range's size on the sheet with the incoming data. Unless auto update is
 * on, it shows the changed ranges in a dialog, and any answer other than OK marks the event
 * arguments as cancelled.
 */
using Talvezo.DotNet.WinUtils;
using DotNetUtils;
using AddinAPI;
using AddinMenu.MenuHandlers;
using AddinInterfaces.Interfaces;
using System.Drawing;
using System;
using System.Threading.Tasks;
using AddinExcelMenu.Properties;
using System.Windows.Forms;
using AddinInterfaces.Models.DynamicRanges;
using ExcelExtensions;
using AddinInterfaces.Interfaces.Data;
using AddinUI;
using System.Linq;
using AddinManagers;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
  [MenuHandler(Names = new[] { "dynamic_ranges_root_ribbon", "dynamic_ranges_root_ribbon_connect" })]
  public class DynamicRangesViewRoot : MenuHandlerBase
  {

    public override Task Do(ICallContext context)
    {
      // nothing to do, disabled if no permissions.
      return Task.CompletedTask;
    }

    // The disabled-refresh icon comes first whenever a document is open and refresh is not enabled
    // for it. Otherwise the icon depends only on whether the role makes the handler visible.
    public override Bitmap GetBitmap(ICallContext context)
    {
      if (context != null)
      {
        if (context.RunningApp?.Document != null)
        {
          if (!Ctrl.DataStorage.IsEnableDynamicRangeRefresh(context.RunningApp.Document).ToBoolOrDefault())
          {
            return Resources.DynamicRanges_DisabledRefresh_48x48;
          }
        }   
      }

      return this.IsVisibleByRole() ? Resources.DynamicRanges_48x48 : Resources.DynamicRanges_Connect_48x48;
    }

    public override string GetLabel(ICallContext context) => Ctrl.RM.GetString(nameof(Resources.DynamicRanges));

    // Tooltips are chosen in this order: refresh disabled for the open document, then a CSV file,
    // then a disabled button. An enabled button gets an empty tooltip.
    public override string GetToolTip(ICallContext context)
    {
      if (context != null)
      {
        if (context.RunningApp?.Document != null)
        {
          if (!Ctrl.DataStorage.IsEnableDynamicRangeRefresh(context.RunningApp.Document).ToBoolOrDefault())
          {
            return Ctrl.RM.GetString(nameof(Resources.DynamicRangesRefreshTooltip));
          }
        }
      }
      if (ExcelUtils.IsCsvFile(context.FilePath))
      {
        return Ctrl.RM.GetString(nameof(Resources.CSVFileNotSupportedTooltip));
      }
      if (!IsEnabled(context))
      {
        return Ctrl.RM.GetString(nameof(Resources.DisabledFileboxTooltip));
      }
      return string.Empty;
    }

    public override void Init()
    {
      base.Init();
      // base.Init runs first. From then on the handler stays attached, so it runs for every data
      // fill raised after initialization.
      Ctrl.DynamicRangeEventsSubscriber.BeforeDataFill += DynamicRangeEventsSubscriber_BeforeDataFill;
    }

    private void DynamicRangeEventsSubscriber_BeforeDataFill(ICallContext context, DynamicRangesSchemas schemas, DynamicRangesData datas, DynamicRangeArgs args)
    {
      // There is nothing to compare when either the schemas or the data are empty.
      if (!schemas.Any() || !datas.Any())
      {
        return;
      }
      if (Ctrl.DataStorage.IsEnableDynamicRangeAutoUpdate(context.RunningApp.Document))
      {
        // auto update so that no need to show the dialog
        return;
      }
      var outdatedDynamicRanges = new DynamicRangesSchemas();
      foreach (var data in datas)
      {
        if (!data.Any())
        {
          // skip empty/deleted ranges
          continue;
        }
        if (!Ctrl.Draw.IsDynamicRangeExists(context, data.Id))
        {
          continue;
        }
        var schema = schemas.GetById(data.Id);
        SelectedRange tableArea = null;
        SelectedRange selectedArea = null;

        if (schema == null)
        {
          continue;
        }
        // Ranges whose table and selected areas cannot be read are skipped. On success, tableArea
        // is filled by reference.
        if (!Ctrl.Draw.GetDynamicRangeInfo(context, data.Id, ref tableArea, ref selectedArea))
        {
          continue;
        }

        // A range is outdated when its table area on the sheet has a different shape from the new
        // data. For example, a 10 by 3 area receiving 12 rows of 3 values gives 10 != 12, so it is
        // added. data[0] exists here because empty data was skipped above.
        if (tableArea.Range.Rows.Count != data.Count ||
            tableArea.Range.Columns.Count != data[0].Count)
        {
          DotNetUtils.LogHelper.Info($"Something changed in dynamic range: range rows={tableArea.Range.Rows.Count} data rows={data.Count}, range cols={tableArea.Range.Columns.Count} data cols={data[0].Count}");
          outdatedDynamicRanges.Add(schema);
        }
      }
      if (!outdatedDynamicRanges.Any())
      {
        DotNetUtils.LogHelper.Info("No dynamic ranges had changes. Skipping the dialog.");
        return;
      }

      // The dialog lists only the outdated schemas. Any result other than OK, such as closing it,
      // sets Cancel on the event arguments.
      using (var form = new DynamicRangeUpdate { ControlObjects = Ctrl,Context = context, Schemas = outdatedDynamicRanges })
      {
        var result = form.ShowDialog(context.RunningApp.ActiveWin32Window());
        if (result != DialogResult.OK)
        {
          args.Cancel = true;
        }
      }
    }

    // Hidden only when the role hides it and the enable_connect_dynamic_ranges flag is off. With
    // the flag on, such a role still sees the button, with the connect icon unless refresh is
    // disabled.
    public override bool IsVisible(ICallContext context)
    {
      if (!this.IsVisibleByRole() && !Ctrl.UI.AddinManager.HasFeatureFlag("enable_connect_dynamic_ranges"))
      {
        return false;
      }

      return true;
    }

    // Same rule as the pane bases: enabled for a role without visibility when the flag is on, or
    // for any valid, versioned current file.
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
  }
}

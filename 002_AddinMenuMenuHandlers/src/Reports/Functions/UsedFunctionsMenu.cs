/*
 * Reports functions that the workbook uses but lacks, and lets the user add them from the ribbon.
 * Do calls GetMissingFunctions, which runs the "MissingFunction" data check and passes the first
 * name set in its result through GetMissingItems. GetMissingItems drops the names whose widget is
 * loaded and whose control named range has a value in the workbook. If any names remain, a modal
 * WidgetViewer in functions mode is shown; when it reports new widgets, schemas and data are
 * refreshed inside a UI busy operation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Widgets;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Reports.Functions;

[MenuHandler(Names = ["used_functions_tables_ribbon"])]
public class UsedFunctionsMenu : UsedObjectsBase, IMissingFunctionsProvider
{
    /// <summary>
    /// The refresh in Do passes this to record the run as a report refresh.
    /// </summary>
    protected override AnalyticsData Analytics(ICallContext context)
    {
        return new AnalyticsDataExcel(AnalyticsConstants.REPORT_REFRESH, context);
    }

    public override async Task Do(ICallContext context)
    {
        try
        {
            // An empty list means the check failed or found nothing, so no dialog opens.
            var widgetsToCheck = (await GetMissingFunctions(context)).ToList();
            if (!widgetsToCheck.Any())
            {
                LogHelper.Info("[UsedFunctionsMenu] - no missing functions, no need to show WidgetViewer modal");
                return;
            }

            using (var widgetViewer = new WidgetViewer(widgetsToCheck)
                   {
                       ControlObjects = Ctrl,
                       Mode = WidgetViewer.WidgetSelectorMode.functions,
                       Context = context,
                   })
            {
                // The dialog is modal and owned by the host's active window, so the refresh below
                // starts only after the user closes it.
                widgetViewer.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window());
                if (widgetViewer.HasNewWidgets)
                {
                    try
                    {
                        // The busy state starts before the refresh so the finally block can always
                        // end it; refresh errors are only logged, not shown as an alert.
                        await Ctrl.UI.BeginOperation(true, true, context.Cts,
                            Ctrl.RM.GetString("RefreshData")).ConfigureAwait(false);
                        // The awaits with ConfigureAwait(false) may resume off the UI thread, so
                        // each step switches back before touching the UI.
                        await Ctrl.UI.SynchronizationContext;
                        await Ctrl.WP.RefreshSchemasAndData(context, Analytics(context)).ConfigureAwait(false);
                        await Ctrl.UI.SynchronizationContext;
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError(nameof(UsedFunctionsMenu), null);
                    }
                    finally
                    {
                        // The catch may run on a pool thread, so control returns to the UI thread
                        // before EndOperation.
                        await Ctrl.UI.SynchronizationContext;
                        Ctrl.UI.EndOperation();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Ctrl.Alerts.ErrorMessage(ex.Message);
        }
    }


    public async Task<IEnumerable<WidgetMissingItem>> GetMissingFunctions(ICallContext context)
    {
        try
        {
            var testResult = await Ctrl.DataErrorsTester.ValidateByName(context, "MissingFunction");
            // Any other result shape counts as nothing missing; only Item1 of the tuple is read.
            if (testResult.CustomInfo is not Tuple<HashSet<string>, HashSet<string>> t)
                return [];

            var widgetsToCheck = t.Item1;

            // Widgets are read on the UI thread.
            await Ctrl.UI.SynchronizationContext;
            var mode = WidgetViewer.WidgetSelectorMode.functions;
            var widgets = GetWidgets(context, mode);
            return GetMissingItems(context, widgets, widgetsToCheck, mode)
                .ToList();
        }
        catch (Exception ex)
        {
            ex.LogExceptionError($"{GetType().Name}.GetMissingFunctions");
            return [];
        }
    }

    public override Bitmap GetBitmap(ICallContext context)
    {
        return Resources.Functions_32x32;
    }

    public override string GetLabel(ICallContext context)
    {
        return Ctrl.RM.GetString("UsedObjectsButton");
    }

    public override bool IsVisible(ICallContext context)
    {
        // The button appears only when the document is in new functions mode.
        return Ctrl.WP.IsNewFunctionsMode(context);
    }

    /// <summary>
    /// Finds missing functions.
    /// </summary>
    protected override IEnumerable<WidgetMissingItem> GetMissingItems(ICallContext context, Widgets widgets,
        HashSet<string> widgetsToCheck, WidgetViewer.WidgetSelectorMode mode)
    {
        foreach (var key in widgetsToCheck)
        {
            // Outside functions mode the key is parsed as an integer, giving 0 when it is not
            // numeric, and then turned into a widget key.
            var widget = mode == WidgetViewer.WidgetSelectorMode.functions
                ? widgets.GetFunctionByName(key)
                : widgets.GetWidgetByKey(WidgetBaseInfo.BuildWidgetKey(key.ToIntOrZero()));

            // A name is skipped only when its widget exists and its control named range has a
            // value; an unknown name still yields an item with a null Widget.
            if (widget != null && context.RunningApp.Document.AsWorkbook().TryGetNamedValue(widget.WidgetControlNamedRange) != null)
            {
                continue;
            }

            // SchemaId comes from the same parse, so key "42" gives 42 and a function name gives
            // 0.
            var item = new WidgetMissingItem
            {
                Widget = widget,
                Key = key,
                Table = false,
                HasControlNamedRange = false,
                SchemaId = key.ToIntOrZero()
            };
            yield return item;
        }
    }

    public override bool IsLoggedOutVisible(ICallContext context)
    {
        // The button stays visible even when no user is logged in.
        return true;
    }
}

/*
 * Refreshes a single table or function widget by id, and adds helpers to the nested notification
 * sink that gather metric widgets per open file. Table refreshes update the table data and then
 * redraw the widget at its table's first cell. Function refreshes clear the caller-info cache,
 * update the function data and force its formulas to recalculate.
 */
using AddinInterfaces.Draw;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using AddinManagers.Notifications;
using ExcelExtensions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DotNetUtils.Interfaces;

namespace TelteBex
{
    public partial class ExcelAddinManager : AddinManager, IExceptionNotifier
    {
        #region Nested type: AddinNotificationSink

        private sealed partial class AddinNotificationSink : INotificationEventSink
        {

            private Dictionary<string, List<Widget>> MetricFiles()
            {
                // Files with no metric widgets are left out, so every value in the dictionary is a
                // non-empty list.
                return OpenFiles().Select(file => (file, FileMetrics(file)))
                    .Where(f => f.Item2.Count > 0).ToDictionary(f => f.Item1, f => f.Item2);
            }

            private List<Widget> FileMetrics(string file)
    {
    return _manager.Widgets.For(file).GetWidgetsByFileName(file).Values.Where(w=>WidgetHelpers.IsMetric(w.Config)).ToList();
    }

    private static string Key(int templateId)
    {
    return templateId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null values are ignored; if all are null, DefaultIfEmpty supplies a single null, so the
    /// result is null rather than an exception.
    /// </summary>
    private static long? Max(params long?[] values) => values.Where(v => v.HasValue).DefaultIfEmpty().Max();
    }

    #endregion

        public async Task<Widget> RefreshTableAsync(CallContext context, string id, bool table)
        {
            if (table)
            {
                // The refreshed widget may be null, in which case nothing is drawn and null is
                // returned.
                var widget = await ControlObjects.TablesData.AddOrUpdate(context, id.ToIntOrZero(), true).ConfigureAwait(false);
                // After ConfigureAwait(false), this await comes before any workbook or drawing
                // calls.
                await ControlObjects.UI.SynchronizationContext;

                if (widget != null)
                {
                    var firstTableCellIfExists = WidgetDraw.GetFirstTableCellIfExists(context.RunningApp.Document.AsWorkbook(), widget.ListName);
                    // The draw target is the sheet and address of the table's first cell; a
                    // missing table is only logged.
                    if (firstTableCellIfExists != null)
                    {
                        ControlObjects.Draw.Draw(context, widget, firstTableCellIfExists.TryGetParentSheetName(), firstTableCellIfExists.TryGetAddress());
                    }
                    else
                    {
                        LogHelper.Error("Error drawing -> can't find cell/table " + widget.ListName);
                    }
                }

                return widget;
            }

            // The cache is cleared before the function data is updated.
            ControlObjects.CallerInfoProvider?.ClearCache();

            var function = await ControlObjects.FunctionsData.AddOrUpdate(context, id.ToIntOrZero(), false).ConfigureAwait(false);
            await ControlObjects.UI.SynchronizationContext;

            // Recalculation runs only when a function was returned.
            function?.ForceFunctionRecals(context.RunningApp, ControlObjects.NameRangesManager);

            return function;
        }

    }
}

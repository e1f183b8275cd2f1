using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

using AddinAPI;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using ExcelExtensions;
using DotNetUtils;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// Implements the <c>publish_to_dashboard</c> agent command.
    ///
    /// Publishes a range of the current workbook as a dashboard widget.
    /// The command is fully parameterized: the caller supplies the range address,
    /// the target dashboard (by id or name – auto-created if missing), and an optional widget name.
    ///
    /// Agent parameters (used via <c>AgentParams</c>):
    /// <list type="bullet">
    ///   <item><c>rangeAddress</c>: required – range on the current workbook to publish as a widget.</item>
    ///   <item><c>dashboardId</c>: optional integer – target dashboard id. If absent, resolves/creates by <c>dashboardName</c>.</item>
    ///   <item><c>dashboardName</c>: optional string – target dashboard name (case-insensitive). Used when <c>dashboardId</c> is absent.</item>
    ///   <item><c>widgetName</c>: optional string – widget display name (default: "widget1").</item>
    /// </list>
    /// At least one of <c>dashboardId</c> or <c>dashboardName</c> must be provided; otherwise
    /// <see cref="AgentRequiredParamException"/> is thrown.
    /// </summary>
    [MenuHandler(Names = new[] { "publish_to_dashboard" })]
    public class PublishToDashboardCommand : MenuHandlerBase
    {
        public override Bitmap GetBitmap(AddinInterfaces.Interfaces.ICallContext context) => null;

        public override string GetLabel(AddinInterfaces.Interfaces.ICallContext context) => "Publish to Dashboard";

        public override async Task Do(AddinInterfaces.Interfaces.ICallContext context)
        {
            try
            {
                var rangeAddress = AgentParams.Required(context, "rangeAddress");
                var dashboardIdStr = AgentParams.Optional(context, "dashboardId", null);
                var dashboardName = AgentParams.Optional(context, "dashboardName", null);
                var widgetName = AgentParams.Optional(context, "widgetName", "widget1");

                // A whitespace-only id or name counts as absent. If both are given, the id wins
                // and the name is ignored.
                if (string.IsNullOrWhiteSpace(dashboardIdStr) && string.IsNullOrWhiteSpace(dashboardName))
                {
                    throw new AgentRequiredParamException("dashboardId|dashboardName",
                        "either 'dashboardId' or 'dashboardName' must be provided");
                }

                var (dashboardId, dashboardCreated) = await ResolveDashboardId(context, dashboardIdStr, dashboardName);
                if (!dashboardId.HasValue)
                {
                    throw new InvalidOperationException(
                        $"Could not resolve dashboard from id='{dashboardIdStr}' name='{dashboardName}'");
                }

                var excelApp = context.RunningApp.App.AsExcelApp();
                var range = excelApp.Range[rangeAddress];
                var selectedRange = new SelectedRange(range);

                // range.Worksheet.Name is the sheet that actually owns the cells; the caller's
                // rangeAddress may be a bare defined name that carries no sheet qualifier.
                // Pinning the sheet makes the published reference point at the right data.
                var sheetName = range.Worksheet.Name;

                // QualifiedAddress returns null when Excel gives no address, so the caller's own
                // text is used as-is and may be unqualified.
                var sourceAddress = QualifiedAddress(sheetName, range.TryGetAddress(false, false));
                if (sourceAddress == null)
                {
                    sourceAddress = rangeAddress;
                }

                bool valueCheckFailed;
                var valueCheck = TryReadValueCheck(range, out valueCheckFailed);

                var workbook = (Excel.Workbook)context.RunningApp.Document;
                // The file box is named after the saved file path when there is one, otherwise
                // after the workbook name, with the extension dropped in both cases (Book1.xlsx
                // becomes Book1).
                var fileBoxName = context.File?.FilePath != null
                    ? System.IO.Path.GetFileNameWithoutExtension(context.File.FilePath)
                    : System.IO.Path.GetFileNameWithoutExtension(workbook.Name);

                var publishParams = new PublishRangeParams
                {
                    WidgetName = widgetName,
                    SelectedObject = selectedRange,
                    SheetName = sheetName,
                    DashboardId = dashboardId.Value,
                    NewFileBoxParams = new AddinInterfaces.Models.Connect.FileBoxParams
                    {
                        FileBoxName = fileBoxName,
                        FileBoxParent = Ctrl.AppContext.ConfigSettings.ConnectFileBoxParentId
                    }
                };

                // Resolve the server base URL: prefer Host, fall back to DefaultServerUrl.
                var serverUrl = (Ctrl.AppContext.ConfigSettings.Host
                                 ?? Ctrl.AppContext.ConfigSettings.DefaultServerUrl).TrimEnd('/');

                // Report the dashboard page as the link target for the agent.
                var dashboardLink = $"{serverUrl}/#/dashboards/{dashboardId.Value}/widgets";

                var apiResult = await Ctrl.PublishObjectData.PublishRangeAndSubmit(
                    context,
                    this,  // IFileSubmitHandler
                    publishParams,
                    new AnalyticsDataExcel(
                        AnalyticsConstants.SUBMIT_CREATE_NEW_EMBEDDED_ITEM_CONNECT,
                        context
                    )
                );

                // Only a non-null Widget counts as success; a null result and a result with a
                // failure reason both lead to the throw below.
                if (apiResult?.Widget != null)
                {
                    Ctrl.PublishObjectData.HighlightPublishItem(context, apiResult.Widget.NameRangeName);
                    LogHelper.Info($"PublishToDashboardCommand: published range '{rangeAddress}' to dashboard {dashboardId.Value}, link={dashboardLink}");
                }
                else
                {
                    // A null Widget means the server failed or refused; do not report success.
                    var failure = apiResult?.FailureReason ?? SubmitFailureReason.Unspecified;
                    LogHelper.Warn($"PublishToDashboardCommand: publish to dashboard {dashboardId.Value} returned no item; reason={failure}");
                    throw new InvalidOperationException(FailureMessage(dashboardId.Value, apiResult));
                }

                // A non-positive id is tolerated: BuildResult then reports widgetId as null
                // instead of failing the command.
                if (apiResult.Widget.WidgetIdRet <= 0)
                {
                    LogHelper.Warn($"PublishToDashboardCommand: dashboard {dashboardId.Value} returned no widget id");
                }

                context.Agent.Result = BuildResult(dashboardId.Value, dashboardCreated, dashboardLink,
                    apiResult.Widget, widgetName, sheetName, sourceAddress, valueCheck, valueCheckFailed);
            }
            catch (AgentRequiredParamException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Every other failure is logged here and then rethrown, so the agent still
                // receives the exception.
                ExceptionUtils.LogExceptionError(exc, "PublishToDashboardCommand", null, true);
                throw;
            }
        }

        // Sheet names that can be used unquoted as a reference prefix.
        private static readonly Regex PlainSheetName = new Regex(@"^[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.Compiled);

        // Sheet names that read like a cell reference (e.g. `H1`) must be quoted.
        private static readonly Regex CellLikeName = new Regex(@"^[A-Za-z]{1,3}\d+$", RegexOptions.Compiled);

        /// <summary>
        /// Builds fully qualified A1 text for a published range: when <paramref name="sheetName"/>
        /// is set, bare addresses are given their owning sheet (quoted as needed for names with
        /// spaces or punctuation).
        /// </summary>
        internal static string QualifiedAddress(string sheetName, string localAddress)
        {
            if (string.IsNullOrEmpty(localAddress))
            {
                return null;
            }
            if (string.IsNullOrEmpty(sheetName))
            {
                return localAddress;
            }
            // A name must be quoted if it has spaces or punctuation, starts with a digit, or looks
            // like a cell reference. For example, Sales stays bare, but H1 becomes 'H1' and
            // O'Brien becomes 'O''Brien', with embedded quotes doubled.
            var prefix = (PlainSheetName.IsMatch(sheetName) && !CellLikeName.IsMatch(sheetName))
                ? sheetName
                : "'" + sheetName.Replace("'", "''") + "'";
            return prefix + "!" + localAddress;
        }

        /// <summary>
        /// Builds the publish_to_dashboard command result published in the agent envelope's
        /// <c>result</c>. Key names are the agreed public contract: do not rename or remove keys.
        /// </summary>
        internal static object BuildResult(
            int dashboardId,
            bool dashboardCreated,
            string dashboardLink,
            PublishItemWidget widget,
            string requestedWidgetName,
            string sheetName,
            string rangeAddress,
            PublishValueCheck valueCheck,
            bool valueCheckFailed = false)
        {
            return new
            {
                dashboardId,
                dashboardCreated,
                dashboardLink,
                widgetId = widget.WidgetIdRet > 0 ? (int?)widget.WidgetIdRet : null,
                elementId = widget.NameRangeName,
                widgetName = string.IsNullOrWhiteSpace(widget.WidgetName) ? requestedWidgetName : widget.WidgetName,
                sheet = sheetName,
                address = rangeAddress,
                valueCheck,
                warnings = PublishValueCheck.WarningsFor(valueCheck, valueCheckFailed),
                // The widget points to a published copy of the range, so the source is
                // reported as a reference ("dr_get_ref") to the sheet and address.
                source = new[] { new AgentCommandSource { Type = "dr_get_ref", Sheet = sheetName, Address = rangeAddress,
                    Label = $"Range published to dashboard {dashboardId}" } },
            };
        }

        /// <summary>
        /// Reads value-check samples off <paramref name="range"/>, area by area. Never throws:
        /// a failure yields <paramref name="failed"/> = <c>true</c> and a null sample.
        /// </summary>
        internal static PublishValueCheck TryReadValueCheck(Excel.Range range, out bool failed)
        {
            failed = false;
            // Any read failure is swallowed so that a publish which already succeeded still
            // returns a result; the failure shows up only through the warnings.
            try
            {
                return ReadValueCheck(range);
            }
            catch (Exception ex)
            {
                failed = true;
                LogHelper.Warn("PublishToDashboardCommand: value check skipped, reading the range failed (" + ex.GetType().Name + ")");
                return null;
            }
        }

        private static PublishValueCheck ReadValueCheck(Excel.Range range)
        {
            // Above 100000 cells the check returns null without setting failed, so a skipped check
            // is reported differently from a failed read.
            if (Convert.ToInt64(range.CountLarge) > 100000L)
            {
                // Reading every cell of a very large range would stall the UI.
                return null;
            }

            PublishValueCheck check = null;
            Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                // Excel Areas are 1-based. A multi-area selection such as A1:B2,D4 is read one
                // area at a time, because Value2 on the whole range only yields the first area.
                for (int i = 1; i <= areas.Count; i++)
                {
                    Excel.Range area = null;
                    try
                    {
                        area = areas[i];
                        // The first area creates the check and later areas are added to it, so the
                        // sample covers every area in order.
                        if (check == null)
                        {
                            check = PublishValueCheck.FromValue2(area.Value2);
                        }
                        else
                        {
                            check.Add(area.Value2);
                        }
                    }
                    finally
                    {
                        if (area != null)
                        {
                            // Each area's COM wrapper is released as soon as it is read, so large
                            // multi-area ranges don't hold Excel objects until garbage collection.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(area);
                        }
                    }
                }
            }
            finally
            {
                if (areas != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(areas);
                }
            }
            return check;
        }

        /// <summary>
        /// User-facing message for a publish that did not produce a widget.
        /// </summary>
        internal static string FailureMessage(int dashboardId, PublishRangeAndSubmitResult result)
        {
            // This check comes before the reason switch: once a widget exists on the server, a
            // retry would duplicate it whatever the failure reason says.
            if (result?.WidgetCreated == true)
            {
                // The widget exists on the server but the upload failed: a retry adds a second widget.
                var item = result.CreatedWidgetId.HasValue
                    ? $"Widget {result.CreatedWidgetId.Value}"
                    : "A widget";
                return $"{item} was created on dashboard {dashboardId}, but the workbook " +
                       $"upload failed. Do not re-issue this command: a retry adds a second " +
                       $"widget. Tell the user the widget may show old or no data";
            }

            // A null result is treated as Unspecified, so a message is always produced.
            var reason = result?.FailureReason ?? SubmitFailureReason.Unspecified;
            switch (reason)
            {
                case SubmitFailureReason.UploadDateLocked:
                    return $"Publish to dashboard {dashboardId} was rejected: the file's target period is locked";
                case SubmitFailureReason.UploadPolicyLocked:
                    return $"Publish to dashboard {dashboardId} was rejected: the file's tag combination is locked in the FileBox";
                case SubmitFailureReason.FileBoxLocked:
                    return $"Publish to dashboard {dashboardId} was rejected: the FileBox is locked";
                case SubmitFailureReason.WidgetNotCreated:
                    // A retry is unsafe here because the upload already succeeded; the message
                    // tells the agent to stop rather than repeat the command.
                    return $"Publish to dashboard {dashboardId} uploaded the file but did not create the widget. Do not re-issue this command: the upload already succeeded and a retry would create a duplicate document version. Check the dashboard or ask the user how to proceed.";
                default:
                    // An unknown reason that carries a server code is described as a filebox
                    // refusal; without a code, the reason is shown as-is.
                    return result?.FailureCode != null
                        ? $"Publish to dashboard {dashboardId} was rejected: the server refused to create a filebox for this workbook (code: {result.FailureCode})"
                        : $"Publish to dashboard {dashboardId} did not return a widget item (reason: {reason})";
            }
        }

        /// <summary>
        /// Returns the given dashboard id, or the existing dashboard id by name; if absent, creates
        /// a new dashboard and returns its id. Returns <c>null</c> only when creation fails.
        /// </summary>
        private async Task<(int?, bool DashboardCreated)> ResolveDashboardId(
            AddinInterfaces.Interfaces.ICallContext context,
            string dashboardIdStr,
            string dashboardName)
        {
            if (!string.IsNullOrWhiteSpace(dashboardIdStr))
            {
                // A non-numeric id is reported as a parameter error instead of silently falling
                // back to the name.
                if (int.TryParse(dashboardIdStr, out var id))
                {
                    return (id, false);
                }
                throw new AgentRequiredParamException("dashboardId", $"expected integer, got '{dashboardIdStr}'");
            }

            // Try to find an existing dashboard by name first.
            var dashboards = await Ctrl.PublishObjectData.GetDashboards(context, null);
            // The name comparison ignores case, and the first match wins when several dashboards
            // share a name. If the list is null, it is treated as "not found" and a new dashboard
            // is created.
            var existing = dashboards?.FirstOrDefault(
                d => string.Equals(d.Name, dashboardName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                LogHelper.Info($"PublishToDashboardCommand: found dashboard '{dashboardName}' with id {existing.Id}");
                return (existing.Id, false);
            }

            // Not found — create a new dashboard with the given name.
            LogHelper.Info($"PublishToDashboardCommand: dashboard '{dashboardName}' not found, creating it");
            // Creation happens before the range is read, so a dashboard may be created even if the
            // publish later fails.
            var created = (await Ctrl.PublishObjectsAPI.CreateDashboard(
                context,
                new DashboardInput { name = dashboardName },
                null)).Item1;

            if (created != null)
            {
                LogHelper.Info($"PublishToDashboardCommand: created dashboard '{dashboardName}' with id {created.Id}");
                return (created.Id, true);
            }

            // This is the only path that returns a null id; Do turns it into an
            // InvalidOperationException.
            return (null, false);
        }
    }
}

/*
 * Adds one report function to the calling workbook for an agent request. Do refuses to start while
 * the add-in is busy, then opens a UI operation and resolves the numeric id through
 * ResolveIdAsync. It creates the widget with FunctionsData.AddOrUpdate and, unless registerOnly is
 * set, writes it into the caller's cell. It then clears data errors for the file, refreshes
 * function data and stores an anonymous result on context.Agent.Result. EndOperation in the
 * finally block closes the operation opened at the start, on success or failure.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.AgentChannels.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinAPI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// Agent-channel command that adds a single report-builder function
    /// to the calling workbook, by id or by name, and returns a structured
    /// result to the agent.
    /// </summary>
    [MenuHandler(Names = new[] { "add_function_by_id" })]
    public class AddFunctionByIdCommand : ManageFunctionsMenu
    {
        public override async Task Do(ICallContext context)
        {
            // This check sits outside the try, so a busy add-in throws before BeginOperation and
            // EndOperation is not called for an operation that never opened.
            if (IsRunningOrLoading(context, false))
                throw new InvalidOperationException("Add-in is busy; retry shortly");

            try
            {
                await Ctrl.UI.BeginOperation(true, true, context.Cts, Ctrl.RM.GetString("LoadingData"), false).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                int functionId = await ResolveIdAsync(context).ConfigureAwait(false);
                var widget = await Ctrl.FunctionsData.AddOrUpdate(context, functionId, false, true);
                if (widget == null)
                    throw new InvalidOperationException($"Could not create function id {functionId}");

                await AddinManager.UiContext.SynchronizationContext;
                // Only the text "true" in any letter case, such as "TRUE", sets registerOnly; a
                // missing value or "1" leaves it false, so the function is placed in the cell.
                bool registerOnly = string.Equals(
                    AgentParams.Optional(context, "registerOnly", null),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                // The calling cell may be absent; the null-conditional calls then yield a null
                // address and sheet name in the result.
                var callerSheet = (Microsoft.Office.Interop.Excel.Range)context.RunningApp.Cell;
                string callerAddress = callerSheet?.TryGetAddress();
                if (!registerOnly)
                {
                    SetCellValueAndCopyToClipboard(context, widget);
                }

                Ctrl.DataErrorsAPI.ClearAll(context.FilePath);
                await Ctrl.FunctionsData.RefreshData(context, true, true);

                string token = widget.Config?.WidgetName;
                LogHelper.Info(registerOnly
                    ? $"AddFunctionByIdCommand: registered function {functionId} (token '{token}', no formula inserted)"
                    : $"AddFunctionByIdCommand: added function {functionId} at {callerAddress}");

                // In register-only mode nothing was written to a cell, so sources is empty;
                // otherwise one dr_get_ref entry gives the agent the sheet, address and function
                // id just used.
                var sources = registerOnly
                    ? new AgentCommandSource[0]
                    : new[]
                    {
                        new AgentCommandSource
                        {
                            Type = "dr_get_ref",
                            Sheet = callerSheet?.Worksheet?.Name,
                            Address = callerAddress,
                            FunctionId = functionId,
                            Label = widget.Config?.WidgetName,
                        }
                    };
                // formula carries the caller cell address, not formula text, and is null in
                // register-only mode.
                context.Agent.Result = new
                {
                    functionId,
                    token,
                    applied = !registerOnly,
                    formula = registerOnly ? null : callerAddress,
                    label = widget.Config?.WidgetName,
                    sources
                };

                widget = null;
                callerSheet = null;
                callerAddress = null;
            }
            catch (AgentRequiredParamException)
            {
                // Parameter errors from ResolveIdAsync are rethrown without logging; every other
                // exception is logged before being rethrown.
                throw;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "AddFunctionByIdCommand", null, true);
                throw;
            }
            finally
            {
                Ctrl.UI.EndOperation();
            }
        }

        /// <summary>
        /// Resolve the function id from either an explicit
        /// <c>functionId</c> or a <c>functionName</c>. The name lookup goes
        /// against the org's function listing and matches case-insensitively
        /// against <c>WidgetSchema.Name</c>.
        /// </summary>
        private async Task<int> ResolveIdAsync(ICallContext context)
        {
            // An explicit functionId takes precedence: functionName is then never read, and a
            // non-integer value such as "12a" fails instead of falling back to the name.
            var rawId = AgentParams.Optional(context, "functionId", null);
            if (rawId != null)
            {
                if (!int.TryParse(rawId, out int id))
                    throw new AgentRequiredParamException("functionId", $"expected integer, got '{rawId}'");
                return id;
            }

            var name = AgentParams.Optional(context, "functionName", null);
            if (string.IsNullOrWhiteSpace(name))
                throw new AgentRequiredParamException("functionId or functionName", "one must be supplied");

            // Name lookup loads the whole function list; a null list counts as empty and ends in
            // the not-found error, and among duplicate names the first in list order wins.
            var (schemas, _) = await Ctrl.FunctionsAPI.GetFunctions(context).ConfigureAwait(false);
            var match = (schemas ?? new WidgetSchemas()).FirstOrDefault(s =>
                string.Equals(s?.Name, name, StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new AgentRequiredParamException("functionName", $"no function named '{name}' found in the org catalog");
            return match.Id;
        }

        public override Bitmap GetBitmap(ICallContext context)
            => null;

        public override string GetLabel(ICallContext context)
            => "Add Function By Id";
    }
}

/*
 * Checks a file for functions it uses that exist neither in the file nor in the organization, and
 * lets the user resolve one through a dialog. Validate either reuses the function names cached in
 * Result.CustomInfo or rescans the file with the function recognizer, then stores the function and
 * table sets back as a tuple. ReportErrors adds a MissingFunction error for each name that is not
 * a local function or table and is not found in the organization's function list. If the user
 * follows the dialog's link, TryResolve runs the function-management ribbon handler, clears this
 * file's MissingFunction errors and reports them again from the cached names.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using System.Collections.Generic;
using System.Threading.Tasks;
using AddinUI;
using System.Windows.Forms;
using AddinAPI.Functions;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "MissingFunctionInOrganization")]
    public class MissingFunctionInOrganization : MissingFunction
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects, DataError err, ConfirmOperation confirmOperation = null)
        {
            // Ensure we start on UI thread before any async operations
            ClearResult();
            await controlObjects.UI.SynchronizationContext;

            return await ShowErrorWindowAndGo(context, controlObjects, err);
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                if (UseCacheForValidate)
                {
                    if (Result == null)
                    {
                        ClearResult();
                    }
                    // Item1 holds the function names; the as-cast with ?. yields null when
                    // CustomInfo is not this tuple type, and ReportErrors then adds nothing.
                    _foundFunctions = (Result.CustomInfo as Tuple<HashSet<string>, HashSet<string>>)?.Item1;
                    await ReportErrors(context, controlObjects, _foundFunctions);
                }
                else
                {
                    ClearResult();
                    await controlObjects.UI.SynchronizationContext;

                    HashSet<string> usedFunctions = await GetAndReportUsedObjects(context, controlObjects, controlObjects.Functions.DrGetNewFunctionRecognizer, controlObjects.Functions.DrGetNewFunctionRecognizerRegEx);
                }

                // The cached branch reads this tuple back, so Item1 must stay the function set and
                // Item2 the table set.
                Result.CustomInfo = new Tuple<HashSet<string>, HashSet<string>>(_foundFunctions, _foundTables);

                return true;
            }
            catch (Exception ex)
            {
                // catch all exceptions and log them
                ExceptionUtils.LogExceptionError(ex, "Validate->MissingFunctions");
            }
            // Reached only after a caught exception, so Validate returns true on every path.
            return true;
        }

        private async Task<bool> ShowErrorWindowAndGo(ICallContext context, ControlObjects controlObjects, DataError err)
        {
            using (var form = new FunctionNotInOrgErrorHandling(err.Id))
            {
                form.Context = context;
                form.ControlObjects = controlObjects;
                DialogResult dlgResult = form.ShowDialog();

                // Cancel returns false before EndOperation is called and before any errors are
                // touched.
                if (dlgResult == DialogResult.Cancel)
                {
                    // test for User cancel
                    DotNetUtils.LogHelper.Info($"User cancelled function error dialog.");
                    return false;
                }

                controlObjects.UI.EndOperation();
                if (form.LinkClicked)
                {
                    var menuHandler = controlObjects.MenuManager.TryGetHandler("manage_function_ribbon");

                    if (menuHandler == null)
                    {
                        DotNetUtils.LogHelper.Error($"{this.GetType().Name}.ShowErrorWindowAndGo - menuHandler - for manage_function_ribbon not found!");
                        return false;
                    }

                    // Once the management handler finishes, control returns to the UI context
                    // before the error list is changed.
                    await menuHandler.Do(context);

                    await context.UI.SynchronizationContext;

                    // Clearing every MissingFunction error for the file first means the next call
                    // re-adds only names that are still missing, instead of stacking new entries
                    // on old ones.
                    controlObjects.DataErrorsAPI.ClearAllForType(context.FilePath, DataErrorType.MissingFunction);
                    // Uses the names from the last Validate; when _foundFunctions is null, nothing
                    // is reported again.
                    await ReportErrors(context, controlObjects, _foundFunctions);
                }
            }
            return true;
        }

        protected override async Task ReportErrors(ICallContext context, ControlObjects controlObjects, HashSet<string> results)
        {
            if (results != null)
            {
                // Because ConfigureAwait(false) may resume off the UI thread, the next line
                // switches back before the widget lookups run.
                var resFoundFunction = await controlObjects.WP.FunctionsAPI.GetFunctions(context).ConfigureAwait(false);
                await controlObjects.UI.SynchronizationContext;
                foreach (string funcName in results)
                {
                    // A name counts as present if the current context already has a function or a
                    // table with that name.
                    if (controlObjects.WP.Widgets.For(context).GetFunctionByName(funcName) == null &&
                        controlObjects.WP.Widgets.For(context).GetTableByName(funcName) == null)
                    {
                        var func = resFoundFunction.Item1.GetByName(funcName);
                        // Falls back to a lookup by the id that IdOrZeroFromKey derives from the
                        // name, so a name in key form can still match an organization function.
                        if (func == null) func = resFoundFunction.Item1.GetById(AddinInterfaces.Models.Widgets.WidgetBaseInfo.IdOrZeroFromKey(funcName));
                        if (func == null)
                        {
                            // The error is keyed by the function name, and its resolver is the
                            // handler registered under this class's attribute name.
                            controlObjects.DataErrorsAPI.Add(new DataError(DataErrorType.MissingFunction, context.FilePath, funcName, "", "")
                            {
                                Resolver = controlObjects.DataErrorsTester.GetByName("MissingFunctionInOrganization")
                            });
                        }
                    }
                }
            }
        }

        public override string HelpString(DataError err)
        {
            return $"Function '{err.Id}' does not exist in your organization. Add a new function to resolve the issue.";
        }

        public override string FriendlyCode(DataError err)
        {
            return $"Function does not exist";
        }

        public override string Name => "Function does not exist";
    }
}

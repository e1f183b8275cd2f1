/*
 * Runs a data error's resolver inside a UI operation, tells the user the outcome and, if the
 * resolver asks, refreshes schemas and data afterwards. The handler uses the UI, alert, resource
 * and workbook members of the control objects given at construction. The resolver's
 * cache-validation flag is set only for this call and restored when it ends.
 */
using AddinExcelMenu.MenuHandlers.Errors.Abstracts;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;
using System.Threading.Tasks;
namespace AddinExcelMenu.MenuHandlers.Errors.Services
{
    public class ErrorsHandler : IErrorsHandler
    {
        private readonly ControlObjects _ctrl;

        public ErrorsHandler(ControlObjects ctrl)
        {
            _ctrl = ctrl ?? throw new ArgumentNullException(nameof(ctrl));
        }

        public async Task<ErrorTestResult> DoMissingFunctionsOperation(ICallContext context, DataError error, bool useCacheForValidate = false)
        {
            // Captured before the try so the finally block can restore it; it is null when there
            // is no resolver, and then nothing is restored.
            bool? prevUseCacheForValidate = error.Resolver?.UseCacheForValidate;

            // Set early so that if resolving throws, the resolver's earlier result is still
            // returned.
            ErrorTestResult result = error.Resolver?.Result;
            try
            {
                await _ctrl.UI.BeginOperation(true, true, context.Cts).ConfigureAwait(false);
                // Resumes on the UI context, since the previous await used ConfigureAwait(false),
                // before touching the resolver and UI.
                await _ctrl.UI.SynchronizationContext;
                error.Resolver.UseCacheForValidate = useCacheForValidate;
                bool checkResult = await error.Resolver?.TryResolve(context, _ctrl, error);
                result = error.Resolver?.Result;
                if (result.Success)
                {
                    LogHelper.Info("DoMissingFunctionsOperation->success");
                    if (!StringUtils.IsNullOrWhiteSpace(error.Resolver.Result.Summary))
                        _ctrl.Alerts.InfoMessage(error.Resolver.Result.Summary);
                    if (error.Resolver.NeedPostRefresh)
                    {
                        LogHelper.Info("Need post refresh");
                        _ctrl.UI.SetLabelText(_ctrl.RM.GetString("RefreshData"));
                        await _ctrl.WP.RefreshSchemasAndData(context, new AddinInterfaces.Interfaces.AnalyticsDataExcel(AddinInterfaces.Interfaces.AnalyticsConstants.REPORT_REFRESH, context)).ConfigureAwait(false);
                        // Returns to the UI context after the refresh before the operation ends.
                        await _ctrl.UI.SynchronizationContext;
                    }
                }
                else
                {
                    if (!StringUtils.IsNullOrWhiteSpace(result.Error))
                        _ctrl.Alerts.ErrorMessage(result.Error);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown.
                ExceptionUtils.LogExceptionError(ex, "DoMissingFunctionsOperation");
            }
            finally
            {
                if (prevUseCacheForValidate != null)
                    error.Resolver.UseCacheForValidate = prevUseCacheForValidate.Value;

                _ctrl.UI.EndOperation();
            }
            return result;
        }
    }
}

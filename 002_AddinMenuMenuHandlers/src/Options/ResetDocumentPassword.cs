/*
 * Resets the current document's password by sending an empty password for its document id to the
 * API. A busy indicator is shown during the call. On success it clears the stored password-set
 * flag and shows a confirmation. On failure it shows the HTTP error text. The entry has no icon
 * and is enabled only when the current file is versioned and not loading.
 */
using AddinInterfaces.Interfaces;
using System.Drawing;
using System.Threading.Tasks;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using System;

namespace AddinMenu.MenuHandlers.Options
{
    [AddinAPI.MenuHandler(Names = new[] { "reset_document_password" })]
    public class ResetDocumentPassword : MenuHandlerBase
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return new AnalyticsDataExcel(AnalyticsConstants.DOCUMENT_RESET_PASSWORD, context);
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info("ResetDocumentPassword");
            try
            {
                await Ctrl.UI.BeginOperation(true, true, context.Cts, "Resetting password...").ConfigureAwait(false);
                // Because of ConfigureAwait(false) above, execution may no longer be on the UI
                // thread, so awaiting the synchronization context switches back first.
                await Ctrl.UI.SynchronizationContext;
                (AddinInterfaces.Models.DocumentPassword, MultiParamResultHttp) SetDocPasswordResponse =
                    await Ctrl.API.SetDocumentPassword(
                        context,
                        new AddinInterfaces.Models.DocumentPassword
                        {
                            DocId = context.File.DocumentId,
                            Password = ""
                        },
                        Analytics(context)).ConfigureAwait(false);
                // Switches back to the UI context again before the storage flag and alerts are
                // touched after the API call.
                await Ctrl.UI.SynchronizationContext;

                // Only the second tuple element, the HTTP result, is checked; the returned
                // password model is not read.
                if (SetDocPasswordResponse.Item2.Success)
                {
                    // The stored flag is cleared only after the server reports success, so a
                    // failed reset leaves it unchanged.
                    Ctrl.DataStorage.SetIsWorkbookPasswordSet(context.RunningApp.Document, false);
                    Ctrl.Alerts.InfoMessage("Document password was reset.");
                }
                else
                {
                    Ctrl.Alerts.ErrorMessage("Reset password error. " +
                                         SetDocPasswordResponse.Item2.ErrorMsgHttp);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "ResetDocumentPassword");
            }
            finally
            {
                // Runs on success, failure or exception, so the busy state started by
                // BeginOperation is always ended.
                Ctrl.UI.EndOperation();
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            // Returning null gives the entry no image.
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("ResetDocPasswordButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsCurrentFileVersionedAndNotLoading(context);
        }

        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return true;
        }
    }
}

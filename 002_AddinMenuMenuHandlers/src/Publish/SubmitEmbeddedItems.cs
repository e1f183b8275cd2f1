/*
 * Submits the current file for its embedded ranges from a menu click. SubmitEmbeddedItemsConnect
 * is the registered item: it supplies connect-specific analytics and leaves visibility and
 * enablement to inherited checks. SubmitEmbeddedItemsBase wraps the actual submit in a UI
 * operation that shows localized text, reports a failed submit with an alert and closes the
 * operation in a finally block. Subclasses can change the operation text by overriding SubmitText.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers.Options;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Publish
{
    [MenuHandler(Names = new[] { "submit_embedded_items_connect" })]
    public class SubmitEmbeddedItemsConnect : SubmitEmbeddedItemsBase
    {
        public override async Task Do(ICallContext context)
        {
            // Passing SUBMIT_ADD_PUBLISH_CONNECT analytics means the base method's
            // SUBMIT_ADD_PUBLISH default is not used for this item.
            await this.SubmitFileForEmbeddedRanges(context, new AnalyticsDataExcel(AnalyticsConstants.SUBMIT_ADD_PUBLISH_CONNECT, context));
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("SubmitItemsConnectMenuItemTitle");
        }

        public override bool IsVisible(ICallContext context)
        {
            return this.IsEmbeddedRangeMenuItemVisibleForConnect(context, true);
        }

        public override bool IsEnabled(ICallContext context)
        {
            return this.IsCurrentFileValidAndVersioned(context);
        }
    }

    /// <summary>
    /// Base menu class for submitting all embedded items in the file
    /// </summary>
    public class SubmitEmbeddedItemsBase : EmbeddedItemsBase
    {
        protected const string DefaultSubmitEmbeddedItemsTextTitle = "SubmitEmbeddedItemsText";

        /// <summary>
        /// The base item's own click does nothing and its label is null; the shown subclass
        /// overrides both.
        /// </summary>
        public override Task Do(ICallContext context)
        {
            return Task.CompletedTask;
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        /// <summary>
        /// Submits the current file.
        /// </summary>
        /// <param name="context">Execution context.</param>
        /// <param name="analytics">Optional analytics data carrier. When null, a default AnalyticsDataExcel with SUBMIT_ADD_PUBLISH is used.</param>
        /// <returns>True when the submit completes successfully.</returns>
        protected virtual async Task<bool> SubmitFileForEmbeddedRanges(ICallContext context, AnalyticsData analytics = null)
        {
            try
            {
                // Starts the UI operation with the call's cancellation source and the localized
                // SubmitText. If this call throws, the finally block still calls EndOperation.
                await context.UI.BeginOperation(true, true, context.Cts, this.Ctrl.RM.GetString(this.SubmitText)).ConfigureAwait(false);
                // Resumes on the UI synchronization context, since the ConfigureAwait(false) above
                // may have left it.
                await context.UI.SynchronizationContext;

                var addAnalytics = analytics ?? new AnalyticsDataExcel(AnalyticsConstants.SUBMIT_ADD_PUBLISH, context);
                var submitResult = await this.SubmitFile(context, analytics: addAnalytics).ConfigureAwait(false);

                // Returns to the controller's UI context before the alert can be shown, because
                // the submit was awaited with ConfigureAwait(false).
                await this.Ctrl.UI.SynchronizationContext;

                if (!submitResult)
                {
                    this.Ctrl.Alerts.ErrorMessage("Submit failed.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged under the concrete type name, for example
                // SubmitEmbeddedItemsConnect.SubmitFileForEmbeddedRanges. They produce a false
                // result and no alert.
                ExceptionUtils.LogExceptionError(ex, $"{this.GetType().Name}.SubmitFileForEmbeddedRanges");
                return false;
            }
            finally
            {
                context.UI.EndOperation();
            }
        }

        /// <summary>
        /// Localized text shown by the base method
        /// Derived classes can provide their own title by overriding this property.
        /// </summary>
        protected virtual string SubmitText => DefaultSubmitEmbeddedItemsTextTitle;
    }
}

/*
 * Ribbon button that lets the user pick a reporting currency for conversion, shown only when the
 * fx_enabled feature flag is on. Its label reflects the currency stored in the workbook document.
 * A click opens the external conversion dialog with the current currency and the loaded function
 * widget ids, then stores the returned choice. When the choice differs from the stored one, it
 * drops cached server data; in every case it refreshes schemas and data and invalidates the ribbon
 * so the label updates. Split-file restrictions lock the button only when a reporting currency is
 * already set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using AddinAPI;
using AddinExcelMenu.Properties;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinManagers.Helpers;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
namespace AddinExcelMenu.MenuHandlers
{
    [MenuHandler(Names = new string[] { "fx_report_view" })]
    public class FxReportViewButton : MenuHandlerBase
    {
        public override bool IsVisible(ICallContext context)
        {
            try
            {
                return IsFxCurrencySelectorEnabled();
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("FxReportViewButton.IsVisible — fail-closed to false");
                // Any failure hides the button, so the ribbon callback never throws.
                return false;
            }
        }

        protected virtual bool IsFxCurrencySelectorEnabled()
        {
            // The null-conditional chain compared with == true treats a missing controller or
            // manager as disabled.
            return Ctrl?.AddinManager?.HasFeatureFlag("fx_enabled") == true;
        }

        public override string GetLabel(ICallContext context)
        {
            try
            {
                string storedReportingCurrency = GetStoredReportingCurrency(context);
                // For example, a stored "EUR" gives "FX: EUR", while null, empty or whitespace
                // gives "FX: None", the same text shown on failure.
                return string.IsNullOrWhiteSpace(storedReportingCurrency) ? "FX: None" : $"FX: {storedReportingCurrency}";
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn("FxReportViewButton.GetLabel");
                return "FX: None";
            }
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.FxConversion_32x32;
        }

        public override bool IsEnabled(ICallContext context)
        {
            return !IsLockedForSplitFile(context) && base.IsEnabled(context);
        }

        public override string GetToolTip(ICallContext context)
        {
            if (IsLockedForSplitFile(context))
                return SplitFileHelper.GetSplitFileTooltip(Ctrl);

            return base.GetToolTip(context);
        }

        public bool IsLockedForSplitFile(ICallContext context)
        {
            // Both conditions must hold: on a restricted split file with no currency set, the
            // button stays usable.
            return HasReportingCurrency(context) && IsSplitFileRestricted(context);
        }

        protected virtual bool IsSplitFileRestricted(ICallContext context)
        {
            return SplitFileHelper.IsSplitFileWithRestrictions(context, Ctrl);
        }

        protected virtual bool HasReportingCurrency(ICallContext context)
        {
            return !string.IsNullOrWhiteSpace(Ctrl?.AddinManager?.GetReportingCurrencyOrNull(context));
        }

        public override async Task Do(ICallContext context)
        {
            // Checks the flag again on click, so Do does nothing when the feature is off even if
            // the button is still shown.
            if (!IsFxCurrencySelectorEnabled())
                return;

            try
            {
                string storedReportingCurrency = GetStoredReportingCurrency(context);
                var executionId = Guid.NewGuid();
                var fxConversionModel = new FxConversionModel(executionId.ToString())
                {
                    CurrentCurrencyCode = storedReportingCurrency,
                    FilePath = context.FilePath,
                    FunctionIds = GetLoadedFunctionIds(context),
                };

                // BeginOperation is paired with EndOperation in the finally block; the following
                // await on Ctrl.UI.SynchronizationContext resumes the method there before the
                // dialog opens.
                await Ctrl.UI.BeginOperation(true, true, context.Cts, null, false, context).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                FxConversionExternalInfo fxResult = await Ctrl.ExternalAppAPI.OpenFxConversion(fxConversionModel, context.Cts.Token);
                // Any reply other than an "fxResult" command, null included, returns without
                // touching the stored currency; the finally block still ends the operation.
                if (fxResult?.Command != "fxResult")
                    return;

                // Both values are trimmed and uppercased, with blanks mapped to null, so " eur"
                // and "EUR" compare equal, and clearing a currency that was never set counts as no
                // change.
                string selectedReportingCurrency = string.IsNullOrWhiteSpace(fxResult.CurrencyCode)
                    ? null
                : fxResult.CurrencyCode.Trim().ToUpperInvariant();

                string normalizedStoredReportingCurrency = string.IsNullOrWhiteSpace(storedReportingCurrency)
                    ? null
                    : storedReportingCurrency.Trim().ToUpperInvariant();

                bool reportingCurrencyChanged = !string.Equals(
                    selectedReportingCurrency,
                    normalizedStoredReportingCurrency,
                    StringComparison.Ordinal);

                // The selection is written even when it is unchanged, and a blank result is
                // written as null.
                Ctrl.DataStorage.SetReportingCurrency(context.RunningApp.Document, selectedReportingCurrency);
                // Only an actual change invalidates the accumulated server data of this file's
                // function widgets; the refresh below runs either way.
                if (reportingCurrencyChanged)
                    Ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath).InvalidateAccumulatedServerData();

                // A failed refresh is only logged, and the new currency stays stored.
                bool refreshSucceeded = await Ctrl.WP.RefreshSchemasAndData(context);
                if (!refreshSucceeded)
                    LogHelper.Warn("FxReportViewButton.Do — RefreshSchemasAndData returned false; FX values may be stale for the applied currency");

                // Invalidating the ribbon makes it query GetLabel again, so the new currency is
                // shown.
                InvalidateRibbon();

                storedReportingCurrency = null;
                fxConversionModel = null;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("FxReportViewButton.Do");
            }
            finally
            {
                // Runs on every path past the flag check, including the early return for a
                // non-fxResult reply and after exceptions.
                Ctrl.UI.EndOperation();
            }
        }

        private string GetStoredReportingCurrency(ICallContext context)
        {
            var document = context?.RunningApp?.Document;
            // With no document there is no stored currency, so the result is null and no error is
            // raised.
            return document is not null ? Ctrl.DataStorage.GetReportingCurrency(document) : null;
        }

        private List<int> GetLoadedFunctionIds(ICallContext context)
        {
            try
            {
                return Ctrl.WP.Widgets.For(context).GetFunctionWidgetsByFileName(context.FilePath).AllFunctionWidgetIds;
            }
            catch (Exception ex)
            {
                // A failure degrades to an empty list, so the dialog still opens, without function
                // ids.
                ex.LogExceptionWarn("FxReportViewButton.GetLoadedFunctionIds — degrading to empty list");
                return new List<int>();
            }
        }
    }
}

/*
 * Runs the menu command that embeds a worksheet range into a dashboard. It fetches the dashboards,
 * may show a welcome window and ask the user to pick cells, then opens an Electron window to
 * choose the dashboard and widget. When that window returns a complete answer, the range is
 * published and submitted in a retry loop, may be highlighted, and a success window follows. Each
 * Electron call resumes off the UI thread and then awaits Ctrl.UI.SynchronizationContext before
 * touching Excel or alerts. Exceptions are logged and not rethrown, so a failing step ends the
 * flow without an error reaching the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Connect;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Electron.EmbeddedRange;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Publish {
    public abstract class EmbedInDashboardBase : EmbeddedItemsBase {
        /// <summary>
        /// Passed as BeginOperationText and UploadingFileText in the publish parameters built in
        /// Do.
        /// </summary>
        protected const string EmbeddingRangeIntoDashboardTextTitle = "EmbeddingRangeIntoDashboardText";
        protected const string SubmitEmbeddedItemsTextTitle = "SubmitEmbeddedItemsText";

        /// <summary>
        /// Runs the flow: get dashboards, optional welcome screen + user range selection,
        /// then open the embedded-range Electron window. After the dialog returns, it publishes
        /// the range, then opens the success Electron window.
        /// </summary>
        public override async Task Do(ICallContext context) {
            LogHelper.Info("EmbeddedItemsConnect");
            ExcelExtensions.ISelectedObject selectedObject = null;
            try {
                SendTrackAnalytics(context, AnalyticsConstants.EMBEDDED_RANGE_CREATE);
                var dashboards = await Ctrl.PublishObjectData.GetDashboards(context, null);
                // The welcome screen and range selection run only when the dashboard list is null
                // or has entries. With an empty list, selectedObject stays null, so the check
                // after the create window ends the flow.
                if (dashboards == null || dashboards.Any()) {
                    bool ok = await ShowEmbeddedRangeWelcomeScreen(context);
                    if (!ok) {
                        LogHelper.Info($"{GetType().Name} - Welcome Screen - User selected not to continue");
                        return;
                    }
                    // Only cells may be picked. The initial selection is built from the active
                    // chart and the current selection, and either of these may be null.
                    selectedObject = await RangeUserSelection.UserSelectRange(new RangeUserSelectionParams {
                        Ctrl = Ctrl,
                        Context = context,
                        CellsSelectionValidator = null,
                        OwnerWindow = context.RunningApp.ActiveWin32Window(),
                        AllowedSelectedObjects = ExcelExtensions.AllowedSelectedObjects.Cells,
                        InitialSelection = EmbedSelection.InitialSelection(GetActiveChart(context), GetSelectedRangeAddress(context))
                    }).ConfigureAwait(continueOnCapturedContext: false);

                    await Ctrl.UI.SynchronizationContext;        // move back onto the UI thread
                    if (selectedObject == null) {
                        Ctrl.Alerts.WarnMessage("No range selected!");
                        return;
                    }
                    // A chart with no worksheet cannot be published, so the user sees the same
                    // warning as for an empty selection.
                    if (EmbedSelection.IsUnpublishableChart(selectedObject)) {
                        LogHelper.Warn($"{GetType().Name} - selected {selectedObject.Type} has no worksheet");
                        Ctrl.Alerts.WarnMessage("No range selected!");
                        return;
                    }
                    SendTrackAnalytics(context, AnalyticsConstants.EMBEDDED_RANGE_APPLY);
                }

                // Address is null when selection was skipped; the create window is still opened
                // with the dashboards.
                var model = new CreatePublishItemElectronModel(Guid.NewGuid().ToString(), context.File, dashboards, selectedObject?.Address) { FlowSessionId = Ctrl.API.AnalyticsSessionId };
                var result = await Ctrl.ExternalAppAPI.OpenCreatePublishItem(model, context.Cts.Token);

                // All four values are needed below: the widget name, dashboard id and selected
                // object feed the publish parameters.
                if (result == null || selectedObject == null || result.SelectedWidget == null || result.SelectedDashboard == null) {
                    LogHelper.Warn($"{GetType().Name} - CreatePublishItemElectronModel - Electron returned back with no results");
                    return;
                }

                // The file box is named after the workbook file without its extension, for example
                // C:\Reports\Sales.xlsx gives Sales, and is placed under the configured parent.
                var publishRangeParams = new PublishRangeParams {
                    WidgetName = result.SelectedWidget?.Name,
                    SelectedObject = selectedObject,
                    SheetName = EmbedSelection.PublishSheetName(selectedObject),
                    DashboardId = result.SelectedDashboard?.Id,
                    BeginOperationText = EmbeddingRangeIntoDashboardTextTitle,
                    UploadingFileText = SubmitEmbeddedItemsTextTitle,
                    GenerateLinkText = null,
                    NewFileBoxParams = new FileBoxParams {
                        FileBoxName = System.IO.Path.GetFileNameWithoutExtension(context.File.FilePath),
                        FileBoxParent = Ctrl.AppContext.ConfigSettings.ConnectFileBoxParentId
                    }
                };

                var published = await PublishRangeAndSubmit(context, publishRangeParams);
                if (published != null) {
                    // Highlighting needs a named range, so it applies only to a SelectedRange and
                    // uses the name the published widget reports.
                    if (result.Highlight && selectedObject is SelectedRange) {
                        Ctrl.PublishObjectData.HighlightPublishItem(context, published.NameRangeName);
                    }
                    // DashboardId is nullable; the success window needs a concrete id.
                    if (publishRangeParams.DashboardId != null) {
                        await OpenEmbeddedRangeSuccessScreen(context, publishRangeParams.DashboardId.Value);
                    }
                }
            } catch (Exception ex) {
                ExceptionUtils.LogExceptionError(ex, "EmbeddedItemsConnect");
            }
        }

        private async Task<bool> ShowEmbeddedRangeWelcomeScreen(ICallContext context) {
            try {
                // The welcome window shows while the stored value equals the default "1", which
                // includes the first run when nothing is stored yet.
                const string SettingKey = "dr_embedded_range_show_welcome";
                const string DefaultValue = "1";
                var personalConfigManager = Ctrl.UI.AddinManager.PersonalConfigManager;
                bool selectRange = true;

                string showWelcome = personalConfigManager.GetValueOrDefault(SettingKey, DefaultValue);
                if (showWelcome == DefaultValue) {
                    var model = new ElectronModel(Guid.NewGuid().ToString()) { FlowSessionId = Ctrl.API.AnalyticsSessionId };
                    EmbeddedRangeWelcomeScreenResultModel result = await Ctrl.ExternalAppAPI.OpenEmbeddedRangeWelcomeScreen(model, context.Cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                    await Ctrl.UI.SynchronizationContext;

                    // A null result stores "0", so a closed or failed welcome window is not shown
                    // again. Otherwise ShowAgain true stores "1" and false stores "0".
                    string showAgain = result == null ? "0" : result.ShowAgain ? "1" : "0";
                    personalConfigManager.AddOrUpdate(SettingKey, showAgain);
                    // A null result means the user did not choose to continue, so Do returns.
                    selectRange = result?.SelectRange ?? false;
                }
                return selectRange;
            } catch (Exception ex) {
                ExceptionUtils.LogExceptionError(ex, "ShowEmbeddedRangeWelcomeScreen");
                return false;
            }
        }

        private ExcelInterop.Chart GetActiveChart(ICallContext context) {
            try {
                // Returns null when there is no running app, the app is not Excel, or no chart is
                // active. COM failures are logged and also give null.
                return context.RunningApp?.App.AsExcelApp()?.ActiveChart;
            } catch (Exception ex) {
                ExceptionUtils.LogExceptionError(ex, "GetActiveChart");
                return null;
            }
        }

        private ExcelInterop.Range GetSelectedRangeAddress(ICallContext context) {
            try {
                // Selection can be a non-range object such as a shape; only an actual Range is
                // returned, anything else gives null.
                if (context.RunningApp?.App.AsExcelApp()?.Selection is ExcelInterop.Range r) {
                    return r;
                }
                return null;
            } catch (Exception ex) {
                ExceptionUtils.LogExceptionError(ex, "GetSelectedRange");
                return null;
            }
        }

        private async Task OpenEmbeddedRangeSuccessScreen(ICallContext context, int dashboardId) {
            try {
                var model = new EmbeddedItemSuccessModel(Guid.NewGuid().ToString(), context.File, dashboardId) { FlowSessionId = Ctrl.API.AnalyticsSessionId };
                // The success window's result is ignored; the method only waits for it to close
                // and returns to the UI thread.
                await Ctrl.ExternalAppAPI.OpenEmbeddedRangeSuccessScreen(model, context.Cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                await Ctrl.UI.SynchronizationContext;
            } catch (Exception ex) {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.OpenEmbeddedRangeSuccessScreen");
            }
        }

        private async Task<PublishItemWidget> PublishRangeAndSubmit(ICallContext context, PublishRangeParams publishRangeParams) {
            PublishItemWidget widget = null;
            // Each pass submits once. The loop ends on success, on a server lock, or when the
            // failure window does not ask to try again.
            while (true) {
                var result = await Ctrl.PublishObjectData.PublishRangeAndSubmit(
                    context,
                    this,
                    publishRangeParams,
                    new AnalyticsDataExcel(AnalyticsConstants.SUBMIT_CREATE_NEW_EMBEDDED_ITEM_CONNECT, context));

                // A returned widget is the only success signal; its value is what Do receives.
                if (result?.Widget != null) {
                    widget = result.Widget;
                    break;
                }

                // Server locks are not retried. A locked period gets its own resource text; other
                // lock reasons use the server message or a generic upload error.
                if (result != null && result.FailureReason.IsServerLock()) {
                    string message = result.FailureReason == SubmitFailureReason.LockedPeriod
                        ? Ctrl.RM.GetString("ErrorUploadingFileLockedPeriod")
                        : (result.FailureMessage ?? Ctrl.RM.GetString("ErrorUploadingFile"));
                    // Error display is forced on for this message, and the previous setting is
                    // restored in finally even if showing the message throws.
                    bool allowShowErrorsToTheUser = Ctrl.Alerts.AllowShowErrorsToTheUser;
                    Ctrl.Alerts.AllowShowErrorsToTheUser = true;
                    try {
                        Ctrl.Alerts.ErrorMessage(message);
                    } finally {
                        Ctrl.Alerts.AllowShowErrorsToTheUser = allowShowErrorsToTheUser;
                    }
                    break;
                }

                var model = new ElectronModel(Guid.NewGuid().ToString()) { FlowSessionId = Ctrl.API.AnalyticsSessionId };
                // Any other failure, including a null result, shows the failure window. A null
                // answer from it counts as not trying again, so the method returns null.
                var embeddedRangeFailureResult = await Ctrl.ExternalAppAPI.OpenEmbeddedRangeFailureScreen(model, context.Cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                await Ctrl.UI.SynchronizationContext;
                bool tryAgain = embeddedRangeFailureResult?.TryAgain ?? false;
                if (!tryAgain) {
                    break;
                }
            }
            return widget;
        }

        public override string GetToolTip(ICallContext context) {
            // A disabled command shows its own tooltip instead of the base one.
            if (!IsEnabled(context)) {
                return Ctrl.RM.GetString("EmbeddedItemsDisabledTooltip");
            }
            return base.GetToolTip(context: context);
        }
    }
}

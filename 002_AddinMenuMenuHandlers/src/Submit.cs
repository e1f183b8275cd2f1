/*
 * Ribbon menu handlers that submit the active workbook as a new version and switch the user
 * between add-in modes. The abstract Submit class decides whether its button is enabled, which
 * tooltip and label it shows, and runs the submit in Do. Do stops when the file is running or
 * loading, or when a named range disables submit. It sends location-based files to
 * SetDimensionTask. Otherwise it opens a UI operation, logs diagnostics and calls SubmitFile with
 * BuildTags, which subclasses override to stamp a file status. SwitchAddInBase works out the
 * current mode, and each subclass rewrites the role and feature list in ConfigSettings, then
 * invalidates the ribbon.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using AddinAPI;
using AddinAPI.CommonTasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinMenu.Properties;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;
using System.Runtime.CompilerServices;
using Talvezo.DotNet.Models;
using WELRAREX.FeatureFlags;

namespace AddinMenu.MenuHandlers
{
    public abstract class Submit : MenuHandlerBase
    {
        /// <summary>Maximum number of empty function keys logged in the submit diagnostics line.</summary>
        private const int MaxLoggedEmptyKeys = 20;

        /// <summary>
        /// Because the field is static, it is shared by every Submit subclass. Only the first
        /// Submit instance that calls Init subscribes to RefreshAfter, and the handler calls that
        /// instance's Do.
        /// </summary>
        private static bool _initializedRefresh;

        public override async void Init()
        {
            if (_initializedRefresh)
            {
                return;
            }
            
            _initializedRefresh = true;

            // The lambda captures this, so a refresh calls the virtual Do of the instance that
            // subscribed, not of the button the user last clicked.
            Ctrl.GlobalEvents.RefreshAfter += async (context, uiTriggered) =>
            {
                // Refreshes that report uiTriggered as true are ignored; only the other refreshes
                // lead to a submit.
                if (uiTriggered)
                {
                    return;
                }

                await Do(context);
            };
        }

        /// <summary>
        /// There are two catch layers. The inner try pairs submit errors with EndOperation in its
        /// finally, and the outer try catches failures from IsRunningOrLoading. The finally also
        /// runs on the early returns for a disabled range or a location-based file, which happen
        /// before BeginOperation.
        /// </summary>
        public override async Task Do(ICallContext context)
        {
            try
            {
                if (IsRunningOrLoading(context))
                {
                    LogHelper.Warn("Failed to submit due to file running or loading.");
                    return;
                }

                try
                {

                    // This repeats the check from IsEnabled because Do can also be reached from
                    // the RefreshAfter handler, which never consults IsEnabled. It shows a warning
                    // to the user rather than failing silently.
                    if (!IsEnabledByNamedRange(context))
                    {
                        Ctrl.Alerts.WarnMessage(Ctrl.RM.GetString("SubmitDisabledRange"));
                        return;
                    }

                    // Location-based files never reach SubmitFile; the button acts as "Set
                    // Dimensions" for them, which matches GetLabel.
                    if (IsActiveFileLocationBased(context))
                    {
                        await new SetDimensionTask(Ctrl.ExternalAppAPI, Ctrl.WP, Ctrl.Alerts).Run(context);
                        return;
                    }

                    // ConfigureAwait(false) does not require the continuation to resume on the
                    // captured context. The next line then awaits Ctrl.UI.SynchronizationContext
                    // before the analytics and submit steps run.
                    await Ctrl.UI.BeginOperation(true, false, null, Ctrl.RM.GetString("CommittingData")).ConfigureAwait(false);

                    await Ctrl.UI.SynchronizationContext;

                    var analytics = Analytics(context);

                    // Diagnostics run before SubmitFile, so they record widget state as it was
                    // when Submit was clicked. Any failure inside them is caught there and does
                    // not stop the submit.
                    LogFunctionStateBeforeSubmit(context);

                    // BuildTags is passed as a delegate, so the Final and Draft subclasses change
                    // the tags without overriding Do.
                    var result = await SubmitFile(context, BuildTags, null, false, analytics);

                    LogHelper.Info($"Submit file result is {result}");
                }
                catch(Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "Submit->SetDimension");
                }
                finally
                {
                    Ctrl.UI.EndOperation();
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "Submit Do");
            }
        }
        
        /// <summary>
        /// Diagnostic only: counts <c>DR(...)</c> functions and how many of them
        /// have <see cref="Widget.ServerRecordCount"/> == 0 at the moment the user
        /// clicks Submit.
        /// <para>
        /// Logs one warning line per Submit, only when at least one function is empty,
        /// and only while the <c>functions__empty_data_diagnostics</c> feature flag is enabled.
        /// </para>
        /// </summary>
        private void LogFunctionStateBeforeSubmit(ICallContext context)
        {
            try
            {
                var settings = Ctrl?.AppContext?.ConfigSettings;
                // Without settings no feature-flag context can be built, so the diagnostics are
                // skipped silently.
                if (settings == null)
                {
                    return;
                }

                var flagsContext = new FeatureFlagsContext(
                    settings.OrganizationId,
                    settings.UserId,
                    settings.GetEnvironment());

                // Only the cached flag value is read. A flag that is not cached yet is treated the
                // same as a disabled one, so no log line is written.
                if (!UnleashFeatureFlagsProvider.TryGetCachedEnabled("functions__empty_data_diagnostics", flagsContext, out bool enabled)
                    || !enabled)
                {
                    return;
                }

                var collection = Ctrl?.WP?.Widgets?.For(context);
                if (collection == null)
                {
                    return;
                }

                var functionsCount = 0;
                // The list is created only when the first empty function appears. When it stays
                // null, it tells the code below that no function was empty.
                System.Collections.Generic.List<string> emptyKeys = null;

                foreach (var widget in collection.Values)
                {
                    // Only widgets whose Config passes WidgetHelpers.IsNewFormula are counted;
                    // null widgets and other widgets are skipped.
                    if (widget == null || !WidgetHelpers.IsNewFormula(widget.Config))
                    {
                        continue;
                    }

                    functionsCount++;

                    if (widget.ServerRecordCount == 0)
                    {
                        (emptyKeys ?? (emptyKeys = new System.Collections.Generic.List<string>())).Add(widget.Key);
                    }
                }

                if (emptyKeys == null)
                {
                    return;
                }

                // For example, 25 empty keys join the first 20 and then append ",+5 more". With
                // exactly 20 keys no suffix is added.
                var displayedKeys = string.Join(",", emptyKeys.Take(MaxLoggedEmptyKeys));
                if (emptyKeys.Count > MaxLoggedEmptyKeys)
                {
                    displayedKeys += $",+{emptyKeys.Count - MaxLoggedEmptyKeys} more";
                }

                LogHelper.Warn(
                    $"Submit with empty DR functions -> filebox={context.FileBoxId()} version={context.FileVersionId()} " +
                    $"functions={functionsCount} empty={emptyKeys.Count} emptyKeys=[{displayedKeys}]");
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and swallowed, so the diagnostics can never abort
                // the submit that called them.
                ExceptionUtils.LogExceptionWarn(ex, nameof(LogFunctionStateBeforeSubmit));
            }
        }

        protected Submit()
        {
            
        }

        /// <summary>
        /// The default keeps the tags unchanged as a clone; SubmitExcelFinal and SubmitExcelDraft
        /// override this to set FILE_STATUS.
        /// </summary>
        protected virtual TagsValues BuildTags(TagsValues currentTags)
        {
            return DocumentVersion.CloneTags(currentTags);
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.Submit_48x48;
        }

        public override string GetLabel(ICallContext context)
        {
            return IsActiveFileLocationBased(context) ? "Set Dimensions" : Ctrl.RM.GetString("SubmitButton");
        }

        /// <summary>
        /// The checks run in order and the first failing one returns false. If all pass, the result
        /// comes from the file's own CanISubmit.
        /// </summary>
        public override bool IsEnabled(ICallContext context)
        {
            if (context.File == null)
            {
                return false;
            }

            if (OfficeJsOrgPolicy.BlocksComAddin(Ctrl.AppContext?.ConfigSettings))
            {
                return false;
            }

            if (!IsEnabledByNamedRange(context))
            {
                return false;
            }

            if (!IsCurrentFileVersionedAndNotLoading(context))
            {
                return false;
            }

            if (context.File.IsReadOnly)
            {
                return false;
            }

            if (IsWorkbookProtected(context))
            {
                return false;
            }

            if (IsInUse(context))
            {
                return false;
            }

            return context.File.CanISubmit;
        }

        /// <summary>
        /// This is true only when the file lists other open users and the storage setting for the
        /// running document disables submit while others are working. Either condition alone leaves
        /// submit possible.
        /// </summary>
        private bool IsInUse(ICallContext context)
        {
            return !context.File.OpenedUsers.IsNullOrEmpty() && Ctrl.DataStorage.IsDisableSubmitWhenOthersAreWorking(context.RunningApp.Document);
        }

        /// <summary>
        /// The tooltip takes the first matching case in this order. Because IsLatestVersion and
        /// LastSubmitVersionData are checked first, the in-use tooltip appears only when neither
        /// applies. Any exception yields an empty tooltip.
        /// </summary>
        public override string GetToolTip(ICallContext context)
        {
            try
            {
                if (context.File == null)
                {
                    return "";
                }

                if (OfficeJsOrgPolicy.BlocksComAddin(Ctrl.AppContext?.ConfigSettings))
                {
                    return Ctrl.RM.GetString("OfficeJsOrgSubmitTooltip");
                }

                if (!IsEnabledByNamedRange(context))
                {
                    return Ctrl.RM.GetString("SubmitDisabledRange");
                }

                if (ExcelUtils.IsCsvFile(context.FilePath))
                {
                    return Ctrl.RM.GetString("CSVFileNotSupportedTooltip");
                }

                if (context.File.IsReadOnly)
                {
                    return Ctrl.RM.GetString("FileIsReadOnly");
                }

                if (IsActiveFileLocationBased(context))
                {
                    return Ctrl.RM.GetString("SetDimensionsDocumentTooltip");
                }

                // A file whose local path does not exist on disk gets the save prompt. This case
                // is checked here only, not in IsEnabled.
                if (!System.IO.File.Exists(context.File.LocalPath))
                {
                    return Ctrl.RM.GetString("SaveFileTooltip");
                }

                if (IsWorkbookProtected(context))
                {
                    return Ctrl.RM.GetString("WorkbookIsProtected");
                }

                // The no-permission tooltip needs both conditions: the user can't submit and is
                // not the owner. An owner who lacks CanISubmit falls through to the later cases.
                if (!context.File.CanISubmit && !context.File.AmIOwner)
                {
                    return Ctrl.RM.GetString("NoPermissionTooltip");
                }

                if (context.File.IsLatestVersion)
                {
                    return GetSubmitted(context);
                }

                if (context.File.LastSubmitVersionData != null)
                {
                    return GetLastSubmitted(context, context.File.LastSubmitVersionData);
                }

                if (IsInUse(context))
                {
                    return Ctrl.RM.GetString("InUseByAnotherUser");
                }

                return Ctrl.RM.GetString("SubmitDocumentTooltip");

            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "GetTooltip");
            }
            return "";
        }

        protected virtual string GetSubmitted(ICallContext context)
        {
            // The resource string takes one placeholder, filled with the creation time of the
            // current document version.
            return string.Format(Ctrl.RM.GetString("SubmittedOn"), context.File.DocumentVersion.CreateTimeStr);
        }

        protected virtual string GetLastSubmitted(ICallContext context, LastSubmitVersionData lastData)
        {
            // It formats with the display name and update time read from
            // context.File.LastSubmitVersionData. GetToolTip passes that same object as lastData.
            return string.Format(Ctrl.RM.GetString("LatestSubmittedBy"), context.File.LastSubmitVersionData.User.DisplayName, context.File.LastSubmitVersionData.UpdateTimeDisplay);
        }
    }

    /// <summary>
    /// This handler is registered as "submit". It is the plain submit for workbooks that carry no
    /// file-status tag.
    /// </summary>
    [MenuHandler(Names = new[] {"submit"})]
    public class SubmitExcel : Submit
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            // If the base returns no analytics data, a SUBMIT_FILE event built from the context is
            // used instead.
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.SUBMIT_FILE, context);
        }
        
        public override bool IsVisible(ICallContext context)
        {
            try
            {
                // The button is hidden for CSV files and for files that have a file-status tag. If
                // an exception is thrown while checking, it is logged and the button stays
                // visible.
                if (ExcelUtils.IsCsvFile(context.FilePath))
                {
                    return false;
                }

                if (context?.File?.Document == null || context.File.HasFileStatusTag())
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "SubmitExcel->IsVisible");
            }

            return true;
        }
    }
    
    /// <summary>
    /// This handler is visible only when the file has a file-status tag, the opposite of
    /// SubmitExcel. Its tooltips add the file status value to the submitted text.
    /// </summary>
    [MenuHandler(Names = new[] { "submit_file_status" })]
    public class SubmitFileStatusMenu : Submit
    {
        public override async Task Do(ICallContext context)
        { 
           
        }
        
        protected override string GetLastSubmitted(ICallContext context, LastSubmitVersionData lastData)
        {
            // The format takes three values: the file status, then the display name and update
            // time of the last submit.
            return string.Format(Ctrl.RM.GetString("LatestFileStatusSubmittedBy"), context.File.FileStatusValue(), context.File.LastSubmitVersionData.User.DisplayName, context.File.LastSubmitVersionData.UpdateTimeDisplay);
        }

        protected override string GetSubmitted(ICallContext context)
        {
            // The format takes two values: the file status, then the creation time of the current
            // version.
            return string.Format(Ctrl.RM.GetString("SubmittedOnFileStatus"), context.File.FileStatusValue(), context.File.DocumentVersion.CreateTimeStr);
        }
        
        public override bool IsVisible(ICallContext context)
        {
            try
            {
                if (ExcelUtils.IsCsvFile(context.FilePath))
                {
                    return false;
                }

                if (context?.File?.Document == null || !context.File.HasFileStatusTag())
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(IsVisible));
            }

            return true;
        }
    }
    
    /// <summary>
    /// This handler submits a new version with FILE_STATUS set to "Final" and records SUBMIT_FINAL
    /// analytics when the base provides none.
    /// </summary>
    [MenuHandler(Names = new[] {"submit_file_status_final"})]
    public class SubmitExcelFinal : Submit
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.SUBMIT_FINAL, context);
        }
        
        protected override TagsValues BuildTags(TagsValues currentTags)
        {
            // The current tags are cloned and FILE_STATUS is set to "Final" on the clone, so the
            // document's own tags are never passed on directly.
            return DocumentVersion.CloneTagsAndSetValue(currentTags, CommonTagNames.FILE_STATUS, "Final");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.SubmitFinal_16x16;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("SubmitFinal");
        }
    }
    
    /// <summary>
    /// This handler is the same as SubmitExcelFinal but sets "Draft" and records SUBMIT_DRAFT
    /// analytics.
    /// </summary>
    [MenuHandler(Names = new[] {"submit_file_status_draft"})]
    public class SubmitExcelDraft : Submit
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.SUBMIT_DRAFT, context);
        }
        
        protected override TagsValues BuildTags(TagsValues currentTags)
        {
            return DocumentVersion.CloneTagsAndSetValue(currentTags, CommonTagNames.FILE_STATUS, "Draft");
        }

        public override Bitmap GetBitmap(ICallContext context)
        {
            return Resources.SubmitDraft_16x16;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("SubmitDraft");
        }
    }
    
    /// <summary>
    /// This handler is registered as "submit_pp" and otherwise inherits visibility and the submit
    /// flow from SubmitExcel.
    /// </summary>
    [MenuHandler(Names = new[] { "submit_pp" })]
    public class SubmitPP : SubmitExcel
    {
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.SUBMIT_FINAL, context);
        }
    }   
    
    [MenuHandler(Names = new[] { "switch_add_in_to_connect" })]
    public class SwitchAddInToConnect : SwitchAddInBase
    {
        // The role is set to connect admin. The cash feature is swapped for the connect customer
        // feature only when cash is present; otherwise only the role changes.
        protected override void SwitchTo(ICallContext context)
        {
            if (Ctrl.AppContext.ConfigSettings != null)
            {
                Ctrl.AppContext.ConfigSettings.Role = "dr_connect_admin";
                
                var features = Ctrl.AppContext.ConfigSettings.Features;
                if (features.Contains("enable-cash-add-in"))
                {
                    features.Remove("enable-cash-add-in");
                    features.Add("dr_connect_customer");
                }
            }
            
            // This runs even when ConfigSettings is null, so the ribbon re-queries labels and
            // visibility after any switch.
            Ctrl.UI.InvalidateRibbon();
        }
        
        public override bool IsVisible(ICallContext context)
        {
            // The button is hidden when the user is already in the Connect state.
            return base.IsVisible(context) && GetAddInState() != AddInState.Connect;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Switch to Connect";
        }
        
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.SWITCH_ADDIN_TO_CONNECT, context);
        }
    }
    
    [MenuHandler(Names = new[] { "switch_add_in_to_fpna" })]
    public class SwitchAddInToFpna : SwitchAddInBase
    {
        // The role becomes admin and the support-user flag is set. Both connect features are
        // removed, which returns GetAddInState to Fpna when IsVisibleByRole then holds.
        protected override void SwitchTo(ICallContext context)
        {
            if (Ctrl.AppContext.ConfigSettings != null)
            {
                Ctrl.AppContext.ConfigSettings.Role = "admin";
                Ctrl.AppContext.ConfigSettings.IsSupportUser = true;
                
                var features = Ctrl.AppContext.ConfigSettings.Features;
                features.Remove("dr_connect_customer");
                features.Remove("enable-cash-add-in");
            }
            
            Ctrl.UI.InvalidateRibbon();
        }
        
        public override bool IsVisible(ICallContext context)
        {
            return base.IsVisible(context) && GetAddInState() != AddInState.Fpna;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Switch to FP&&A";
        }
        
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.SWITCH_ADDIN_TO_FPNA, context);
        }
    }
    
    [MenuHandler(Names = new[] { "switch_add_in_to_cash" })]
    public class SwitchAddInToCash : SwitchAddInBase
    {
        protected override void SwitchTo(ICallContext context)
        {
            if (Ctrl.AppContext.ConfigSettings != null)
            {
                Ctrl.AppContext.ConfigSettings.Role = "dr_connect_admin";
                
                var features = Ctrl.AppContext.ConfigSettings.Features;
                // The features change only when cash is not already on: cash is added and the
                // connect customer feature is removed in one step.
                if (!features.Contains("enable-cash-add-in"))
                {
                    features.Add("enable-cash-add-in");
                    features.Remove("dr_connect_customer");
                }
            }
            
            Ctrl.UI.InvalidateRibbon();
        }
        
        public override bool IsVisible(ICallContext context)
        {
            return base.IsVisible(context) && GetAddInState() != AddInState.Cash;
        }

        public override string GetLabel(ICallContext context)
        {
            return "Switch to Cash";
        }
        
        protected override AnalyticsData Analytics(ICallContext context)
        {
            return base.Analytics(context) ?? new AnalyticsDataExcel(AnalyticsConstants.SWITCH_ADDIN_TO_CASH, context);
        }
    }
    
    public abstract class SwitchAddInBase : MenuHandlerBase
    {
        protected enum AddInState
        {
            Fpna,
            Connect,
            Cash
        }
        
        /// <summary>
        /// The first true check wins. When IsEnabledCash and IsVisibleByRole both hold, the state
        /// reads as Cash, and Connect is the fallback when neither holds.
        /// </summary>
        protected AddInState GetAddInState()
        {
            if (IsEnabledCash()) 
            {
                return AddInState.Cash;
            }
            
            if (IsVisibleByRole()) 
            {
                return AddInState.Fpna;
            }
            
            return AddInState.Connect;
        }

        // Moves the user to the add-in this button names.
        protected abstract void SwitchTo(ICallContext context);
        
        /// <summary>
        /// Analytics are sent before the switch and outside the try, so only errors from SwitchTo
        /// are caught and logged here. The work is synchronous, so an already completed task is
        /// returned.
        /// </summary>
        public override Task Do(ICallContext context)
        {
            LogHelper.Debug("Start -> SwitchAddInBase");
            
            var analytics = Analytics(context);
            Ctrl.API.SendTrackAnalytics(analytics, context.Cts.Token);
            
            try
            {
                LogHelper.Debug("SwitchTo -> SwitchAddInBase");
                SwitchTo(context);
                LogHelper.Debug("End -> SwitchAddInBase");
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "SwitchAddInBase -> Do");
            }
            
            return Task.CompletedTask;
        }
        
        public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }
        
        /// <summary>
        /// All switch buttons depend on the enable_switch_addins flag; each subclass also hides the
        /// button for the mode that is already active.
        /// </summary>
        public override bool IsVisible(ICallContext context)
        {
            return Ctrl.UI.AddinManager.HasFeatureFlag("enable_switch_addins");
        }
    
        /// <summary>
        /// Switch buttons never appear while the user is logged out.
        /// </summary>
        public override bool IsLoggedOutVisible(ICallContext context)
        {
            return false;
        }
        
        /// <summary>
        /// These buttons are always enabled once shown; IsVisible alone controls whether they can
        /// be used.
        /// </summary>
        public override bool IsEnabled(ICallContext context)
        {
            return true;
        }
    }
}

/*
 * Hooks host document events and keeps workbook named ranges in step with them. It writes user and
 * locale values, dates derived from tags, forecast and plan versions, scenario cycle values, the
 * last refresh time, the file box name, the collection name and AI identifiers. On upload it also
 * stores a saving platform, read from the file's inner XML, when none is stored. Load and upload
 * run the full tag pass through AddTagsAndNamedRanges and then the standalone setters.
 * Before-submit runs only the tag pass, a refresh only the last-refresh setter, and a connection
 * change only the file box, collection and AI setters. Many setters catch and log their own
 * errors, so one failing range does not stop the ones after it.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.ExcelConvertor;
using ExcelExtensions;
using Talvezo.DotNet.WinUtils;
using System;
using System.Globalization;
using System.IO;
using SyncInterfaces.Helpers;
using SyncInterfaces.Models;
using AddinManagers.Helpers;

namespace TelteBex
{
    public class TagsManager
    {
        /// <summary>
        /// Named ranges written by the standalone setters. The two AI ranges are only filled while
        /// they are empty, while the others are rewritten on each call that has a value to write.
        /// </summary>
        private readonly string _refreshAllNameRangeName = "DR_LAST_REFRESH_ALL";
        private readonly string _fileBoxNameRange = "DR_FILEBOX_NAME";
        private readonly string _collectionProcessNameRange = "DR_COLLECTION_PROCESS";
        private readonly string _aiPromptNameRange = "AI_PROMPT";
        private readonly string _aiForecastNameRange = "AI_FORECAST";

        /// <summary>
        /// Bucket type compared with == in GetCollectionProcessName, so the match is ordinal and
        /// case-sensitive.
        /// </summary>
        private const string CollectionType = "COLLECTION";
        /// <summary>
        /// Shared service container. It must be assigned before Init, because Init and every
        /// handler dereference it.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }

        /// <summary>
        /// Subscribes the five handlers. Each call adds another subscription, so calling Init twice
        /// makes every handler run twice per event.
        /// </summary>
        public void Init()
        {
            ControlObjects.GlobalEvents.FileAfterLoadDocument += GlobalEvents_FileAfterLoadDocument;
            ControlObjects.GlobalEvents.FileBeforeSubmit += GlobalEvents_FileBeforeSubmit;
            ControlObjects.GlobalEvents.FileAfterUpload += GlobalEvents_FileAfterUpload;
            ControlObjects.GlobalEvents.RefreshAfter += GlobalEvents_RefreshAfter;
            ControlObjects.GlobalEvents.AfterFileConnectionChanged += GlobalEvents_AfterFileConnectionChanged;
        }

        /// <summary>
        /// Acts only when both document GUID properties are present, the file is not CSV, and the
        /// workbook has no stored saving platform. A null result from the file inspection leaves
        /// storage unchanged. Every exception is logged and swallowed, so the upload handler goes
        /// on to the tag pass.
        /// </summary>
        public void CreateSavingPlatformIfNotExists(ICallContext context)
        {
            try
            {
                if (!HasDrGuids(context))
                {
                    LogHelper.Info($"{GetType().Name}.CreateSavingPlatformIfNotExists - file is not talvezo supported, no need to set saving_platform");
                    return;
                }

                if (context.File.FilePath.IsCsvFile())
                {
                    LogHelper.Info($"{GetType().Name}.CreateSavingPlatformIfNotExists - file is csv, no need to set saving_platform");
                    return;
                }

                var wb = context.RunningApp.Document.AsWorkbook();
                if (ControlObjects.DataStorage.GetSavingPlatform(wb).IsNullOrWhiteSpace())
                {
                    LogHelper.Info($"{GetType().Name}.CreateSavingPlatformIfNotExists - saving platform does not exist");
                    var savingPlatform = GetSavingPlatformByFileInnerData(context.File.LocalPath);
                    if (!savingPlatform.IsNullOrWhiteSpace())
                    {
                        LogHelper.Info($"{GetType().Name}.CreateSavingPlatformIfNotExists - Setting saving platform to {savingPlatform}");
                        ControlObjects.DataStorage.SetSavingPlatform(wb, savingPlatform);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("CreateSavingPlatformIfNotExists");
            }
        }

        /// <summary>
        /// Both properties must be non-empty. A file carrying only one of them is treated like a
        /// file carrying neither.
        /// </summary>
        private bool HasDrGuids(ICallContext context)
        {
            var dr_document_master = context.RunningApp.GetPropertyValue("dr_document_master");
            var dr_document = context.RunningApp.GetPropertyValue("dr_document");

            return !dr_document_master.IsNullOrEmpty() && !dr_document.IsNullOrEmpty();
        }
        /// <summary>
        /// Copies the local file into a fresh temp directory under a "_copy" name, extracts that
        /// copy into a second temp directory, and reads the addin element's id attribute with its
        /// surrounding braces trimmed. The extraction therefore reads the copy, not the file at
        /// inputFile.
        /// </summary>
        private string GetSavingPlatformByFileInnerData(string inputFile)
        {
            try
            {
                var tmpDir = DirectoryUtils.GetAndCreateUniqueTempDir();
                var fileNameWithoutExt = inputFile.GetFileNameWithoutExt();
                var tmpCopiedFile = $"{fileNameWithoutExt}_copy{FilesUtils.GetExtension(inputFile)}";
                var tmpCopiedFilePath = Path.Combine(tmpDir, tmpCopiedFile);

                FilesUtils.CopyFile(inputFile, tmpCopiedFilePath);
                var extractedPath = DirectoryUtils.GetAndCreateUniqueTempDir();
                ExcelConvertorUtils.ExtractExcel(tmpCopiedFilePath, extractedPath);
                var drOfficeJsAddinXmlElement = ExcelConvertorUtils.GetDrOfficeJsAddinXmlElement(extractedPath);
                // The ?. yields null when no element is found. The TrimStart and TrimEnd calls
                // remove every leading "{" and every trailing "}".
                var dr_document_master = drOfficeJsAddinXmlElement.Item2?.GetAttribute("id").TrimStart(new char[] { '{' }).TrimEnd(new char[] { '}' });

                // An id such as "{DRWIN-7}" trims to "DRWIN-7" and gives "windows". A null or
                // empty id also gives "windows". Any other id gives "mac". Any exception in the
                // steps above returns null instead.
                return dr_document_master.IsNullOrEmpty() || dr_document_master.StartsWith("DRWIN-") ? "windows" : "mac";
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(GetType().Name + ".GetSavingPlatformByFileInnerData");
                return null;
            }
        }

        /// <summary>
        /// isConnected is not read. The same four setters run on both connect and disconnect.
        /// </summary>
        private void GlobalEvents_AfterFileConnectionChanged(ICallContext context, bool isConnected)
        {
            TrySetFileBoxNameRange(context);
            TrySetCollectionNameRange(context);
            TrySetAIPromptNameRange(context);
            TrySetAIForecastNameRange(context);
        }

        /// <summary>
        /// uiTriggered is not read. Only the last-refresh range is rewritten after a refresh.
        /// </summary>
        private void GlobalEvents_RefreshAfter(ICallContext context, bool uiTriggered)
        {
            TrySetLastRefreshNameRange(context);
        }

        /// <summary>
        /// The saving platform is handled first. Tags are applied only when both Document and
        /// DocumentVersion are loaded. The five standalone setters run even when tag data is
        /// missing.
        /// </summary>
        private void GlobalEvents_FileAfterUpload(ICallContext context)
        {
            CreateSavingPlatformIfNotExists(context);
            if (context.File?.Document != null && context.File?.DocumentVersion != null)
            {
                AddTagsAndNamedRanges(context, context.File.Document.tags_config, context.File.DocumentVersion.tags, context.File.DocumentVersion.CycleValues);
            }
            TrySetLastRefreshNameRange(context);
            TrySetFileBoxNameRange(context);
            TrySetCollectionNameRange(context);
            TrySetAIPromptNameRange(context);
            TrySetAIForecastNameRange(context);
        }

        /// <summary>
        /// Tag data comes from the event arguments rather than from context.File, so the ranges
        /// reflect the values being submitted.
        /// </summary>
        private void GlobalEvents_FileBeforeSubmit(ICallContext context, TagConfs tagConfs, TagsValues tagValues, CycleValues scenarioCycleValues)
        {
            AddTagsAndNamedRanges(context, tagConfs, tagValues, scenarioCycleValues);
        }

        /// <summary>
        /// Tags are applied only on a successful load that has document and version data. The
        /// standalone setters below run whatever success is.
        /// </summary>
        private void GlobalEvents_FileAfterLoadDocument(ICallContext context, bool success)
        {
            LogHelper.Info($"GlobalEvents_FileAfterLoadDocument, success={success}");
            if (success)
            {
                if (context.File?.Document != null && context.File?.DocumentVersion != null)
                {
                    AddTagsAndNamedRanges(context, context.File.Document.tags_config, context.File.DocumentVersion.tags, context.File.DocumentVersion.CycleValues);
                }
            }

            TrySetLastRefreshNameRange(context);
            TrySetFileBoxNameRange(context);
            TrySetCollectionNameRange(context);
            TrySetAIPromptNameRange(context);
            TrySetAIForecastNameRange(context);
        }

        /// <summary>
        /// A stored timestamp of 0 means none is recorded, so the range keeps its current value and
        /// false is returned. Otherwise the UTC DateTime is written, and the result of TrySetValue
        /// is returned.
        /// </summary>
        private bool TrySetLastRefreshNameRange(ICallContext context)
        {
            long lastRefreshUnixTimestamp = ControlObjects.DataStorage.GetLastRefresh(context.RunningApp.Document);
            
            // Preserve existing value if dr_control doesn't have refresh time
            if (lastRefreshUnixTimestamp == 0)
            {
                LogHelper.Debug("TrySetLastRefreshNameRange -> dr_control has no refresh time, preserving existing named range value");
                return false;
            }
            
            return ControlObjects.NameRangesManager.TrySetValue(context, _refreshAllNameRangeName, lastRefreshUnixTimestamp.UnixTimestampToUtcDateTime());
        }
        private bool TrySetFileBoxNameRange(ICallContext context)
        {
            // Files from a split with restrictions are skipped, so their file box range keeps its
            // current content.
            if (SplitFileHelper.IsSplitFileWithRestrictions(context, ControlObjects))
            {
                LogHelper.Info("TrySetFileBoxNameRange blocked - file created from split");
                return false;
            }
            // GetFileBoxName may return null, and that null is passed to TrySetValue unchanged.
            var fileBoxName = GetFileBoxName(context);
            return ControlObjects.NameRangesManager.TrySetValue(context, _fileBoxNameRange, fileBoxName);
        }

        /// <summary>
        /// Returns null when no file is open, when no server data comes back for the path, or when
        /// its document version is not valid.
        /// </summary>
        private string GetFileBoxName(ICallContext context)
        {
            if (context.File == null)
            {
                return null;
            }

            var serverData = ControlObjects.WP.GetOrCreateServerData(context.FilePath);
            if (serverData == null || !serverData.IsValidDocumentVersion())
            {
                return null;
            }
            return serverData.FileBoxName;
        }

        private bool TrySetCollectionNameRange(ICallContext context)
        {
            var collectionProcessName = GetCollectionProcessName(context);
            return ControlObjects.NameRangesManager.TrySetValue(context, _collectionProcessNameRange, collectionProcessName);
        }

        /// <summary>
        /// Returns the bucket name only when the bucket's type is exactly "COLLECTION". Otherwise
        /// it returns null, and the caller passes that null to TrySetValue.
        /// </summary>
        private string GetCollectionProcessName(ICallContext context)
        {
            if (context.File?.Document?.bucket_obj == null)
            {
                return null;
            }

            var collectionBucket = context.File?.Document?.bucket_obj;
            if (collectionBucket.type == CollectionType)
            {
                return collectionBucket.name;
            }
            return null;
        }

        /// <summary>
        /// Returns true without writing when the "addin_ai_features" flag is off or a value already
        /// exists, so once set, the range is never replaced here. A new value is "ai_prompt_"
        /// followed by the current UTC Unix seconds, for example 1700000000 gives
        /// "ai_prompt_1700000000". Any exception gives false.
        /// </summary>
        private bool TrySetAIPromptNameRange(ICallContext context)
        {
            try
            {
                // Check feature flag first
                if (!ControlObjects.AppContext.ConfigSettings.HasFeatureFlag("addin_ai_features"))
                {
                    return true; // Feature flag disabled, but not an error
                }

                // Check if value already exists
                var existingValue = ControlObjects.NameRangesManager.GetValue<string>(context, _aiPromptNameRange);
                if (!existingValue.IsNullOrEmpty())
                {
                    return true; // Value already exists, don't overwrite
                }

                // Generate new value with timestamp
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var newValue = $"ai_prompt_{timestamp}";
                
                return ControlObjects.NameRangesManager.TrySetValue(context, _aiPromptNameRange, newValue);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Error in TrySetAIPromptNameRange: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Same rules as the prompt range but with an "ai_forecast_" prefix. Each range is checked
        /// on its own, so one can be created while the other is kept.
        /// </summary>
        private bool TrySetAIForecastNameRange(ICallContext context)
        {
            try
            {
                // Check feature flag first
                if (!ControlObjects.AppContext.ConfigSettings.HasFeatureFlag("addin_ai_features"))
                {
                    return true; // Feature flag disabled, but not an error
                }

                // Check if value already exists
                var existingValue = ControlObjects.NameRangesManager.GetValue<string>(context, _aiForecastNameRange);
                if (!existingValue.IsNullOrEmpty())
                {
                    return true; // Value already exists, don't overwrite
                }

                // Generate new value with timestamp
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var newValue = $"ai_forecast_{timestamp}";
                
                return ControlObjects.NameRangesManager.TrySetValue(context, _aiForecastNameRange, newValue);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Error in TrySetAIForecastNameRange: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// ReportMissingBulkFunctions is off for the whole tag pass and is set back to true in
        /// finally, even when a step throws. There is no catch here, so errors from steps that do
        /// not catch their own still reach the event handler.
        /// </summary>
        private void AddTagsAndNamedRanges(ICallContext context, TagConfs tagConfs, TagsValues tagValues, CycleValues scenarioCycleValues)
        {
            try
            {
                ControlObjects.Functions.ReportMissingBulkFunctions = false;

                CreateUpdateUserNamedRanges(context);
                CreateUpdateTagValue(context, tagConfs, tagValues);

                // CreateUpdateForecastTagValue returns false both when no tag is found and when
                // the commit throws. Either case falls back to the new forecast tag.
                if (!CreateUpdateForecastTagValue(context, tagConfs, tagValues))
                {
                    CreateUpdateForecastNewTagValue(context, tagConfs, tagValues);
                }
                // Runs after the forecast steps whatever their outcome. Scenario cycle ranges are
                // written last.
                CreateUpdatePlanTagValue(context, tagConfs, tagValues);
                CreateUpdateScenarioCycleTags(context, scenarioCycleValues);
            }
            finally
            {
                ControlObjects.Functions.ReportMissingBulkFunctions = true;
            }
        }

        /// <summary>
        /// A null CycleValues writes nothing. Each of the three ranges is written only when its
        /// value is non-empty, and each sits in its own try so one failure does not block the next.
        /// </summary>
        private void CreateUpdateScenarioCycleTags(ICallContext context, CycleValues scenarioCycleValues)
        {
            if (scenarioCycleValues != null)
            {
                try
                {
                    if (!scenarioCycleValues.ScenarioCycle.IsNullOrEmpty())
                    {
                        ControlObjects.NameRangesManager.TrySetValue(context, "DR_SCENARIO_CYCLE", scenarioCycleValues.ScenarioCycle);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error setting named range DR_SCENARIO_CYCLE");
                }
                try
                {
                    if (!scenarioCycleValues.PrevScenarioCycle.IsNullOrEmpty())
                    {
                        ControlObjects.NameRangesManager.TrySetValue(context, "DR_PREV_SCENARIO_CYCLE", scenarioCycleValues.PrevScenarioCycle);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error setting named range DR_PREV_SCENARIO_CYCLE");
                }
                try
                {
                    if (!scenarioCycleValues.PlanningScenario.IsNullOrEmpty())
                    {
                        ControlObjects.NameRangesManager.TrySetValue(context, "DR_PLANNING_SCENARIO", scenarioCycleValues.PlanningScenario);
                    }
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("Error setting named range DR_PLANNING_SCENARIO");
                }
            }
        }

        /// <summary>
        /// Writes the user name, the fiscal-year start month and the locale's short date pattern.
        /// Each has its own try, so a failure is logged and the next range is still attempted.
        /// </summary>
        private void CreateUpdateUserNamedRanges(ICallContext context)
        {
            try
            {
                ControlObjects.NameRangesManager.TrySetValue(context, "DR_USER_NAME", ControlObjects.AppContext.ConfigSettings.UserName);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting named range DR_USER_NAME");
            }

            // Set DR_FY_START - Fiscal year start month (1-12)
            try
            {
                // FiscalYear is treated as a Unix timestamp. A result of 0 writes the string "1".
                // Any other value writes the UTC month of that timestamp as an int, for example 4
                // for a timestamp falling in April.
                var fiscalYear = ControlObjects.AddinManager.AppContext.ConfigSettings.FiscalYear.ToLongOrZero();
                if (fiscalYear == 0)
                {
                    ControlObjects.NameRangesManager.TrySetValue(context, "DR_FY_START", "1");
                }
                else
                {
                    // Extract month from Unix timestamp (1-12)
                    var fiscalYearMonth = fiscalYear.UnixTimestampToUtcDateTime().Month;

                    ControlObjects.NameRangesManager.TrySetValue(context, "DR_FY_START", fiscalYearMonth);
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting named range DR_FY_START");
            }

            // Set DR_DATE_TIME_FORMAT - Excel date format pattern from user's Windows locale
            try
            {
                // Uses the culture of the current thread. Under en-US the short pattern is
                // M/d/yyyy, which AddQuotes wraps before it is written.
                var dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
                var shortDatePattern = dateTimeFormat.ShortDatePattern;

                ControlObjects.NameRangesManager.TrySetValue(context, "DR_DATE_TIME_FORMAT", shortDatePattern.AddQuotes());
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting named range DR_DATE_TIME_FORMAT");
            }
        }

        /// <summary>
        /// Returns false when tagConfs yields no plan tag. Otherwise it commits the tag's value as
        /// text (null when the value is null), returning true on success or false after logging an
        /// exception.
        /// </summary>
        private bool CreateUpdatePlanTagValue(ICallContext context, TagConfs tagConfs, TagsValues newTags)
        {
            LogHelper.Info(GetType().Name + ".CreateUpdatePlanTagValue");
            var newVersionTag = tagConfs.GetPlanTagValue(newTags);
            if (newVersionTag == null)
            {
                LogHelper.Info(GetType().Name + ".CreateUpdatePlanTagValue - No New Plan Tag value found.");
                return false;
            }

            try
            {
                CommitPlanVersionValue(context, newVersionTag.name, newVersionTag.value?.ToString());
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError(GetType().Name + ".CreateUpdatePlanTagValue - Error setting Plan tag named range DR_TAG_PREV_PLAN_VERSION or DR_TAG_PREV_PLAN_VERSION");
            }

            return false;
        }

        /// <summary>
        /// The new-style forecast tag commits its label, not its value, as the forecast text. It
        /// returns false when no tag is found or the commit throws.
        /// </summary>
        private bool CreateUpdateForecastNewTagValue(ICallContext context, TagConfs tagConfs, TagsValues newTags)
        {
            LogHelper.Info("CreateUpdateForecastNewTagValue");
            var newForecastTag = tagConfs.GetForecastNewTagValue(newTags);
            if (newForecastTag == null)
            {
                LogHelper.Info("No New Forecast Tag value found.");
                return false;
            }

            try
            {
                CommitForecastValue(context, newForecastTag.name, newForecastTag.label);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting new forecast tag named range DR_TAG_FORECAST or DR_TAG_PREV_FORECAST");
            }

            return false;
        }

        /// <summary>
        /// Older-style forecast tag. It commits the value's text and returns true only when the
        /// commit completes.
        /// </summary>
        private bool CreateUpdateForecastTagValue(ICallContext context, TagConfs tagConfs, TagsValues newTags)
        {
            var newForecastTag = tagConfs.GetForecastTagValue(newTags);
            if (newForecastTag == null)
            {
                return false;
            }

            try
            {
                CommitForecastValue(context, newForecastTag.name, newForecastTag.value.ToString());
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting forecast tag named range DR_TAG_FORECAST or DR_TAG_PREV_FORECAST");
            }

            return false;
        }

        /// <summary>
        /// Rewrites both forecast ranges only when DR_TAG_FORECAST is missing, has no value, or
        /// differs from valToSet after every "=" is removed. A stored "=Q3" against valToSet "Q3"
        /// therefore counts as equal, and neither range is written. DR_TAG_PREV_FORECAST is never
        /// recomputed without DR_TAG_FORECAST.
        /// </summary>
        private void CommitForecastValue(ICallContext context, string tagName, string valToSet)
        {
            LogHelper.Info($"{tagName} -> found tag. Tag={valToSet}");
            var worbboook = context.RunningApp.Document.AsWorkbook();
            var oldForecast = worbboook.TryGetNamedValue("DR_TAG_FORECAST");
            if (oldForecast == null || oldForecast.Value == null || oldForecast.Value.Replace("=", "") != valToSet)
            {
                ControlObjects.NameRangesManager.AddOrUpdateNamedValue(worbboook, "DR_TAG_FORECAST", valToSet);
                ControlObjects.NameRangesManager.AddOrUpdateNamedValue(worbboook, "DR_TAG_PREV_FORECAST", TagHelper.GetPrevForecastValue(valToSet));
            }
        }

        /// <summary>
        /// Same comparison as CommitForecastValue, applied to DR_TAG_PLAN_VERSION.
        /// DR_TAG_PREV_PLAN_VERSION is derived from the new value by TagHelper and is written only
        /// together with it.
        /// </summary>
        private void CommitPlanVersionValue(ICallContext context, string tagName, string valToSet)
        {
            LogHelper.Info($"{tagName} -> found tag. Tag={valToSet}");
            var worbboook = context.RunningApp.Document.AsWorkbook();
            var oldPlan = worbboook.TryGetNamedValue("DR_TAG_PLAN_VERSION");
            if (oldPlan == null || oldPlan.Value == null || oldPlan.Value.Replace("=", "") != valToSet)
            {
                ControlObjects.NameRangesManager.AddOrUpdateNamedValue(worbboook, "DR_TAG_PLAN_VERSION", valToSet);
                ControlObjects.NameRangesManager.AddOrUpdateNamedValue(worbboook, "DR_TAG_PREV_PLAN_VERSION", TagHelper.GetPrevPlanVersionValue(valToSet));
            }
        }

        /// <summary>
        /// DR_Scenario is written when the scenario is not blank and not "None". A "Budget"
        /// scenario also writes DR_Budget_Cycle when the "Budget Cycle" tag has a non-blank value.
        /// Neither write is wrapped in a try, so their errors reach AddTagsAndNamedRanges.
        /// </summary>
        private void CreateUpdateTagValue(ICallContext context, TagConfs tagConfs, TagsValues newTags)
        {
            var scenario = context.File.Document?.Scenario;
            if (!scenario.IsNullOrWhiteSpace() && scenario != "None")
            {
                ControlObjects.NameRangesManager.TrySetValue(context, "DR_Scenario", scenario);
            }

            if (scenario == "Budget")
            {
                var newBudgetCycleTag = TagHelper.GetTagValue("Budget Cycle", tagConfs, newTags);
                if (newBudgetCycleTag != null)
                {
                    var valueToSet = newBudgetCycleTag.value?.ToString();
                    if (!valueToSet.IsNullOrWhiteSpace())
                    {
                        ControlObjects.NameRangesManager.TrySetValue(context, "DR_Budget_Cycle", valueToSet);
                    }
                }
            }


            // The date tag is preferred. The new forecast tag is the fallback, and the method
            // stops before any date range is written when neither exists.
            var newChosenDateTag = tagConfs.GetDateTagValue(newTags);
            // Retrieves the new forecast tag value to assign it to the date of the active document if not date tag was found
            if (newChosenDateTag == null)
            {
                newChosenDateTag = tagConfs.GetForecastNewTagValue(newTags);
                if (newChosenDateTag == null)
                {
                    return;
                }
            }

            try
            {
                // Every derived range re-parses the same tag value on its own and has its own try.
                // DR_TAG_DATE keeps the time of day as a fractional OLE Automation date written as
                // text.
                var valueToSet = newChosenDateTag.value.ToLongOrZero().UnixTimestampToUtcDateTime().ToOADate().ToString();
                ControlObjects.NameRangesManager.TrySetValue(context, "DR_TAG_DATE", valueToSet);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting tag named range DR_TAG_DATE");
            }

            try
            {
                // DR_TAG_DATE_MONTH is written as an int from 1 to 12, taken from the UTC date.
                var valueToSet = newChosenDateTag.value.ToLongOrZero().UnixTimestampToUtcDateTime().Month;
                ControlObjects.NameRangesManager.TrySetValue(context, "DR_TAG_DATE_MONTH", valueToSet);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting tag named range DR_TAG_DATE_MONTH");
            }
            try
            {
                // The timestamp is moved to the end of its UTC month and cut to the date, then
                // written as a whole-day OLE Automation number. DR_TAG_DATE_SOMONTH below does the
                // same with the month's start.
                var valueToSet = newChosenDateTag.value.ToLongOrZero().UnixTimestampToUtcDateTime().ToEndOfMonthUTC().ToDateOnlyUTC().ToOADateLong().ToString();
                ControlObjects.NameRangesManager.TrySetValue(context, "DR_TAG_DATE_EOMONTH", valueToSet);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting tag named range DR_TAG_DATE_EOMONTH");
            }

            try
            {
                var valueToSet = newChosenDateTag.value.ToLongOrZero().UnixTimestampToUtcDateTime().ToBeginOfMonthUTC().ToDateOnlyUTC().ToOADateLong().ToString();
                ControlObjects.NameRangesManager.TrySetValue(context, "DR_TAG_DATE_SOMONTH", valueToSet);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting tag named range DR_TAG_DATE_SOMONTH");
            }

            try
            {
                // DR_TAG_DATE_YEAR is written as the four-digit UTC year, as an int.
                var valueToSet = newChosenDateTag.value.ToLongOrZero().UnixTimestampToUtcDateTime().Year;
                ControlObjects.NameRangesManager.TrySetValue(context, "DR_TAG_DATE_YEAR", valueToSet);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("Error setting tag named range DR_TAG_DATE_YEAR");
            }
        }
    }
}

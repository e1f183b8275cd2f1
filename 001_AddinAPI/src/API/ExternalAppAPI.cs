/*
 * Drives dialogs in a separate external app by exchanging text files with it: each request writes
 * a named command with a model to the commands file, and the reply comes back in a
 * "reply_<CommandGuid>.txt" file under the app storage "replies" folder. Most public methods pick
 * a command name, a list of reply names that count as a result, and a list of reply names that
 * mean the window was closed, then await one of the two private polling helpers. Each helper
 * removes the state-change file, writes the command, and polls the reply file on a background task
 * until a reply is accepted or the token is cancelled. Success replies are checked before close
 * replies on each pass, and an accepted reply file is deleted. A few methods only write a command
 * and return at once.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Electron.ForecastModule;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Models.Reports;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AddinAPI.API
{
    public class ExternalAppAPI : IExternalAppAPI
    {
        /// <summary>
        /// Shared by both polling helpers, which delete this file before writing each new command;
        /// nothing in this class reads it.
        /// </summary>
        private string StateChangeFileName => Path.Combine(AddinUtils.AppContext.AppStoragePath, "replies", $"state_change.txt");
        /// <summary>
        /// Waits for a "widgetId" result or an "updateState" close reply; returns null if
        /// cancellation comes first.
        /// </summary>
        public async Task<WidgetExternalInfo> GetWidgetExternalInfo(CreateWidgetModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "createWidget", new string[] { "widgetId" }, new string[] { "updateState" }, ct);
        }

        /// <summary>
        /// Only writes the command and returns, with no reply to wait for;
        /// GetDataExplorerExcelTable sends the same command name but polls for an "exportTable"
        /// reply.
        /// </summary>
        public void GetDataExplorer(ElectronModel data)
        {
            AddinUtils.WriteCommandToCommandsFile("open_formula_data_explorer", data);
        }
        public async Task<WidgetExternalInfo> GetDatePicker(DatePickerModel data, CancellationToken ct)
        {
            // Either "datePickerResult" or "connectRefDate" ends the wait with a result, checked
            // in that order; the matched name is stored in the model's Command.
            return await GetExternalCommand(data, "open_date_picker", new string[] { "datePickerResult", "connectRefDate" }, new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> GetSubmitScanConfirmation(SubmitScanConfirmationModel data, CancellationToken ct)
        {
            // The same names serve as result replies and as replies allowed to have no body, so
            // "submitScanAnyway talvezo-delimiter-eol$\n\r" yields a fresh default model whose
            // Command tells the caller which button was chosen.
            string[] bodyLessReplies = new[] { "submitScanAnyway", "submitScanCancel" };
            return await GetExternalCommand(
                data,
                "open_submit_scan_confirmation",
                bodyLessReplies,
                new string[] { "updateState" },
                ct,
                bodyLessReplyCommands: bodyLessReplies);
        }

        public async Task<WidgetExternalInfo> OpenConfirmationDialog(ConfirmationDialogModel data, CancellationToken ct)
        {
            // No close replies are given, so only one of these two result names ends the wait;
            // otherwise it runs until the token is cancelled and then returns null.
            string[] bodyLessReplies = new[] { "confirmationDialogOpened", "confirmationDialogUnavailable" };
            return await GetExternalCommand(
                data,
                "open_confirmation_dialog",
                bodyLessReplies,
                Array.Empty<string>(),
                ct,
                bodyLessReplyCommands: bodyLessReplies);
        }

        public async Task<WidgetExternalInfo> OpenJsMigrationInvite(JsMigrationInviteModel data, CancellationToken ct)
        {
            // Like the confirmation dialog: the three names are both the result set and the
            // body-less set, and with no close replies only these names or cancellation end
            // polling.
            string[] bodyLessReplies = new[] { "jsMigrationSwitchNow", "jsMigrationSwitchLater", "jsMigrationInviteUnavailable" };
            return await GetExternalCommand(
                data,
                "open_js_migration_invite",
                bodyLessReplies,
                Array.Empty<string>(),
                ct,
                bodyLessReplyCommands: bodyLessReplies);
        }

        public async Task<WidgetExternalInfo> OpenAgentAnnouncement(AgentAnnouncementModel data, CancellationToken ct)
        {
            // Reply names double as body-less replies; an empty or "undefined" body still produces
            // a model whose Command is the matched name.
            string[] bodyLessReplies = new[] { "agentAnnouncementShown", "agentAnnouncementUnavailable" };
            return await GetExternalCommand(
                data,
                "open_agent_announcement",
                bodyLessReplies,
                Array.Empty<string>(),
                ct,
                bodyLessReplyCommands: bodyLessReplies);
        }

        /// <summary>
        /// Only writes the command and returns; the extra log line summarises the tables being
        /// sent.
        /// </summary>
        public void OpenScanProgress(ScanProgressModel data)
        {
            AddinUtils.WriteCommandToCommandsFile(
                "open_scan_progress",
                data,
                logLine: ScanProgressLogLine(data));
        }

        /// <summary>
        /// Builds a short summary for the log; for two tables with Ids 4 and 9 the result is
        /// "open_scan_progress tables=2 ids=[4,9]", and null data or null Tables gives "tables=0
        /// ids=[]".
        /// </summary>
        private static string ScanProgressLogLine(ScanProgressModel data)
        {
            var tables = data?.Tables ?? new List<ScanProgressTable>();
            return $"{"open_scan_progress"} tables={tables.Count} " +
                   "ids=[" + string.Join(",", tables.Select(table => table.Id)) + "]";
        }
        public async Task<WidgetExternalInfo> GetFiltersExternalInfo(ElectronModel data, CancellationToken ct)
        {
            // Any of the three filter reply names counts as a result; when the reply file contains
            // more than one of their prefixes, the first name in this array wins.
            return await GetExternalCommand(data, "globalFilters", new string[] { "addGlobalFilter", "deleteGlobalFilter", "removeGlobalFilter" }, new string[] { "updateState" }, ct);
        }

        public async Task<UnifiedFiltersInfo> GetUnifiedFilters(ElectronModel data, CancellationToken ct)
        {
            // Uses the generic helper so the reply JSON is deserialized straight into
            // UnifiedFiltersInfo.
            return await GetExternalCommand<UnifiedFiltersInfo>(
                data,
                "open_unified_filters",
                new string[] { "addUnifiedFilter", "addUnifiedFilterWithoutText", "removeUnifiedFilter", "reorderUnifiedFilter" },
                new string[] { "updateState" }, ct);
        }

        public async Task<UpdateFilterElectronResponse> GetSpecificFilters(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<UpdateFilterElectronResponse>(
              data,
              "open_filter_values",
              new string[] { "updateFilterValues" },
              new string[] { "updateState" }, ct);
        }

        /// <summary>
        /// Same reply names and result type as CreateNewSyncFilebox; the two differ only in the
        /// command written.
        /// </summary>
        public async Task<FileboxInfo> CreateNewFilebox(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<FileboxInfo>(
              data,
              "get_connect_params",
              new string[] { "connectedFilebox", "connectedFileboxParams" },
              new string[] { "updateState" }, ct);
        }

        public async Task<FileboxInfo> CreateNewSyncFilebox(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<FileboxInfo>(
              data,
              "connect",
              new string[] { "connectedFilebox", "connectedFileboxParams" },
              new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> GetDimensionsExternalInfo(FileInfoModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "fileInfo", new string[] { "tagsChanged" }, new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> GetElectronManageFunctions(List<int> usedIds, int? functionId, CancellationToken ct)
        {
            // Each call builds its model with a new GUID string, so the two lists given below are
            // the only inputs from the caller besides the ids.
            var data = new ManageFunctionsModel(Guid.NewGuid().ToString())
            {
                UsedFunctions = usedIds,
                FunctionId = functionId
            };
            return await GetExternalCommand(
                data,
                "manage_functions",
                new string[] { "selectFunction", "unselectFunction", "editFunction", "deleteFunction" },
                new string[] { "updateState" }, ct
                );
        }

        /// <summary>
        /// referenceDate sits after the token so existing callers can omit it; null is copied into
        /// the model as is.
        /// </summary>
        public async Task<WidgetExternalInfo> GetElectronManageDynamicRange(int? tableId, int? templateId, int numberOfColumns, string suggestedName, CancellationToken ct, long? referenceDate = null)
        {
            var data = new ManageDynamicRange(Guid.NewGuid().ToString())
            {
                TableId = tableId,
                DynamicRangeName = suggestedName,
                TemplateId = templateId,
                ColNumber = numberOfColumns,
                ReferenceDate = referenceDate
            };
            return await GetExternalCommand(
                data,
                "dynamic_range_add_edit",
                new string[] { "addEditDynamicRange" },
                new string[] { "updateState" }, ct
                );
        }

        public async Task<ReportExternalInfo> GetElectronReportData(ManageReportsModel data, CancellationToken ct)
        {
            return await GetExternalCommand<ReportExternalInfo>(
                data,
                "manage_report_builder",
                new string[] { "exportReportBuilder", "removeReportBuilder" },
                new string[] { "updateState" }, ct);
        }

        public async Task<ReportExternalInfo> GetElectronBudgetData(ManageBudgetsModel data, CancellationToken ct)
        {
            return await GetExternalCommand<ReportExternalInfo>(
                data,
                "manage_budget_builder",
                new string[] { "exportBudgetBuilder", "removeBudgetBuilder" },
                new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> CreateUserInvitation(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(
            data,
            "invite_user",
            new string[] { "resultInviteUser" },
            new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> GetElectronNewVersion(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(
            data,
            "open_new_version",
            new string[] { "downloadNewVersion" },
            new string[] { "updateState" }, ct);
        }
        public async Task<RefreshExternalInfo> OpenRefreshWindow(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<RefreshExternalInfo>(
            data,
            "open_refresh_connect",
            new string[] { "sendRefresh" },
            new string[] { "updateState" }, ct);
        }

        public async Task<DataBuilder> GetDataBuilder(BuilderModel data, CancellationToken ct)
        {
            // Four different reply names end this wait; the caller reads the model's Command to
            // learn which action the user took.
            return await GetExternalCommand<DataBuilder>(
            data,
            "open_get_data_first_screen",
            new string[] { "sendBuildedFormula", "editTable", "aiTableToNewTab", "exportReportBuilder" },
            new string[] { "updateState" }, ct);
        }

        public async Task<DataBuilder> OpenFormulaBuilder(BuilderModel data, CancellationToken ct)
        {
            return await GetExternalCommand<DataBuilder>(
            data,
            "open_excel_connect_formula_builder",
            new string[] { "sendBuildedFormula" },
            new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> GetElectronManageTables(ManageTablesModel model, CancellationToken ct)
        {
            return await GetExternalCommand(
           model,
           "manage_tables",
           new string[] { "selectTable", "unselectTable", "editTable", "deleteTable" },
           new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> GetDataExplorerExcelTable(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data,
                "open_formula_data_explorer",
                new string[] { "exportTable" },
                new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> OpenSyncConnect(ElectronModel data, CancellationToken ct)
        {
            // The result list is empty, so no success reply can match; only an accepted
            // "updateState" close reply or cancellation ends the wait.
            return await GetExternalCommand(data, "open_sync_connect", new string[] { }, new string[] { "updateState" }, ct);
        }

        public async Task<GiftInfo> OpenGiftModal(ElectronModel data, CancellationToken ct)
        {
            // As with OpenSyncConnect, only the close reply or cancellation ends polling, and the
            // close reply is deserialized into GiftInfo.
            return await GetExternalCommand<GiftInfo>(data, "open_gift_modal", new string[] { }, new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> OpenLookupsConnect(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<WidgetExternalInfo>(data, "open_connect_lookups", new string[] { }, new string[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> OpenFunctionsManagement(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<WidgetExternalInfo>(data, "open_functions_management", new string[] { }, new string[] { "updateState" }, ct);
        }

        public async Task<AddinInterfaces.Models.Electron.EmbeddedRange.CreatePublishItemElectronResultModel> OpenCreatePublishItem(ElectronModel data, CancellationToken ct)
        {

            return await GetExternalCommand<AddinInterfaces.Models.Electron.EmbeddedRange.CreatePublishItemElectronResultModel>(
                data,
                "open_embed_range_in_dashboard",
                new string[] { "embedRangeInDashboard" },
                new string[] { "updateState" }, ct);

        }

        public async Task<AddinInterfaces.Models.Electron.EmbeddedRange.EmbeddedItemsManagementResultModel> OpenManageEmbeddedRanges(ElectronModel data, CancellationToken ct)
        {

            return await GetExternalCommand<AddinInterfaces.Models.Electron.EmbeddedRange.EmbeddedItemsManagementResultModel>(
                data,
                "open_manage_embedded_ranges",
                new string[] { "manageEmbeddedRanges" },
                new string[] { "updateState" }, ct);

        }

        public async Task<AddinInterfaces.Models.Electron.EmbeddedRange.ReminderEmbeddedRangeResultModel> OpenEmbeddedRangesReminder(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<AddinInterfaces.Models.Electron.EmbeddedRange.ReminderEmbeddedRangeResultModel>(
                    data,
                    "open_reminder_new_embedded_range",
                    new string[] { "reminderEmbeddedRange" },
                    new string[] { "updateState" }, ct);
        }

        public async Task<AddinInterfaces.Models.Electron.EmbeddedRange.EmbeddedRangeWelcomeScreenResultModel> OpenEmbeddedRangeWelcomeScreen(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<AddinInterfaces.Models.Electron.EmbeddedRange.EmbeddedRangeWelcomeScreenResultModel>(
                    data,
                    "open_welcome_new_embedded_range",
                    new string[] { "welcomeEmbeddedRange" },
                    new string[] { "updateState" }, ct);
        }

        public async Task<AddinInterfaces.Models.Electron.EmbeddedRange.EmbeddedRangeFailureResult> OpenEmbeddedRangeFailureScreen(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<AddinInterfaces.Models.Electron.EmbeddedRange.EmbeddedRangeFailureResult>(
                    data,
                    "open_embed_range_failure",
                    new string[] { "embedRangeFailure" },
                    new string[] { "updateState" }, ct);
        }

        public async Task<PowerPointWidgetInfo> GetPowerPointWidgetInfo(AddinInterfaces.Models.Electron.PowerPointWidgetModel data, CancellationToken ct)
        {
            return await GetExternalCommand<PowerPointWidgetInfo>(
                    data, "open_import_widget",
                    new string[] { "importWidget" },
                    new string[] { "updateState" }, ct);
        }

        public async Task<AddinInterfaces.Models.WidgetExternalInfo> OpenEmbeddedRangeSuccessScreen(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<AddinInterfaces.Models.WidgetExternalInfo>(
                data,
                "open_embed_range_success",
                new string[] { "embedRangeSuccess" },
                new string[] { "updateState" }, ct);
        }

        public async Task<ForecastModuleElectronModelResult> OpenForecastModuleDesign(ForecastModuleElectronModel data, CancellationToken ct)
        {
            // Named arguments are used here, but the call maps to the same positional parameters
            // as the other methods.
            return await GetExternalCommand<ForecastModuleElectronModelResult>(
                data,
               writeCommand: "open_forecast_module_design",
               readCommands: new string[] { "forecastModuleDesign" },
               appCloseCommands: new string[] { "updateState" },
               ct);
        }

        public async Task<AddinInterfaces.Models.FxConversionExternalInfo> OpenFxConversion(AddinInterfaces.Models.Electron.FxConversionModel data, CancellationToken ct)
        {
            return await GetExternalCommand<AddinInterfaces.Models.FxConversionExternalInfo>(
                data,
                "fx_conversion",
                new string[] { "fxResult" },
                new string[] { "updateState" }, ct);
        }

        /// <summary>
        /// Non-generic twin of the generic helper below with T fixed to WidgetExternalInfo, except
        /// that its callback uses the WidgetInfoReadDelegate type.
        /// </summary>
        private async Task<WidgetExternalInfo> GetExternalCommand(
            ElectronModel data,
            string writeCommand,
            string[] readCommands,
            string[] appCloseCommands,
            CancellationToken ct,
            WidgetInfoReadDelegate cb = null,
            string[] bodyLessReplyCommands = null)
        {
            // Written from the background task and read after the await; stays null if nothing is
            // accepted before cancellation.
            WidgetExternalInfo result = null;
            // Clears the state-change file before the command is written, so the order of these
            // two calls matters.
            FilesUtils.SafeDeleteFile(StateChangeFileName);
            AddinUtils.WriteCommandToCommandsFile(writeCommand, data);
            // Set once cancellation is observed; the predicate passed to the retry helper below
            // returns false from then on.
            bool ended = false;
            // The token is also given to Task.Run, so a token already cancelled here means the
            // delegate never runs and result stays null.
            Task task = Task.Run(() =>
            {

                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (ct.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }
                        // Success replies are tried before close replies on every pass, so a valid
                        // result in the file takes priority over a close reply.
                        result = TryHandleExternalAppSuccess<WidgetExternalInfo>(data.CommandGuid, readCommands, bodyLessReplyCommands);
                        if (result != null)
                        {
                            // With a callback, a success model is handed to it and the same pass
                            // goes on to the close check, which can overwrite result.
                            if (cb != null) { cb(result); } else { return true; }
                        }
                        result = TryHandleExternalAppClosed<WidgetExternalInfo>(data.CommandGuid, appCloseCommands);
                        return result != null;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from reading or parsing is logged and the pass returns
                        // false, so one bad read does not stop polling.
                        ex.LogExceptionError("Watching");
                    }
                    return false;
                },
                DateUtils.Seconds1,
                int.MaxValue,
                number => !ended
                );

            }, ct);
            // Awaiting WhenAny on a single task waits for it to finish but never rethrows its
            // exception or cancellation, so this method always falls through to return result.
            await Task.WhenAny(task);

            return result;
        }

        /// <summary>
        /// The new() constraint lets the success handler build an empty T for body-less replies;
        /// the flow matches the non-generic version.
        /// </summary>
        private async Task<T> GetExternalCommand<T>(
            ElectronModel data,
            string writeCommand,
            string[] readCommands,
            string[] appCloseCommands,
            CancellationToken ct,
            Action<T> cb = null,
            string[] bodyLessReplyCommands = null) where T : WidgetExternalInfo, new()
        {
            // default(T) is null for these reference types and is what the caller gets on
            // cancellation.
            T result = default(T);
            FilesUtils.SafeDeleteFile(StateChangeFileName);
            AddinUtils.WriteCommandToCommandsFile(writeCommand, data);
            bool ended = false;
            Task task = Task.Run(() =>
            {

                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (ct.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }
                        // Reply names are matched in array order against the single reply file
                        // named after data.CommandGuid.
                        result = TryHandleExternalAppSuccess<T>(data.CommandGuid, readCommands, bodyLessReplyCommands);
                        if (result != null)
                        {
                            if (cb != null) { cb(result); } else { return true; }
                        }
                        // Reached when no success reply matched or a callback was used; returns
                        // true only if a close reply was accepted.
                        result = TryHandleExternalAppClosed<T>(data.CommandGuid, appCloseCommands);
                        return result != null;
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Watching");
                    }
                    return false;
                },
                DateUtils.Seconds1,
                int.MaxValue,
                number => !ended
                );

            }, ct);
            // Waits for the polling task to end without observing its faults, as in the
            // non-generic version.
            await Task.WhenAny(task);

            return result;
        }

        /// <summary>
        /// Reads the same reply file as the success check but accepts a model only if IsClosed() or
        /// IsValidContext() returns true; an empty name list always yields null.
        /// </summary>
        private T TryHandleExternalAppClosed<T>(string guid, string[] replyCommandNames) where T : WidgetExternalInfo, new()
        {
            string path = Path.Combine(AddinUtils.AppContext.AppStoragePath, "replies", $"reply_{guid}.txt");
            // A missing file means no reply yet; the caller simply tries again on the next pass.
            if (!File.Exists(path)) { return default(T); }
            var text = FilesUtils.GetAllFileText(path);
            foreach (string replyCommandName in replyCommandNames)
            {
                string answerBeginning = $"{replyCommandName} talvezo-delimiter";
                string answerEnding = $"-eol$\n\r";
                // The file must end with the end marker, so a reply still being written is left in
                // place and reread on the next pass.
                if (!text.IsNullOrWhiteSpace() && text.EndsWith(answerEnding))
                {
                    // The prefix for this name is stripped without checking it was present; if
                    // another name's prefix is there, deserialization fails, is logged as a
                    // warning, and the next name is tried.
                    string winodwJson = text.Replace(answerBeginning, "").Replace(answerEnding, "");
                    try
                    {
                        T model = winodwJson.Deserialize<T>();
                        if (model != null
                            && (model.IsClosed() || model.IsValidContext()))
                        {
                            // Command records which close name matched; unlike the success path,
                            // Init() is not called on this model.
                            model.Command = replyCommandName;
                            // The file is deleted only after a model is accepted, so a rejected
                            // reply stays for the next pass.
                            FilesUtils.SafeDeleteFile(path);
                            return model;
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionWarn($"{nameof(TryHandleExternalAppClosed)} {replyCommandName}");
                    }
                }
            }
            return default(T);
        }

        /// <summary>
        /// Looks for "&lt;name&gt; talvezo-delimiter&lt;json&gt;-eol$\n\r" in the reply file; for
        /// "selectTable talvezo-delimiter{...}-eol$\n\r" it strips prefix and end marker, trims,
        /// and deserializes "{...}" into T.
        /// </summary>
        private T TryHandleExternalAppSuccess<T>(string guid, string[] commandNames, string[] bodyLessReplyCommands = null) where T : WidgetExternalInfo, new()
        {
            string path = Path.Combine(AddinUtils.AppContext.AppStoragePath, "replies", $"reply_{guid}.txt");
            if (!File.Exists(path)) { return default(T); }
            // The end marker is carriage-return and line-feed in the order "\n\r"; a file ending
            // "\r\n" never matches.
            string answerEnding = "-eol$\n\r";
            var text = FilesUtils.GetAllFileText(path);
            LogHelper.Debug($"{nameof(TryHandleExternalAppSuccess)} -> content={text}");
            foreach (string commandName in commandNames)
            {
                string answerBeginning = $"{commandName} talvezo-delimiter";
                if (!text.IsNullOrWhiteSpace() && text.EndsWith(answerEnding))
                {
                    // Unlike the close handler, a name whose prefix is absent is skipped before
                    // any parsing.
                    if (!text.Contains(answerBeginning)) { LogHelper.Debug($"{nameof(TryHandleExternalAppSuccess)} -> command={commandName} is not in content"); continue; }
                    string windowJson = text.Replace(answerBeginning, "").Replace(answerEnding, "").Trim();
                    try
                    {
                        // Body-less names with an empty, "undefined" or "null" body get a new T
                        // instead of deserialization; other names with such a body go through
                        // Deserialize.
                        T model = AnswersWithNoBody(commandName, bodyLessReplyCommands) && HasNoBody(windowJson)
                            ? new T()
                            : windowJson.Deserialize<T>();
                        if (model != null)
                        {
                            // Command is set before Init() so Init can see which reply was
                            // matched.
                            model.Command = commandName;
                            model.Init();
                            LogHelper.Info($"SafeDeleteFile -> {path}");
                            // Deleting the reply file after accepting it keeps the next pass and
                            // the close check from reading it again.
                            FilesUtils.SafeDeleteFile(path);
                            return model;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is logged with the full file text and the next name is
                        // tried; the file remains for the next pass.
                        ex.LogExceptionWarn($"{nameof(TryHandleExternalAppSuccess)} {path}, {text}");
                    }
                }
                else
                {
                    // Logged once per name while the end marker is missing, so a partial file
                    // produces several lines per pass.
                    LogHelper.Info($"{nameof(TryHandleExternalAppSuccess)} -> content does not contains {answerEnding}");
                }
            }
            return default(T);
        }

        private static bool HasNoBody(string body)
        {
            // Treats blank text and the literal words "undefined" and "null" as an empty reply
            // body.
            return body.IsNullOrWhiteSpace() || body == "undefined" || body == "null";
        }

        private static bool AnswersWithNoBody(string commandName, string[] bodyLessReplyCommands)
        {
            // A null list means no reply name may be body-less.
            return bodyLessReplyCommands != null && Array.IndexOf(bodyLessReplyCommands, commandName) >= 0;
        }

        public bool LogoutAndClose()
        {
            // The session file is removed right after writing, without waiting for any reply.
            AddinUtils.WriteCommandToCommandsFile("logout", ElectronModel.CreateDefault());
            AddinUtils.DeleteSessionFile();
            return true;
        }

        /// <summary>
        /// Returns null when the wait ended without a result or the reply has ContextId 0, so
        /// cancellation and an empty reply look the same to the caller.
        /// </summary>
        public async Task<WidgetExternalInfo> GetElectronWidgetId(CancellationTokenSource cts, Widgets widgetIds, bool isEdit)
        {
            // A new GUID string is passed to the model for every call, so each request reads its
            // own reply file.
            var widgetInfo = await  GetWidgetExternalInfo(new CreateWidgetModel(Guid.NewGuid().ToString())
            {
                WidgetIds = widgetIds.AllWidgetIds,
                IsEdit = isEdit
            }, cts.Token);
            if (widgetInfo == null || widgetInfo.ContextId == 0)
            {
                DotNetUtils.LogHelper.Info("GetElectronWidgetId -> User hit cancel on external app.");
                return null;
            }
            return widgetInfo;
        }
    }
}

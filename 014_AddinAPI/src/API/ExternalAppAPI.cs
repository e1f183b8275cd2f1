/*
 * Sends requests to an external app by writing a named command to a commands file, then waits for
 * the answer in a per-command reply file under the app storage "replies" folder. Each public
 * method picks three things: a command name, the reply names that count as a result, and the reply
 * names that mean the window was closed. It hands them to one of two GetExternalCommand overloads.
 * Those overloads poll the reply file named after the model's CommandGuid from a background task
 * until a matching reply is parsed or the token is cancelled. On every pass
 * TryHandleExternalAppSuccess is tried before TryHandleExternalAppClosed, and whichever one
 * accepts the reply deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Electron;
using AddinInterfaces.Models.Electron.EmbeddedRange;
using AddinInterfaces.Models.Electron.ForecastModule;
using AddinInterfaces.Models.Filebox;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Refresh;
using AddinInterfaces.Models.Reports;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.Logging;
using FilesUtils = Talvezo.DotNet.Utils.IO.FilesUtils;
using IExternalAppAPI = AddinInterfaces.Interfaces.IExternalAppAPI;

namespace AddinAPI.API
{
    /// <summary>
    /// Awaited methods resolve to null when no reply is accepted before the token is cancelled, so
    /// callers must handle a null result.
    /// </summary>
    public class ExternalAppAPI : IExternalAppAPI
    {
        /// <summary>
        /// Only used to delete this file before each command is written; nothing in this class
        /// reads it.
        /// </summary>
        private string StateChangeFileName
        {
            get
            {
                return Path.Combine(AddinUtils.AppContext.AppStoragePath, "replies", "state_change.txt");
            }
        }

        /// <summary>
        /// The only success reply is "widgetId"; every awaited method here uses "updateState" as
        /// its single close reply name.
        /// </summary>
        public async Task<WidgetExternalInfo> GetWidgetExternalInfo(CreateWidgetModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "createWidget", new string[1]
            {
                "widgetId"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }
        
        /// <summary>
        /// Writes the command and returns at once without watching for a reply.
        /// GetDataExplorerExcelTable sends the same command name and waits for "exportTable".
        /// </summary>
        public void GetDataExplorer(ElectronModel data)
        {
            AddinUtils.WriteCommandToCommandsFile("open_formula_data_explorer", data, false);
        }
        
        /// <summary>
        /// Either name ends the wait; if both are in the reply file, "datePickerResult" is checked
        /// first and wins.
        /// </summary>
        public async Task<WidgetExternalInfo> GetDatePicker(DatePickerModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "open_date_picker", new string[2]
            {
                "datePickerResult",
                "connectRefDate"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> GetFiltersExternalInfo(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "globalFilters", new string[3]
            {
                "addGlobalFilter",
                "deleteGlobalFilter",
                "removeGlobalFilter"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<UnifiedFiltersInfo> GetUnifiedFilters(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<UnifiedFiltersInfo>(data, "open_unified_filters", new string[4]
            {
                "addUnifiedFilter",
                "addUnifiedFilterWithoutText",
                "removeUnifiedFilter",
                "reorderUnifiedFilter",
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<FileboxInfo> CreateNewFilebox(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<FileboxInfo>(data, "get_connect_params", new string[2]
            {
                "connectedFilebox",
                "connectedFileboxParams"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<FileboxInfo> CreateNewSyncFilebox(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<FileboxInfo>(data, "connect", new string[2]
            {
                "connectedFilebox",
                "connectedFileboxParams"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> GetDimensionsExternalInfo(FileInfoModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "fileInfo", new string[1]
            {
                "tagsChanged"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        /// <summary>
        /// Builds the model itself, passing a new GUID string to its constructor on each call; the
        /// reply file is later looked up by the model's CommandGuid.
        /// </summary>
        public async Task<WidgetExternalInfo> GetElectronManageFunctions(List<int> usedIds, int? functionId, CancellationToken ct)
        {
            var model = new ManageFunctionsModel(Guid.NewGuid().ToString())
            {
                UsedFunctions = usedIds,
                FunctionId = functionId
            };
            return await GetExternalCommand(model, "manage_functions", new string[4]
            {
                "selectFunction",
                "unselectFunction",
                "editFunction",
                "deleteFunction"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        /// <summary>
        /// Like GetElectronManageFunctions, creates a fresh model per call from the table id,
        /// template id, column count and suggested name.
        /// </summary>
        public async Task<WidgetExternalInfo> GetElectronManageDynamicRange(int? tableId, int? templateId, int numberOfColumns, string suggestedName, CancellationToken ct)
        {
            var model = new ManageDynamicRange(Guid.NewGuid().ToString())
            {
                TableId = tableId,
                DynamicRangeName = suggestedName,
                TemplateId = templateId,
                ColNumber = numberOfColumns,
            };
            return await GetExternalCommand(model, "dynamic_range_add_edit", new string[1]
            {
                "addEditDynamicRange"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<ReportExternalInfo> GetElectronReportData(ManageReportsModel data, CancellationToken ct)
        {
            return await GetExternalCommand<ReportExternalInfo>(data, "manage_report_builder", new string[2]
            {
                "exportReportBuilder",
                "removeReportBuilder"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<ReportExternalInfo> GetElectronBudgetData(ManageBudgetsModel data, CancellationToken ct)
        {
            return await GetExternalCommand<ReportExternalInfo>(data, "manage_budget_builder", new string[2]
            {
                "exportBudgetBuilder",
                "removeBudgetBuilder"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> CreateUserInvitation(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "invite_user", new string[1]
            {
                "resultInviteUser"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> CreateManageTemplatesLibrary(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "manage_templates_library", new string[1]
            {
                "resultManageTemplatesLibrary"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> GetElectronNewVersion(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "open_new_version", new string[1]
            {
                "downloadNewVersion"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<RefreshExternalInfo> OpenRefreshWindow(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<RefreshExternalInfo>(data, "open_refresh_connect", new string[1]
            {
                "sendRefresh"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        /// <summary>
        /// Four reply names can finish the wait; the returned model's Command field tells the
        /// caller which one arrived, for example "editTable".
        /// </summary>
        public async Task<DataBuilder> GetDataBuilder(BuilderModel data, CancellationToken ct)
        {
            return await GetExternalCommand<DataBuilder>(data, "open_get_data_first_screen", new string[4]
            {
                "sendBuildedFormula",
                "editTable",
                "aiTableToNewTab",
                "exportReportBuilder"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> GetElectronManageTables(ManageTablesModel model, CancellationToken ct)
        {
            return await GetExternalCommand(model, "manage_tables", new string[4]
            {
                "selectTable",
                "unselectTable",
                "editTable",
                "deleteTable",
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> GetDataExplorerExcelTable(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "open_formula_data_explorer", new string[1]
            {
                "exportTable"
            }, new string[1]
            {
                "updateState"
            }, ct);
        }

        /// <summary>
        /// With an empty success list the success check never matches, so the call ends only on an
        /// "updateState" close reply or on cancellation. The same holds for OpenGiftModal and
        /// OpenLookupsConnect.
        /// </summary>
        public async Task<WidgetExternalInfo> OpenSyncConnect(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand(data, "open_sync_connect", Array.Empty<string>(), new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<GiftInfo> OpenGiftModal(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<GiftInfo>(data, "open_gift_modal", Array.Empty<string>(), new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<WidgetExternalInfo> OpenLookupsConnect(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<WidgetExternalInfo>(data, "open_connect_lookups", Array.Empty<string>(), new string[1]
            {
                "updateState"
            }, ct);
        }

        public async Task<CreatePublishItemElectronResultModel> OpenCreatePublishItem(ElectronModel data,
            CancellationToken ct)
        {
            return await GetExternalCommand<CreatePublishItemElectronResultModel>(data, "open_embed_range_in_dashboard", new[] { "embedRangeInDashboard" },
                new[] { "updateState" }, ct);
        }

        public async Task<EmbeddedItemsManagementResultModel> OpenManageEmbeddedRanges(ElectronModel data,
            CancellationToken ct)
        {
            return await GetExternalCommand<EmbeddedItemsManagementResultModel>(data, "open_manage_embedded_ranges",
                new[] { "manageEmbeddedRanges" }, new[] { "updateState" }, ct);
        }

        public async Task<ReminderEmbeddedRangeResultModel> OpenEmbeddedRangesReminder(ElectronModel data,
            CancellationToken ct)
        {
            return await GetExternalCommand<ReminderEmbeddedRangeResultModel>(data, "open_reminder_new_embedded_range",
                new[] { "reminderEmbeddedRange" }, new[] { "updateState" }, ct);
        }

        public async Task<EmbeddedRangeWelcomeScreenResultModel> OpenEmbeddedRangeWelcomeScreen(ElectronModel data,
            CancellationToken ct)
        {
            return await GetExternalCommand<EmbeddedRangeWelcomeScreenResultModel>(data, "open_welcome_new_embedded_range", new[] { "welcomeEmbeddedRange" }, new[] { "updateState" }, ct);
        }

        public async Task<EmbeddedRangeFailureResult> OpenEmbeddedRangeFailureScreen(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<EmbeddedRangeFailureResult>(data, "open_embed_range_failure", new[] { "embedRangeFailure" }, new[] { "updateState" }, ct);
        }
        
        public async Task<PowerPointWidgetInfo> GetPowerPointWidgetInfo(PowerPointWidgetModel data, CancellationToken ct)
        {
            return await GetExternalCommand<PowerPointWidgetInfo>(data, "open_import_widget", new[] { "importWidget" }, new[] { "updateState" }, ct);
        }

        public async Task<WidgetExternalInfo> OpenEmbeddedRangeSuccessScreen(ElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<WidgetExternalInfo>(data, "open_embed_range_success", new[] {"embedRangeSuccess"}, new[] { "updateState" }, ct);
        }

        public async Task<ForecastModuleElectronModelResult> OpenForecastModuleDesign(ForecastModuleElectronModel data, CancellationToken ct)
        {
            return await GetExternalCommand<ForecastModuleElectronModelResult>(data, "open_forecast_module_design", new[] { "forecastModuleDesign" }, new[] { "updateState" }, ct);
        }

        /// <summary>
        /// Overload for WidgetExternalInfo results with a WidgetInfoReadDelegate callback. Calls
        /// that give no type argument bind here, because the generic overload's T appears only in
        /// its optional callback and cannot be inferred. It writes the command, polls inside
        /// Task.Run, and returns whatever result holds when that task ends, which is null after
        /// cancellation.
        /// </summary>
        private async Task<WidgetExternalInfo> GetExternalCommand(ElectronModel data, string writeCommand, string[] readCommands, string[] appCloseCommands,
            CancellationToken ct, WidgetInfoReadDelegate cb = null)
        {
            WidgetExternalInfo result = default;
            // Clears the state-change file before the new command goes out.
            FilesUtils.SafeDeleteFile(StateChangeFileName);

            // The command is written before polling starts; the reply looked for is the one keyed
            // by data.CommandGuid.
            AddinUtils.WriteCommandToCommandsFile(writeCommand, data, false);

            // Set only inside the poll when the token is cancelled; the last delegate given to
            // Retry.DoWithRetry returns its negation.
            var ended = false;
            // Because ct is passed to Task.Run, a token cancelled beforehand stops the delegate
            // from running at all; WhenAny below still completes.
            var taskStopWatching = Task.Run(() =>
            {
                // Retry.DoWithRetry receives the poll delegate, DateUtils.Seconds1, int.MaxValue
                // and a delegate returning !ended. The poll delegate returns true once a reply has
                // been taken and false to keep watching.
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        // Cancellation is checked at the start of each pass, so it takes effect on
                        // the next pass, not in the middle of a read.
                        if (ct.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        // Success names are checked before close names on each pass, so a file
                        // holding a matching success name is taken as a result.
                        result = TryHandleExternalAppSuccess<WidgetExternalInfo>(data.CommandGuid, readCommands);

                        if (result != null)
                        {
                            // With a callback, the success reply is handed to it and the loop does
                            // not stop. Control falls through to the close check. Since the
                            // success parser has already deleted the file, that check finds no
                            // file on this pass, result becomes null and watching continues until
                            // a close reply arrives.
                            if (cb != null)
                            {
                                cb.Invoke(result);
                            }
                            else
                            {
                                return true;
                            }
                        }

                        result = TryHandleExternalAppClosed<WidgetExternalInfo>(data.CommandGuid, appCloseCommands);
                        return result != null;
                    }
                    catch (Exception ex)
                    {
                        // An exception is logged and the pass counts as not done, so polling
                        // simply tries again on the next pass.
                        ex.LogExceptionError("Watching");
                    }

                    return false;
                }, DateUtils.Seconds1, int.MaxValue, _ =>
                {
                    return !ended;
                });
            }, ct);

            // Task.WhenAny completes when the watch task ends and, unlike awaiting that task
            // directly, does not rethrow its fault or cancellation, so this method returns result
            // instead of throwing.
            await Task.WhenAny(taskStopWatching);
            return result;
        }

        /// <summary>
        /// Generic twin of the overload above, for result types derived from WidgetExternalInfo
        /// that have a parameterless constructor. The steps are the same; it takes an
        /// Action&lt;T&gt; callback and passes T on to both reply parsers.
        /// </summary>
        private async Task<T> GetExternalCommand<T>(ElectronModel data, string writeCommand,
            string[] readCommands,
            string[] appCloseCommands, 
            CancellationToken ct,
            Action<T> cb = null) where T : WidgetExternalInfo, new()
        {
            T result = default;
            FilesUtils.SafeDeleteFile(StateChangeFileName);
            
            AddinUtils.WriteCommandToCommandsFile(writeCommand, data, false);

            var ended = false;
            var taskStopWatching = Task.Run(() =>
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
                        // As above, a success name found in the file wins over the close names on
                        // the same pass.
                        result = TryHandleExternalAppSuccess<T>(data.CommandGuid, readCommands);

                        if (result != null)
                        {
                            if (cb != null)
                            {
                                cb.Invoke(result);
                            }
                            else
                            {
                                return true;
                            }
                        }

                        // Also reached after a callback runs; returns non-null only for a reply
                        // that is closed or has a valid context.
                        result = TryHandleExternalAppClosed<T>(data.CommandGuid, appCloseCommands);
                        return result != null;
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("Watching");
                    }

                    return false;
                }, DateUtils.Seconds1, int.MaxValue, _ =>
                {
                    return !ended;
                });
            }, ct);

            // No exception surfaces here; result is null if the token was cancelled before any
            // reply was accepted.
            await Task.WhenAny(taskStopWatching);
            return result;
        }

        /// <summary>
        /// Parses a reply that marks the window as finished. Unlike the success parser, it does not
        /// check that the name is present, does not trim and does not call Init. It accepts the
        /// model only if IsClosed() or DownloadedFileDataHelper.IsValidContext approves it.
        /// Example: "updateState talvezo-delimiter{...}-eol$\n\r" becomes "{...}", and the returned
        /// model has Command "updateState".
        /// </summary>
        private T TryHandleExternalAppClosed<T>(string guid, string[] replyCommandNames) where T : WidgetExternalInfo, new()
        {
            // Same path the success parser uses, so both read and delete a single file per command
            // GUID.
            var filePath = Path.Combine(AddinUtils.AppContext.AppStoragePath, "replies", $"reply_{guid}.txt");
            if (!File.Exists(filePath))
            {
                return default;
            }
            // Read once per pass; every reply name below is tried against this same text.
            var fileText = filePath.GetAllFileText();

            foreach (var item in replyCommandNames)
            {
                // Each reply in the file is written as "<command> talvezo-delimiter" followed by
                // the JSON body. Removing that prefix leaves the JSON to deserialize.
                var replyCommandName = $"{item} talvezo-delimiter";
                // The text counts as complete only when it ends with this marker; a file without
                // it is skipped and tried again on a later pass.
                var finishedReadingFileSignature = "-eol$\n\r";

                if (!fileText.IsNullOrWhiteSpace() && fileText.EndsWith(finishedReadingFileSignature))
                {
                    // Replace removes every occurrence of the prefix and of the marker, not only
                    // the first and last.
                    var fileTextWithoutArrows =
                        fileText.Replace(replyCommandName, "").Replace(finishedReadingFileSignature, "");
                    try
                    {
                        var replyModel = fileTextWithoutArrows.Deserialize<T>();
                        if (replyModel != null)
                        {
                            // A parsed model that is neither closed nor a valid context is
                            // ignored, and the file stays for a later pass.
                            if (replyModel.IsClosed() || DownloadedFileDataHelper.IsValidContext(replyModel))
                            {
                                replyModel.Command = item;
                                // Deleting the file means each reply is consumed only once.
                                FilesUtils.SafeDeleteFile(filePath);
                                return replyModel;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse failure for one name is logged as a warning, and the next name
                        // is tried.
                        ex.LogExceptionWarn($"{nameof(TryHandleExternalAppClosed)} {item}");
                    }
                }
            }

            return default;
        }

        /// <summary>
        /// Parses a result reply. A name counts only if "&lt;name&gt; talvezo-delimiter" appears in
        /// the text; names are tried in array order, and the first that deserializes wins. Example:
        /// with names {"datePickerResult","connectRefDate"} and a complete file holding
        /// "connectRefDate talvezo-delimiter{...}-eol$\n\r", the first name is logged as absent.
        /// The second is stripped to "{...}", deserialized, tagged with Command "connectRefDate"
        /// and initialized, and the file is deleted.
        /// </summary>
        private T TryHandleExternalAppSuccess<T>(string guid, string[] commandNames) where T : WidgetExternalInfo, new()
        {
            var filePath = Path.Combine(AddinUtils.AppContext.AppStoragePath, "replies", $"reply_{guid}.txt");
            if (!File.Exists(filePath))
            {
                return default;
            }

            var fileText = filePath.GetAllFileText();
            // Logs the whole reply text on every pass where the file exists.
            LogHelper.Info($"{nameof(TryHandleExternalAppSuccess)} -> content={fileText}");
            foreach (var item in commandNames)
            {
                var replyCommandName = $"{item} talvezo-delimiter";
                var finishedReadingFileSignature = "-eol$\n\r";

                if (!fileText.IsNullOrWhiteSpace() && fileText.EndsWith(finishedReadingFileSignature))
                {
                    // Keeps a reply for a different name from being parsed as this one.
                    if (fileText.Contains(replyCommandName))
                    {
                        // Trim drops whitespace left around the JSON once the prefix and marker
                        // are removed.
                        var fileTextWithoutArrows =
                            fileText.Replace(replyCommandName, "").Replace(finishedReadingFileSignature, "").Trim();
                            try
                            {
                                var replyModel = fileTextWithoutArrows.Deserialize<T>();
                                if (replyModel != null)
                                {
                                    replyModel.Command = item;
                                    // Only success replies get Init; the closed path returns its
                                    // models without it.
                                    replyModel.Init();

                                    LogHelper.Info($"{nameof(FilesUtils.SafeDeleteFile)} -> {filePath}");
                                    // Deleting before returning stops the close check in this
                                    // pass, or any later pass, from reading the same reply again.
                                    FilesUtils.SafeDeleteFile(filePath);

                                    return replyModel;
                            }
                        }
                            catch (Exception ex)
                            {
                                // On failure the warning logs the path and full text, and the loop
                                // moves on to the next name.
                                ex.LogExceptionWarn($"{nameof(TryHandleExternalAppSuccess)} {filePath}, {fileText}");
                            }
                    }
                    else
                    {
                        LogHelper.Debug($"{nameof(TryHandleExternalAppSuccess)} -> command={item} is not in content");
                    }
                }
                else
                {
                    // Logged once per name, so a pass over an incomplete file writes this line for
                    // every name in the array.
                    LogHelper.Info($"{nameof(TryHandleExternalAppSuccess)} -> content does not contains {finishedReadingFileSignature}");
                }
            }

            return default;
        }

        /// <summary>
        /// Writes "logout" with a default model and a third argument of true, removes the session
        /// file, and always returns true without waiting for a reply.
        /// </summary>
        public bool LogoutAndClose()
        {
            AddinUtils.WriteCommandToCommandsFile("logout", ElectronModel.CreateDefault(), true);
            AddinUtils.DeleteSessionFile();
            return true;
        }

        /// <summary>
        /// Only the token of cts is used; the source itself is not cancelled here.
        /// </summary>
        public async Task<WidgetExternalInfo> GetElectronWidgetId(CancellationTokenSource cts, Widgets widgetIds, bool isEdit)
        {
            var info = await GetWidgetExternalInfo(new CreateWidgetModel(Guid.NewGuid().ToString())
            {
                WidgetIds = widgetIds.AllWidgetIds,
                IsEdit = isEdit
            }, cts.Token);
            
            // A null reply and a reply with ContextId 0 are both treated as the user cancelling,
            // and both become null.
            if (info == null || info.ContextId == 0)
            {
                LogHelper.Info($"{nameof(GetElectronWidgetId)} -> User hit cancel on external app.");
                return null;
            }

            return info;
        }
    }
}

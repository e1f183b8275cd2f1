using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TelteBex.Models;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;
using ExcelExtensions;
using AddinManagers.LLM.Models;
using AddinManagers.LLM.Services;
using AddinManagers.LLM.Providers;

namespace TelteBex.AI
{
    public class AIQueryProcessor : IAIQueryProcessor
    {
        private readonly ControlObjects _controlObjects;

        public AIQueryProcessor(ControlObjects controlObjects)
        {
            // Every method depends on the control objects, so a null value is rejected at
            // construction instead of failing later inside a catch that only logs.
            _controlObjects = controlObjects ?? throw new ArgumentNullException(nameof(controlObjects));
        }

        /// <summary>
        /// Process AI queries asynchronously.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task ProcessAIQueriesAsync(ICallContext context)
        {
            // Errors are logged and not rethrown, so callers awaiting this task never see an
            // exception from it.
            try
            {
                // Get server data
                ManagedFileServerData serverData = _controlObjects.WP.GetOrCreateServerData(context.FilePath);
                // Without server data there is nothing to read or store, so the run ends after a
                // warning.
                if (serverData == null)
                {
                    LogHelper.Warn("Unable to access server data for AI queries processing");
                    return;
                }

                // Find all AI queries with empty answers
                var queriesToProcess = serverData.AIQueries
                    .Where(kvp => kvp.Value is AIQueryData queryData && string.IsNullOrWhiteSpace(queryData.Answer))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value as AIQueryData);

                // With no pending queries the run ends before any language model service is
                // initialised.
                if (!queriesToProcess.Any())
                {
                    LogHelper.Info("No AI queries found that need processing");
                    return;
                }

                LogHelper.Info($"Found {queriesToProcess.Count} AI queries that need processing");

                AIServiceConfiguration providerConfig = new AIServiceConfiguration
                {
                    MaxTokens = 1000,
                    Temperature = 0.7
                };

                // The shared service manager is initialised again on every run with this
                // configuration before the active service is fetched. The forecast path builds its
                // own AIService instead.
                LLMServiceManager.Instance.Initialize(providerConfig, _controlObjects.AppContext);
                var service = LLMServiceManager.Instance.GetActiveService();
                
                // This loop runs over a snapshot made by ToDictionary, so writing answers back
                // into serverData.AIQueries inside the loop does not disturb the enumeration.
                foreach (var queryEntry in queriesToProcess)
                {
                    // A failure on one query is logged and the loop moves on. The other queries
                    // are still sent, and this query's answer stays empty.
                    try
                    {
                        var queryData = queryEntry.Value;
                        LogHelper.Info($"Processing AI query: {queryData.QueryId} - {queryData.Prompt}");

                        // Send prompt to LLM using simplified API
                        var request = new AddinManagers.LLM.Models.LLMRequest(queryData.Prompt)
                        {
                            MaxTokens = 500,
                            Temperature = 0.7
                        };

                        // Build context from dataArray if available
                        var llmContext = new LLMContext();
                        // Blank or whitespace entries are dropped. Each remaining entry is added
                        // in array order as a "data" message sent with the prompt.
                        if (queryData.DataArray != null && queryData.DataArray.Length > 0)
                        {
                            foreach (var data in queryData.DataArray)
                            {
                                if (!string.IsNullOrWhiteSpace(data))
                                {
                                    llmContext.AddMessage("data", data);
                                }
                            }
                        }
                        // Prompts are awaited one at a time, so total time grows with the number
                        // of pending queries.
                        var response = await service.SendPromptWithContextAsync(request, llmContext);

                        // On failure the Answer stays blank, so the same query matches the filter
                        // again on the next run and is retried.
                        if (response.IsSuccess)
                        {
                            LogHelper.Info($"LLM response received for query '{queryData.QueryId}'");
                            LogHelper.Debug($"LLM response for query '{queryData.QueryId}': {response.Content}");
                            
                            // Store the answer in the query data
                            queryData.Answer = response.Content;
                            
                            // Update the server data with the answer
                            serverData.AIQueries[queryData.QueryId] = queryData;

                            LogHelper.Info($"AI response stored for query '{queryData.QueryId}' in server data");
                            
                            // Log the target cell if cellAddress is available
                            if (!string.IsNullOrEmpty(queryData.CellAddress))
                            {
                                LogHelper.Info($"AI response ready for cell {queryData.CellAddress}");
                                LogHelper.Debug($"AI response for cell {queryData.CellAddress}: {response.Content}");
                            }
                        }
                        else
                        {
                            LogHelper.Error($"LLM error for query '{queryData.QueryId}': {response.ErrorMessage}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"Error processing AI query '{queryEntry.Key}': {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error in ProcessAIQueriesAsync", ex);
            }
        }

        /// <summary>
        /// Clears all AI queries from the server data.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        public void ClearAIQueries(ICallContext context)
        {
            try
            {
                // Get server data
                ManagedFileServerData serverData = _controlObjects.WP.GetOrCreateServerData(context.FilePath);
                if (serverData != null)
                {
                    // The count is read before Clear so the log records how many entries were
                    // removed.
                    int queryCount = serverData.AIQueries.Count;
                    serverData.AIQueries.Clear();
                    LogHelper.Info($"Cleared {queryCount} AI queries from server data for file: {context.FilePath}");
                }
                else
                {
                    LogHelper.Warn("Unable to access server data to clear AI queries");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error clearing AI queries", ex);
            }
        }

        /// <summary>
        /// Gets the count of AI queries in the current server data.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        /// <returns>The number of AI queries currently stored in server data.</returns>
        public int GetAIQueryCount(ICallContext context)
        {
            try
            {
                ManagedFileServerData serverData = _controlObjects.WP.GetOrCreateServerData(context.FilePath);
                // A missing server data object or a missing collection both count as 0, and so
                // does any exception below.
                return serverData?.AIQueries?.Count ?? 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error getting AI query count", ex);
                return 0;
            }
        }

        /// <summary>
        /// Gets the count of AI forecast queries in the current server data.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        /// <returns>The number of AI forecast queries currently stored in server data.</returns>
        public int GetAIForecastQueryCount(ICallContext context)
        {
            try
            {
                ManagedFileServerData serverData = _controlObjects.WP.GetOrCreateServerData(context.FilePath);
                // A missing server data object or a missing forecast collection counts as 0, and
                // so does any exception.
                return serverData?.AIForecastQueries?.Count ?? 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error getting AI forecast query count", ex);
                return 0;
            }
        }

        /// <summary>
        /// Forces recalculation of the AI_PROMPT named range by updating it with a timestamp.
        /// This triggers any AI functions that depend on this named range to refresh.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool ForceAIRecalc(ICallContext context)
        {
            try
            {
                LogHelper.Info("ForceAIRecalc: Starting AI named range recalculation");

                var workbook = context.RunningApp.Document.AsWorkbook();
                // The value is Unix time in milliseconds, so each call writes a different string,
                // for example "ai_prompt_" followed by that number. Writing a new value into the
                // named range is what makes formulas that reference it recalculate.
                double timestamp = DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow);

                // Update AI_PROMPT named range
                bool promptUpdateSuccess = true;
                // This inner try separates a failure to set the name, which is logged as a
                // named-range error, from a failure to reach the workbook, which the outer catch
                // handles. Both give false.
                try
                {
                    string newPromptValue = $"ai_prompt_{timestamp}";
                    _controlObjects.NameRangesManager.SetNamedValue(workbook, "AI_PROMPT", newPromptValue);
                    LogHelper.Info($"ForceAIRecalc: Updated AI_PROMPT to {newPromptValue}");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("ForceAIRecalc: Error updating AI_PROMPT named range", ex);
                    promptUpdateSuccess = false;
                }

                if (promptUpdateSuccess)
                {
                    LogHelper.Info($"ForceAIRecalc: Successfully updated AI_PROMPT named range with timestamp {timestamp}");
                }

                // True means only that the named value was written. Any recalculation that follows
                // is not checked here.
                return promptUpdateSuccess;
            }
            catch (Exception ex)
            {
                LogHelper.Error("ForceAIRecalc: Error in ForceAIRecalc", ex);
                return false;
            }
        }

        /// <summary>
        /// Process AI forecast queries asynchronously.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task ProcessForecastQueriesAsync(ICallContext context)
        {
            // Errors are logged and not rethrown, so the returned task always completes without an
            // exception.
            try
            {
                // Get server data
                ManagedFileServerData serverData = _controlObjects.WP.GetOrCreateServerData(context.FilePath);
                if (serverData == null)
                {
                    LogHelper.Warn("Unable to access server data for AI forecast queries processing");
                    return;
                }

                // Find all AI forecast queries with "calculating..." status
                var queriesToProcess = serverData.AIForecastQueries
                    .Where(kvp => kvp.Value is AIForecastData queryData && queryData.Status == "calculating...")
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value as AIForecastData);

                // Returning here avoids creating the forecast service when nothing is pending.
                if (!queriesToProcess.Any())
                {
                    LogHelper.Info("No AI forecast queries found that need processing");
                    return;
                }

                LogHelper.Info($"Found {queriesToProcess.Count} AI forecast queries that need processing");

                // Configure the AI service
                AIServiceConfiguration providerConfig = new AIServiceConfiguration
                {
                    MaxTokens = 1000,
                    Temperature = 0.7
                };

                // A new AIService is built for each processing run, and all pending forecasts
                // share it.
                var aiService = new AIService(providerConfig, _controlObjects.AppContext);
                
                foreach (var queryEntry in queriesToProcess)
                {
                    try
                    {
                        var queryData = queryEntry.Value;
                        // Substring(0, 8) throws when QueryId is shorter than 8 characters. The
                        // catch below then marks that query as "error".
                        LogHelper.Info($"Processing AI forecast query: {queryData.QueryId.Substring(0, 8)}...");

                        // Extract numerical data from input array
                        var inputArray = queryData.InputArray;
                        // A missing input array cannot be forecast, so the query is marked "error"
                        // with no result. This keeps it out of the "calculating..." set on later
                        // runs.
                        if (inputArray == null)
                        {
                            LogHelper.Warn($"Input array is null for query {queryData.QueryId.Substring(0, 8)}...");
                            queryData.ResultArray = null; // No result available
                            queryData.Status = "error";
                            serverData.AIForecastQueries[queryData.QueryId] = queryData;
                            continue;
                        }

                        var numericalData = ExtractNumericalData(inputArray);
                        
                        // If no cell parsed as a number, the forecast call is skipped and the
                        // query is marked "error", as for a null input.
                        if (numericalData.Count == 0)
                        {
                            LogHelper.Warn($"No numerical data found in input array for query {queryData.QueryId.Substring(0, 8)}...");
                            queryData.ResultArray = null; // No result available
                            queryData.Status = "error";
                            serverData.AIForecastQueries[queryData.QueryId] = queryData;
                            continue;
                        }
                        
                        // Build forecast request
                        var forecastRequest = new ForecastRequest
                        {
                            HistoricalData = numericalData,
                            ForecastPoints = queryData.PredictionCount,
                            Method = queryData.Method ?? "linear_regression",
                            DrContext = new ForecastContext
                            {
                                Company = "Talvezo",
                                Department = "Finance",
                                Metric = "Forecast Data"
                            }
                        };

                        LogHelper.Info($"Calling forecast API with {numericalData.Count} historical data points");

                        // Call the forecast API
                        var response = await aiService.RunForecastModelAsync(forecastRequest);

                        // On success the result array and the "completed" status are written
                        // together, and the entry is stored back under its QueryId.
                        if (response.IsSuccess)
                        {
                            LogHelper.Info($"Forecast API returned successfully with {response.ForecastData?.Count ?? 0} forecasted values");
                            
                            // Build result array
                            object[,] resultArray = BuildForecastResultArray(response.ForecastData, queryData.IsHorizontal);
                            
                            queryData.ResultArray = resultArray;
                            queryData.Status = "completed";
                            
                            serverData.AIForecastQueries[queryData.QueryId] = queryData;
                            LogHelper.Info($"AI forecast result stored for query '{queryData.QueryId.Substring(0, 8)}...' in server data");
                        }
                        else
                        {
                            LogHelper.Error($"Forecast API returned error: {response.ErrorMessage}");
                            queryData.ResultArray = null; // Error case
                            queryData.Status = "error";
                            serverData.AIForecastQueries[queryData.QueryId] = queryData;
                        }
                    }
                    catch (Exception ex)
                    {
                        // ResultArray is left as it was here; only the status changes to "error".
                        // The write-back uses the snapshot key, which is the same key the entry
                        // was read from.
                        LogHelper.Error($"Error processing AI forecast query '{queryEntry.Key}': {ex.Message}", ex);
                        // Mark the query as failed
                        var queryData = queryEntry.Value;
                        queryData.Status = "error";
                        serverData.AIForecastQueries[queryEntry.Key] = queryData;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error in ProcessForecastQueriesAsync", ex);
            }
        }

        /// <summary>
        /// Clears all AI forecast queries from the server data.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        public void ClearAIForecastQueries(ICallContext context)
        {
            try
            {
                // Get server data
                ManagedFileServerData serverData = _controlObjects.WP.GetOrCreateServerData(context.FilePath);
                if (serverData != null)
                {
                    // The count is taken before Clear so the log shows how many forecast entries
                    // were removed.
                    int queryCount = serverData.AIForecastQueries.Count;
                    serverData.AIForecastQueries.Clear();
                    LogHelper.Info($"Cleared {queryCount} AI forecast queries from server data for file: {context.FilePath}");
                }
                else
                {
                    LogHelper.Warn("Unable to access server data to clear AI forecast queries");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error clearing AI forecast queries", ex);
            }
        }

        /// <summary>
        /// Forces recalculation of the AI_FORECAST named range by updating it with a timestamp.
        /// This triggers any AI_FORECAST functions that depend on this named range to refresh.
        /// </summary>
        /// <param name="context">The call context containing workbook and worksheet information.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool ForceAIForecastRecalc(ICallContext context)
        {
            try
            {
                LogHelper.Info("ForceAIForecastRecalc: Starting AI_FORECAST named range recalculation");

                var workbook = context.RunningApp.Document.AsWorkbook();
                // The millisecond timestamp makes each stamp unique, so the AI_FORECAST value
                // always changes and dependent formulas recalculate.
                double timestamp = DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow);

                // Update AI_FORECAST named range
                bool forecastUpdateSuccess = true;
                try
                {
                    string newForecastValue = $"ai_forecast_{timestamp}";
                    _controlObjects.NameRangesManager.SetNamedValue(workbook, "AI_FORECAST", newForecastValue);
                    LogHelper.Info($"ForceAIForecastRecalc: Updated AI_FORECAST to {newForecastValue}");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("ForceAIForecastRecalc: Error updating AI_FORECAST named range", ex);
                    forecastUpdateSuccess = false;
                }

                if (forecastUpdateSuccess)
                {
                    LogHelper.Info($"ForceAIForecastRecalc: Successfully updated AI_FORECAST named range with timestamp {timestamp}");
                }

                return forecastUpdateSuccess;
            }
            catch (Exception ex)
            {
                LogHelper.Error("ForceAIForecastRecalc: Error in ForceAIForecastRecalc", ex);
                return false;
            }
        }

        /// <summary>
        /// Extracts numerical data from the input array for forecasting.
        /// </summary>
        /// <param name="inputArray">The input array to extract data from.</param>
        /// <returns>List of numerical values extracted from the array.</returns>
        private List<double> ExtractNumericalData(object[,] inputArray)
        {
            List<double> numericalData = new List<double>();
            
            // Cells are read row by row, left to right. For example, {{1, 2}, {3, 4}} gives 1, 2,
            // 3, 4, so a multi-row block is flattened into one history series in that order.
            int rows = inputArray.GetLength(0);
            int cols = inputArray.GetLength(1);
            
            // Extract data from both row and column arrays
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    var cellValue = inputArray[row, col];
                    // Each value goes through ToString and TryParse with the current culture.
                    // Empty cells, text and anything not parsable as a number are skipped without
                    // a placeholder, so gaps shrink the series rather than holding a position.
                    if (cellValue != null && double.TryParse(cellValue.ToString(), out double numValue))
                    {
                        numericalData.Add(numValue);
                    }
                }
            }
            
            return numericalData;
        }

        /// <summary>
        /// Builds the result array from forecast data based on the original query dimensions.
        /// </summary>
        /// <param name="forecastedValues">List of forecasted values from the API.</param>
        /// <param name="isHorizontal">Whether the output should be horizontal (row) or vertical (column).</param>
        /// <returns>2D array containing the forecasted results.</returns>
        private object[,] BuildForecastResultArray(List<double> forecastedValues, bool isHorizontal)
        {
            // When no forecast values come back, the result is a 1 x 1 array holding 0 rather than
            // null, so the status can still be "completed".
            if (forecastedValues == null || forecastedValues.Count == 0)
            {
                // Return a single zero when there is no forecast data
                return new object[,] { { 0 } };
            }

            int count = forecastedValues.Count;
            object[,] resultArray;

            // Orientation follows the query's IsHorizontal flag. Three values give a 1 x 3 array
            // when it is true and a 3 x 1 array when it is false.
            if (isHorizontal)
            {
                // Create a 1 x count array (single row with multiple columns)
                resultArray = new object[1, count];
                for (int i = 0; i < count; i++)
                {
                    resultArray[0, i] = forecastedValues[i];
                }
            }
            else
            {
                // Create a count x 1 array (multiple rows with single column)
                resultArray = new object[count, 1];
                for (int i = 0; i < count; i++)
                {
                    resultArray[i, 0] = forecastedValues[i];
                }
            }

            return resultArray;
        }
    }
}

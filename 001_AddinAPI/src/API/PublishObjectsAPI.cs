/*
 * Fetches published dashboard widgets from the server (their data, rendered images, image-and-text
 * results and the logo) and asks the server to prepare widget images or values. The widget, logo
 * and prepare calls share one pattern. Each attempt checks the call context for cancellation,
 * clones the shared request settings, builds a REST request and records its trace id for the next
 * attempt. Outcomes are written into a captured result tuple by the success and failure callbacks
 * of AfterResponse, so the returned tuple holds whatever the last attempt wrote. Dashboard
 * listing, creation, widget update, link lookup and deletion instead delegate to generic
 * base-class helpers and decode the returned model when one is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinAPI.Urls;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.WinUtils;
using Newtonsoft.Json;
using RestSharp;
using SyncInterfaces.Interfaces;

namespace AddinAPI.API
{
    /// <summary>
    /// Combines the base class's generic REST helpers with hand-built retry loops for endpoints
    /// whose responses are file contents, base64 images or combined image-and-text payloads rather
    /// than plain models.
    /// </summary>
    public class PublishObjectsAPI : APIBase, IPublishObjectsAPI
    {
        /// <summary>
        /// Route builder for dashboard and published-item endpoints; the widget, logo and prepare
        /// calls take their URLs from AppContext.Urls instead.
        /// </summary>
        private readonly PublishUrls _urls;

        public PublishObjectsAPI(IAppContext appContext, ControlObjects controlObjects, PublishUrls urls) : base(appContext, controlObjects)
        {
            _urls = urls;
        }

         /// <summary>
         /// Posts the global filters, tag date and date picker to the widget data endpoint and
         /// writes the response body as text to targetFile. On success the result holds the file
         /// path; on a save failure the path stays unset and the HTTP part is marked failed. The
         /// retry loop runs synchronously inside Task.Run, so the blocking RestClient.Execute does
         /// not occupy the caller's thread.
         /// </summary>
         public async Task<(DownloadedFileData fileData, MultiParamResultHttp result)> GetWidgetValue(ICallContext context, int id, string targetFile, FilterValuesList globalFilters, long? tagDateValue, DatePicker datePicker)
         {
             // Starts as a success so the caller gets a valid tuple even if no attempt overwrites
             // it, for example when cancellation is seen before the first request.
             var result = MultiParamResultExtensions.SuccessResult<DownloadedFileData>();

             // Set only when cancellation is observed; the last argument passed to DoWithRetry
             // returns false once it is set, which is how the loop learns to stop.
             bool ended = false;
             // Kept outside the attempt lambda so it survives between attempts: each attempt
             // stores its request's trace id here, and the next attempt formats its trace from
             // that value.
             var traceIdHolder = new TraceIdHolder();
             await Task.Run(() =>
             {
                 Retry.DoWithRetry(() =>
                 {
                     try
                     {
                         // Checked at the start of each attempt, so a cancel that arrives during a
                         // blocking request only takes effect on the next attempt.
                         if (context.Cts.IsCancellationRequested)
                         {
                             ended = true;
                             return false;
                         }

                         // Cloned so that setting the trace format for this call does not change
                         // the shared settings used by other requests.
                         var requestSettings = AppContext.RequestSettings.Clone();

                         if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                         {
                             requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                         }

                         RestRequestEx request = new RestRequestEx(AppContext.Urls.GetWidgetData(id), Method.POST, requestSettings);
                         // The body is serialized with JavaScriptSerializer from an anonymous
                         // object; the ?. operators make a null datePicker send null for both date
                         // picker fields.
                         request.AddParameter(Utils.APPLICATION_JSON,
                             new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new
                             {
                                 GlobalFilter = globalFilters.ToServerGlobalFilterObject(),
                                 TagDateValue = tagDateValue.ToLongOrZero(),
                                 DatePickerValue = datePicker?.Value.ToLongOrZero(),
                                 DatePickerFormat = datePicker?.Format
                             }), ParameterType.RequestBody);
                         traceIdHolder.TraceId = request.TraceId;
                         // The first callback receives the response body and the second a
                         // MultiParamResultHttp for a failed response; the value AfterResponse
                         // returns is handed back to DoWithRetry as this attempt's outcome.
                         return AppContext.RestClient.Execute(request).AfterResponse(content =>
                         {
                             try
                             {
                                 // The HTTP part is set to success before the file write, so a
                                 // failing write below has an object to mark as failed.
                                 result.Item2 = MultiParamResultHttp.CreateSuccess();
                                 LogHelper.Info($"GetWidgetImage -> saving to {targetFile}");
                                 // Written as text, unlike the image calls, which decode base64
                                 // into bytes; an existing file at targetFile is overwritten.
                                 File.WriteAllText(targetFile, content);
                                 result.Item1 = new DownloadedFileData
                                 {
                                     Path = targetFile
                                 };
                             }
                             catch (Exception ex)
                             {
                                 result.Item2.ErrorMsgHttp = ex.LogExceptionError("Error saving image", message: true);
                                 result.Item2.Success = false;
                             }
                         }, (r) =>
                         {
                             result.Item2 = r;
                         });
                     }
                     catch (Exception ex)
                     {
                         // An exception while building or sending the request is converted into
                         // the result, and the attempt then returns false like the cancelled path.
                         result.Item2 = ex.ToMultiParamResultHttp();
                         ex.LogExceptionError("GetWidgetValue", message: true);
                     }

                     // Reached only after the catch above; the normal path returns from
                     // AfterResponse.
                     return false;
                 }, DateUtils.Seconds5, _widgetLongTimeRetries, _ => !ended);
             });

             return result;
         }

        /// <summary>
        /// Same flow as GetWidgetValue, but the URL carries dpi and the compression flag, and the
        /// response is decoded from base64 and written to targetFile as bytes.
        /// </summary>
        public async Task<(DownloadedFileData fileData, MultiParamResultHttp result)> GetWidgetImage(ICallContext context, int id, string targetFile, int width, int dpi, FilterValuesList globalFilters, long? tagDateValue, DatePicker datePicker, bool compressImage)
        {
            var result = MultiParamResultExtensions.SuccessResult<DownloadedFileData>();

            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var requestSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        RestRequestEx request = new RestRequestEx(AppContext.Urls.GetWidgetImage(id, dpi, compressImage), Method.POST, requestSettings);
                        request.AddParameter(Utils.APPLICATION_JSON,
                            new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new
                            {
                                GlobalFilter = globalFilters.ToServerGlobalFilterObject(),
                                TagDateValue = tagDateValue.ToLongOrZero(),
                                DatePickerValue = datePicker?.Value.ToLongOrZero(),
                                DatePickerFormat = datePicker?.Format
                            }), ParameterType.RequestBody);
                        traceIdHolder.TraceId = request.TraceId;
                        return AppContext.RestClient.Execute(request).AfterResponse(content =>
                        {
                            try
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                LogHelper.Info($"GetWidgetImage -> saving to {targetFile}");
                                // Convert.FromBase64String throws FormatException on a body that
                                // is not valid base64, so WriteAllBytes never runs; the catch
                                // marks the result failed and no path is returned.
                                File.WriteAllBytes(targetFile, Convert.FromBase64String(content));
                                result.Item1 = new DownloadedFileData
                                {
                                    Path = targetFile
                                };
                            }
                            catch (Exception ex)
                            {
                                result.Item2.ErrorMsgHttp = ex.LogExceptionError("Error saving image", message: true);
                                result.Item2.Success = false;
                            }
                        }, (r) =>
                        {
                            result.Item2 = r;
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ex.LogExceptionError("GetWidgetImage", message: true);
                    }

                    return false;
                }, DateUtils.Seconds5, _widgetLongTimeRetries, _ => !ended);
            });

            return result;
        }

        /// <summary>
        /// Unlike the file-saving calls, this one runs the retry loop asynchronously, awaits
        /// Rest.ExecuteTaskAsyncEx with the cancellation token, and returns the image bytes and
        /// text in memory instead of writing a file.
        /// </summary>
        public async Task<(ImageAndInsightTextModel result, MultiParamResultHttp error)> GetWidgetImageAndInsightText(ICallContext context,
            int id,
            FilterValuesList globalFilters,
            DatePicker datePicker,
            bool generateImage,
            bool generateText)
        {
            var result = MultiParamResultExtensions.SuccessResult<ImageAndInsightTextModel>();

            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            // DoWithRetryAsync also receives the cancellation token, alongside DateUtils.Seconds5,
            // the widget retry count and the ended predicate.
            await Retry.DoWithRetryAsync(async () =>
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        ended = true;
                        return false;
                    }
                    var requestSettings = AppContext.RequestSettings.Clone();

                    if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                    {
                        requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                    }

                    RestRequestEx request = new RestRequestEx(AppContext.Urls.GetWidgetImageAndAiText(id), Method.POST, requestSettings);
                    request.AddParameter(Utils.APPLICATION_JSON,
                        new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new
                        {
                            GenerateImage = generateImage,
                            GenerateText = generateText,
                            GlobalFilter = globalFilters.ToServerGlobalFilterObject(),
                            DatePickerValue = datePicker?.Value.ToLongOrZero()
                        }), ParameterType.RequestBody);
                    traceIdHolder.TraceId = request.TraceId;
                    // Passing the token lets cancellation reach the request itself rather than
                    // only the next attempt; if the awaited call throws, the catch below turns the
                    // exception into the result.
                    var response = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token);
                    return response.AfterResponse(content =>
                    {
                        try
                        {
                            result.Item2 = MultiParamResultHttp.CreateSuccess();
                            // If deserialization or the base64 decode throws, Item1 keeps its
                            // initial value and the HTTP part is marked failed.
                            ImageAndInsightTextResponse responseDeserialized = content.Deserialize<ImageAndInsightTextResponse>();
                            result.Item1 = new ImageAndInsightTextModel
                            {
                                Image = generateImage ? Convert.FromBase64String(responseDeserialized.Base64Image) : Array.Empty<byte>(),
                                Text = responseDeserialized.Text
                            };
                        }
                        catch (Exception ex)
                        {
                            result.Item2.ErrorMsgHttp = ex.LogExceptionError("Error downloading image", message: true);
                            result.Item2.Success = false;
                        }
                    }, (r) =>
                    {
                        result.Item2 = r;
                    });
                }
                catch (Exception ex)
                {
                    result.Item2 = ex.ToMultiParamResultHttp();
                    ex.LogExceptionError("GetWidgetImageAndInsightText", message: true);
                }

                return false;
            }, DateUtils.Seconds5, context.Cts.Token, _widgetLongTimeRetries, _ => !ended);

            return result;
        }

        /// <summary>
        /// Downloads the logo with a GET and no body, decodes the base64 response and writes the
        /// bytes to targetFile, with the same retry, trace id and cancellation handling as the
        /// widget image call.
        /// </summary>
        public async Task<(DownloadedFileData fileData, MultiParamResultHttp result)> GetLogo(ICallContext context, string targetFile)
        {
            var result = MultiParamResultExtensions.SuccessResult<DownloadedFileData>();

            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var requestSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        RestRequestEx request = new RestRequestEx(AppContext.Urls.GetLogo(), Method.GET, requestSettings);
                        traceIdHolder.TraceId = request.TraceId;
                        return AppContext.RestClient.Execute(request).AfterResponse(content =>
                        {
                            try
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                LogHelper.Info($"GetLogo -> saving to {targetFile}");
                                File.WriteAllBytes(targetFile, Convert.FromBase64String(content));
                                result.Item1 = new DownloadedFileData
                                {
                                    Path = targetFile
                                };
                            }
                            catch (Exception ex)
                            {
                                result.Item2.ErrorMsgHttp = ex.LogExceptionError("Error saving image", message: true);
                                result.Item2.Success = false;
                            }
                        }, (r) =>
                        {
                            result.Item2 = r;
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ex.LogExceptionError(nameof(GetLogo), message: true);
                    }

                    return false;
                }, DateUtils.Seconds5, _widgetLongTimeRetries, _ => !ended);
            });

            return result;
        }

        /// <summary>
        /// Builds the link URL from the object name and document id and asks the base helper for a
        /// PublishItemLink; this is the only lookup in the class that passes a context info, here
        /// with RetryOn404 and OverrideLogCalls set.
        /// </summary>
        public Task<(PublishItemLink, MultiParamResultHttp)> GetPublishedItemLink(ICallContext context, string objectName, int documentId, AnalyticsData analytics)
        {
            string url = _urls.PublishedItemLink(objectName, documentId);
            IRestClientContextInfo contextInfo = new RestClientContextInfo { RetryOn404 = true, OverrideLogCalls = true };
            return GetByParam1<PublishItemLink>(url, analytics, context, null, null, DataErrorType.GenericAPIError, "GenericAPIError", contextInfo, false, true);
        }

        /// <summary>
        /// The dashboards model is decoded in place after download; DoDecode is skipped when the
        /// helper returned no model, and the error part is passed back untouched.
        /// </summary>
        public async Task<(Dashboards?, MultiParamResultHttp)> GetDashboards(ICallContext context, AnalyticsData analytics)
        {
            var result = await GetByParam1<Dashboards>(_urls.AllDashboards, analytics, context, null, null,
                DataErrorType.GenericAPIError, "GenericAPIError", null, false, true);
            result.Item1?.DoDecode();
            return result;
        }

        /// <summary>
        /// Same as GetDashboards but for widget schemas from the WidgetsSchema route.
        /// </summary>
        public async Task<(WidgetSchemas?, MultiParamResultHttp)> GetDashBoardsWidgets(ICallContext context, AnalyticsData analytics)
        {
            var result = await GetByParam1<WidgetSchemas>(_urls.WidgetsSchema, analytics, context, null, null,
                DataErrorType.GenericAPIError, "GenericAPIError", null, false, true);
            result.Item1?.DoDecode();
            return result;
        }
        
        /// <summary>
        /// Posts the input model and decodes the created dashboard the server returns, if any.
        /// </summary>
        public async Task<(Dashboard, MultiParamResultHttp)> CreateDashboard(ICallContext context, DashboardInput dashboard, AnalyticsData analytics)
        {
            var result = await PostPutGenericWithResult<Dashboard, DashboardInput>(context, dashboard, _urls.CreateDashboard, analytics, Method.POST);
            result.Item1?.DoDecode();
            return result;
        }

        /// <summary>
        /// Uses PUT on the widget's update route with the schema as both body and result type, then
        /// decodes the returned schema.
        /// </summary>
        public async Task<(WidgetSchema, MultiParamResultHttp)> UpdatePublishedWidget(ICallContext context, int widgetId, WidgetSchema widgetSchema, AnalyticsData analytics)
        {
            var result = await PostPutGenericWithResult<WidgetSchema, WidgetSchema>(context, widgetSchema, _urls.UpdatePublishedWidget(widgetId), analytics, Method.PUT);
            result.Item1?.DoDecode();
            return result;
        }

        /// <summary>
        /// Posts the widget under the given document id; the returned model is passed back without
        /// DoDecode, unlike the dashboard and schema calls.
        /// </summary>
        public Task<(PublishItemWidget, MultiParamResultHttp)> CreatePublishedItemWidget(ICallContext context, int docId, PublishItemWidget input, AnalyticsData analytics)
        {
            string url = _urls.CreatePublishedItemWidget(docId);
            return PostPutGenericWithResult<PublishItemWidget, PublishItemWidget>(context, input, url, analytics, Method.POST);
        }

        /// <summary>
        /// Sets ImageOnly on the caller's model before delegating, so the model passed in is
        /// changed and keeps the flag after the call.
        /// </summary>
        public Task<(bool success, MultiParamResultHttp error)> PrepareImages(ICallContext context, PrepareModel prepareModel)
        {
            prepareModel.ImageOnly = true;
            return PrepareData(context, prepareModel);
        }

        /// <summary>
        /// Clears ImageOnly on the caller's model; otherwise identical to PrepareImages.
        /// </summary>
        public Task<(bool success, MultiParamResultHttp error)> PrepareValues(ICallContext context, PrepareModel prepareModel)
        {
            prepareModel.ImageOnly = false;
            return PrepareData(context, prepareModel);
        }

        /// <summary>
        /// Removes the widget from the dashboard through the base delete helper, with both ids
        /// placed in the URL.
        /// </summary>
        public Task<(bool success, MultiParamResultHttp error)> DeleteWidgetFromDashboard(ICallContext context, int widgetId, int dashboardId, AnalyticsData analytics)
        {
            return DeleteById(_urls.GetDeleteWidgetFromDashboard(widgetId, dashboardId), analytics, context, null, DataErrorType.GenericAPIError, "GenericAPIError");
        }

        /// <summary>
        /// Shared by PrepareImages and PrepareValues. It posts the widget ids and filters so the
        /// server prepares their output, and only records whether the request succeeded. It uses
        /// the base class's _defaultRetries rather than the widget retry count.
        /// </summary>
        private async Task<(bool success, MultiParamResultHttp error)> PrepareData(ICallContext context, PrepareModel prepareModel)
        {
            var result = MultiParamResultExtensions.SuccessResult<bool>();

            // An empty id list returns success at once without contacting the server.
            if (prepareModel.WidgetIds.Count <= 0)
            {
                return result;
            }

            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var requestSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        RestRequestEx request = new RestRequestEx(AppContext.Urls.PrepareImages, Method.POST, requestSettings);
                        // ImageWidth is fixed at 300. DatePicker is dereferenced without a null
                        // check, so the model must carry one; otherwise the exception is caught
                        // below and becomes the error result.
                        request.AddParameter(Utils.APPLICATION_JSON,
                            new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new
                            {
                                WidgetIds = prepareModel.WidgetIds,
                                ImagesOnly = prepareModel.ImageOnly,
                                ImageWidth = 300,
                                GlobalFilter = prepareModel.GlobalFilters.ToServerGlobalFilterObject(),
                                TagDatePickerValue = prepareModel.TagDateValue.ToLongOrZero(),
                                DatePickerValue = prepareModel.DatePicker.Value.ToLongOrZero(),
                                DatePickerFormat = prepareModel.DatePicker.Format,
                                CompressImages = prepareModel.CompressImages
                            }), ParameterType.RequestBody);
                        traceIdHolder.TraceId = request.TraceId;
                        var response = AppContext.RestClient.Execute(request);
                        // The response body is ignored; a successful response only replaces the
                        // HTTP part with a success result.
                        return response.AfterResponse((content) => { result.Item2 = MultiParamResultHttp.CreateSuccess(); }, (r) =>
                        {
                            result.Item2 = r;
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Item2 = ex.ToMultiParamResultHttp();
                        ex.LogExceptionError("PrepareImages", message: true);
                    }

                    return false;
                }, DateUtils.Seconds5, _defaultRetries, _ => !ended);
            });

            return result;
        }

        /// <summary>
        /// Async counterpart of PrepareData for the image-and-text endpoint: it sends per-widget
        /// models instead of bare ids and awaits the request with the cancellation token.
        /// </summary>
        public async Task<(bool success, MultiParamResultHttp error)> PrepareImagesAndInsightText(ICallContext context,
                List<PrepareWidgetModel> widgets,
                FilterValuesList globalFilters,
                DatePicker datePicker)
        {
            var result = MultiParamResultExtensions.SuccessResult<bool>();

            // No widgets means nothing to prepare, so success is returned without a request.
            if (!widgets.Any())
            {
                return result;
            }

            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Retry.DoWithRetryAsync(async () =>
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        ended = true;
                        return false;
                    }

                    var requestSettings = AppContext.RequestSettings.Clone();

                    if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                    {
                        requestSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                    }

                    RestRequestEx request = new RestRequestEx(AppContext.Urls.PrepareImagesAndAiText, Method.POST, requestSettings);
                    // The body comes from the typed PrepareWidgetRequest and its Serialize
                    // extension rather than JavaScriptSerializer; datePicker is dereferenced
                    // directly, so a null one throws here and ends up in the error result.
                    request.AddParameter(Utils.APPLICATION_JSON,
                        new PrepareWidgetRequest
                        {
                            DatePicker = datePicker.Value.ToLongOrZero(), 
                            Widgets = widgets,
                            GlobalFilters = globalFilters.ToServerGlobalFilterObject()
                        }.Serialize(), ParameterType.RequestBody);
                    traceIdHolder.TraceId = request.TraceId;
                    var response = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token);
                    return response.AfterResponse((content) => { result.Item2 = MultiParamResultHttp.CreateSuccess(); }, (r) =>
                    {
                        result.Item2 = r;
                    });
                }
                catch (Exception ex)
                {
                    result.Item2 = ex.ToMultiParamResultHttp();
                    ex.LogExceptionError("PrepareImagesAndInsightText", message: true);
                }

                return false;
            }, DateUtils.Seconds5, context.Cts.Token, _defaultRetries, _ => !ended);

            return result;
        }
    }


}

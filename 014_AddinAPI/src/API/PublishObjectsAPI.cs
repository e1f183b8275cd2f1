/*
 * Wraps the server's publishing endpoints behind IPublishObjectsAPI: widget values, widget images,
 * combined image and AI text, the logo, published-item links, dashboards and widget schemas, and
 * batch preparation of widgets. Simple reads, writes and deletes go through the inherited helpers
 * GetByParam1, PostPutGenericWithResult and DeleteById, with routes from the injected PublishUrls.
 * The other calls build a POST or GET against AppContext.Urls by hand and run it inside a retry
 * helper. Each of these keeps a result tuple that starts as success, reuses one trace id across
 * its attempts, checks cancellation at the start of each attempt, and lets callbacks overwrite the
 * tuple's status from the latest response or exception. Downloaded files are written to the path
 * the caller supplies and reported back as DownloadedFileData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AddinAPI.Urls;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using Talvezo.DotNet.Models.Attributes;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.CustomResultTypes;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.Export;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.Logging;
using Talvezo.DotNet.Utils.RestSharp;
using Talvezo.DotNet.WinUtils;
using RestSharp;
using SyncInterfaces.Interfaces;

namespace AddinAPI.API
{
    /// <summary>
    /// Api calls for handling the publishing
    /// </summary>
    public class PublishObjectsAPI : APIBase, IPublishObjectsAPI
    {
        /// <summary>
        /// Route builder for the dashboard, widget-schema, published-item and delete routes; the
        /// widget value, image, logo and prepare routes come from AppContext.Urls instead.
        /// </summary>
        private readonly PublishUrls _urls;

        /// <summary>
        /// Passes appContext and controlObjects to the APIBase constructor and keeps urls for the
        /// publishing routes.
        /// </summary>
        public PublishObjectsAPI(IAppContext appContext, ControlObjects controlObjects, PublishUrls urls) : base(
            appContext, controlObjects)
        {
            _urls = urls;
        }

        /// <summary>
        /// Fetches a widget's data with a POST to AppContext.Urls.GetWidgetData(id) and writes the
        /// response body as text to targetFile, returning that path in Item1 on success. The
        /// synchronous retry helper runs inside Task.Run so the awaiting caller is not blocked.
        /// Execute is not given the token, so cancellation is only seen at the start of each
        /// attempt.
        /// </summary>
        public async Task<(DownloadedFileData, MultiParamResultHttp)> GetWidgetValue(ICallContext context,
            int id, string targetFile,
            FilterValuesList globalFilters, long? tagDateValue, DatePicker datePicker)
        {
            // result is a local value tuple captured by every closure below. The lambdas assign to
            // that captured variable, so the tuple returned at the end holds whatever the last
            // attempt wrote.
            var result = Talvezo.DotNet.Utils.MultiParamResultExtensions.SuccessResult<DownloadedFileData>();
            // Set only when cancellation is seen at the start of an attempt; the predicate idx =>
            // !ended passed to the retry helper then returns false.
            bool ended = false;
            // Carries the first request's trace id into later attempts, so every retry of this one
            // call is sent under the same id.
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                Talvezo.DotNet.Utils.Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        // Cloned so that setting the trace format for this call leaves the shared
                        // AppContext.RequestSettings unchanged for other requests.
                        var restSettings = AppContext.RequestSettings.Clone();

                        // On the first attempt the holder is still empty, so the clone keeps its
                        // default trace format. From the second attempt on, the id stored below is
                        // reused.
                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request = new RestRequestEx(AppContext.Urls.GetWidgetData(id), Method.POST,
                            restSettings);
                        // If datePicker is null, both DatePicker and Format become null in the
                        // JSON body instead of throwing.
                        request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                            new
                            {
                                GlobalFilters = globalFilters.ToServerGlobalFilterObject(),
                                TagDateValue = tagDateValue.ToLongOrZero(),
                                DatePicker = datePicker?.Value.ToLongOrZero(),
                                datePicker?.Format,
                            }), ParameterType.RequestBody);

                        // Stored after the request is built so the next attempt can put the same
                        // id into its settings.
                        traceIdHolder.TraceId = request.TraceId;

                        var response = AppContext.RestClient.Execute(request);

                        // Marks the status as successful, then saves the content as text, not
                        // decoded from base64 as in GetWidgetImage, and records the path in Item1.
                        Extensions.OnHttpSuccess onSuccess = (content) =>
                        {
                            result.Item2 = MultiParamResultHttp.CreateSuccess();
                            LogHelper.Info($"GetWidgetImage -> saving to {targetFile}");
                            File.WriteAllText(targetFile, content);
                            result.Item1 = new DownloadedFileData { Path = targetFile };
                        };

                        // A forbidden or timeout response replaces Item2 with the status object
                        // the extension supplies, so the caller sees that status instead of the
                        // initial success.
                        Extensions.OnHttpForbiddenOrTimeout onCustomHttpError = (res) => { result.Item2 = res; };

                        // The bool from AfterResponse becomes this attempt's outcome in
                        // DoWithRetry.
                        return response.AfterResponse(onSuccess, onCustomHttpError);
                    }
                    catch (Exception e)
                    {
                        // Any exception from building, sending or handling the request becomes the
                        // call's status. A later attempt that gets a response overwrites it again.
                        result.Item2 = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, "GetWidgetImage");
                    }

                    // Reached only after an exception; returning false reports the attempt as
                    // failed, and the helper may try again while ended is false.
                    return false;
                }, Talvezo.DotNet.Utils.Date.DateUtils.Seconds5, _widgetLongTimeRetries, idx => !ended);
            });
            return result;
        }

        /// <summary>
        /// Follows the same flow as GetWidgetValue, except that the URL carries dpi and
        /// compressImage and the response body is base64-decoded into bytes before it is saved.
        /// </summary>
        public async Task<(DownloadedFileData, MultiParamResultHttp)> GetWidgetImage(ICallContext context,
            int id, string targetFile, int width, int dpi, FilterValuesList globalFilters, long? tagDateValue,
            DatePicker datePicker, bool compressImage)
        {
            var result = Talvezo.DotNet.Utils.MultiParamResultExtensions.SuccessResult<DownloadedFileData>();
            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                Talvezo.DotNet.Utils.Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var restSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        // dpi and compressImage go in the URL; filters and dates go in the JSON
                        // body, built the same way as in GetWidgetValue.
                        var request = new RestRequestEx(AppContext.Urls.GetWidgetImage(id, dpi, compressImage), Method.POST,
                            restSettings);
                        request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                            new
                            {
                                GlobalFilters = globalFilters.ToServerGlobalFilterObject(),
                                TagDateValue = tagDateValue.ToLongOrZero(),
                                DatePicker = datePicker?.Value.ToLongOrZero(),
                                datePicker?.Format,
                            }), ParameterType.RequestBody);

                        traceIdHolder.TraceId = request.TraceId;

                        var response = AppContext.RestClient.Execute(request);

                        Extensions.OnHttpSuccess onSuccess = (content) =>
                        {
                            try
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                LogHelper.Info($"GetWidgetImage -> saving to {targetFile}");
                                // Convert.FromBase64String throws FormatException on content that
                                // is not valid base64. The catch below turns that, or a file write
                                // error, into a failed status with Item1 left unset.
                                File.WriteAllBytes(targetFile, Convert.FromBase64String(content));
                                result.Item1 = new DownloadedFileData { Path = targetFile };
                            }
                            catch (Exception e)
                            {
                                // Item2 is changed in place rather than replaced, so it still
                                // refers to the success object set at the start of the callback.
                                result.Item2.ErrorMsgHttp = ExceptionUtils.LogExceptionError(e, $"Error saving image");
                                result.Item2.Success = false;
                            }
                        };

                        Extensions.OnHttpForbiddenOrTimeout onCustomHttpError = (res) => { result.Item2 = res; };

                        return response.AfterResponse(onSuccess, onCustomHttpError);
                    }
                    catch (Exception e)
                    {
                        result.Item2 = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, "GetWidgetImage");
                    }

                    return false;
                }, DateUtils.Seconds5, _widgetLongTimeRetries, idx => !ended);
            });
            return result;
        }

        /// <summary>
        /// Requests a widget's image and AI text in one POST and returns them in memory instead of
        /// writing a file. This call uses the async retry helper and passes context.Cts.Token both
        /// to the helper and to Rest.ExecuteTaskAsyncEx, so the token reaches the request itself as
        /// well as the check at the start of each attempt.
        /// </summary>
        public async Task<(ImageAndInsightTextModel, MultiParamResultHttp)> GetWidgetImageAndInsightText(
            ICallContext context, int id, FilterValuesList globalFilters, DatePicker datePicker,
            bool generateImage, bool generateText)
        {
            var result = Talvezo.DotNet.Utils.MultiParamResultExtensions.SuccessResult<ImageAndInsightTextModel>();
            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Talvezo.DotNet.Utils.Retry.DoWithRetryAsync(async () =>
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        ended = true;
                        return false;
                    }

                    var restSettings = AppContext.RequestSettings.Clone();

                    if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                    {
                        restSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                    }

                    var request = new RestRequestEx(AppContext.Urls.GetWidgetImageAndAiText(id), Method.POST,
                        restSettings);

                    // generateImage and generateText are sent as flags in the body. Unlike the
                    // file-based calls, no TagDateValue or date format is sent here.
                    request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                        new
                        {
                            generateImage,
                            generateText,
                            GlobalFilters = globalFilters.ToServerGlobalFilterObject(),
                            DatePicker = datePicker?.Value.ToLongOrZero()
                        }), ParameterType.RequestBody);

                    traceIdHolder.TraceId = request.TraceId;

                    // Awaited with the call's token, unlike the blocking Execute used by the
                    // Task.Run variants.
                    var response =
                        await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token);

                    Extensions.OnHttpSuccess onSuccess = (content) =>
                    {
                        result.Item2 = MultiParamResultHttp.CreateSuccess();
                        // Parses the body into ImageAndInsightTextResponse; a malformed body
                        // throws from inside this callback.
                        var model = content.Deserialize<ImageAndInsightTextResponse>();
                        // When generateImage is false the image is an empty array and Base64Image
                        // is never decoded. Text is copied as received in either case.
                        result.Item1 = new ImageAndInsightTextModel
                        {
                            Image = generateImage ? Convert.FromBase64String(model.Base64Image) : [],
                            Text = model.Text
                        };
                    };

                    Extensions.OnHttpForbiddenOrTimeout onCustomHttpError = (res) => { result.Item2 = res; };

                    return response.AfterResponse(onSuccess, onCustomHttpError);
                }
                catch (Exception e)
                {
                    result.Item2 = e.ToMultiParamResultHttp();
                    ExceptionUtils.LogExceptionError(e, "GetWidgetImageAndInsightText");
                }

                return false;
            }, DateUtils.Seconds5, context.Cts.Token, _widgetLongTimeRetries, idx => !ended);
            return result;
        }

        /// <summary>
        /// Downloads the logo with a GET that has no body, base64-decodes the content and writes it
        /// to targetFile. Retries, trace id, cancellation and error handling follow the same steps
        /// as GetWidgetImage, with the same widget retry count.
        /// </summary>
        public async Task<(DownloadedFileData, MultiParamResultHttp)> GetLogo(ICallContext context,
            string targetFile)
        {
            var result = Talvezo.DotNet.Utils.MultiParamResultExtensions.SuccessResult<DownloadedFileData>();
            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                Talvezo.DotNet.Utils.Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var restSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        var request = new RestRequestEx(AppContext.Urls.GetLogo(), Method.GET,
                            restSettings);

                        traceIdHolder.TraceId = request.TraceId;

                        var response = AppContext.RestClient.Execute(request);

                        Extensions.OnHttpSuccess onSuccess = (content) =>
                        {
                            try
                            {
                                result.Item2 = MultiParamResultHttp.CreateSuccess();
                                LogHelper.Info($"GetLogo -> saving to {targetFile}");
                                File.WriteAllBytes(targetFile, Convert.FromBase64String(content));
                                result.Item1 = new DownloadedFileData { Path = targetFile };
                            }
                            catch (Exception e)
                            {
                                // As in GetWidgetImage, a save failure turns the success status
                                // into a failure and leaves Item1 unset.
                                result.Item2.ErrorMsgHttp = ExceptionUtils.LogExceptionError(e, $"Error saving image");
                                result.Item2.Success = false;
                            }
                        };

                        Extensions.OnHttpForbiddenOrTimeout onCustomHttpError = (res) => { result.Item2 = res; };

                        return response.AfterResponse(onSuccess, onCustomHttpError);
                    }
                    catch (Exception e)
                    {
                        result.Item2 = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, "GetLogo");
                    }

                    return false;
                }, DateUtils.Seconds5, _widgetLongTimeRetries, idx => !ended);
            });
            return result;
        }

        /// <summary>
        /// Reads the link for a published object by name and document id. RetryOn404 and
        /// OverrideLogCalls reach the base helper through RestClientContextInfo, and that helper
        /// decides how to apply them.
        /// </summary>
        public async Task<(PublishItemLink, MultiParamResultHttp)> GetPublishedItemLink(ICallContext context,
            string objectName, int documentId, AnalyticsData analytics)
        {
            var result = await GetByParam1<PublishItemLink>(_urls.PublishedItemLink(objectName, documentId),
                analytics, context,
                restClientContextInfo: new RestClientContextInfo
                {
                    RetryOn404 = true,
                    OverrideLogCalls = true
                });
            return result;
        }

        public async Task<(Dashboards, MultiParamResultHttp)> GetDashboards(ICallContext context,
            AnalyticsData analytics)
        {
            var result = await GetByParam1<Dashboards>(_urls.AllDashboards, analytics, context);
            // DoDecode runs only when a payload came back. On failure Item1 may be null and is
            // returned without decoding.
            result.Item1?.DoDecode();
            return result;
        }

        public async Task<(WidgetSchemas, MultiParamResultHttp)> GetDashBoardsWidgets(
            ICallContext context, AnalyticsData analytics)
        {
            var result = await GetByParam1<WidgetSchemas>(_urls.WidgetsSchema, analytics, context);
            // Decoded only when the schemas were returned, in the same way as GetDashboards.
            result.Item1?.DoDecode();
            return result;
        }

        public async Task<(Dashboard, MultiParamResultHttp)> CreateDashboard(ICallContext context,
            DashboardInput dashboard, AnalyticsData analytics)
        {
            // POSTs the DashboardInput to the create route and expects the created Dashboard in
            // the response, which is then decoded if present.
            var result =
                await PostPutGenericWithResult<Dashboard, DashboardInput>(context, dashboard,
                    _urls.CreateDashboard, analytics, Method.POST);
            result.Item1?.DoDecode();
            return result;
        }

        public async Task<(WidgetSchema, MultiParamResultHttp)> UpdatePublishedWidget(ICallContext context,
            int widgetId, WidgetSchema widgetSchema, AnalyticsData analytics)
        {
            // Sent as a PUT to the widget's own route; the same WidgetSchema type serves as both
            // the body and the response.
            var result = await PostPutGenericWithResult<WidgetSchema, WidgetSchema>(context, widgetSchema,
                _urls.UpdatePublishedWidget(widgetId), analytics, Method.PUT);
            result.Item1?.DoDecode();
            return result;
        }

        public async Task<(PublishItemWidget, MultiParamResultHttp)> CreatePublishedItemWidget(
            ICallContext context,
            int docId, PublishItemWidget input, AnalyticsData analytics)
        {
            // Returned without a DoDecode step, unlike the dashboard and widget-schema calls
            // above.
            return await PostPutGenericWithResult<PublishItemWidget, PublishItemWidget>(context, input,
                _urls.CreatePublishedItemWidget(docId), analytics, Method.POST);
        }

        public async Task<(bool, MultiParamResultHttp)> PrepareImages(ICallContext context,
            PrepareModel prepareModel)
        {
            // Sets ImageOnly on the caller's own PrepareModel instance, so the flag stays changed
            // after the call returns.
            prepareModel.ImageOnly = true;
            return await PrepareData(context, prepareModel);
        }

        public async Task<(bool, MultiParamResultHttp)> PrepareValues(ICallContext context,
            PrepareModel prepareModel)
        {
            // Takes the same shared path as PrepareImages, with ImageOnly set to false in the
            // body.
            prepareModel.ImageOnly = false;
            return await PrepareData(context, prepareModel);
        }

        public async Task<(bool, MultiParamResultHttp)> DeleteWidgetFromDashboard(ICallContext context,
            int widgetId,
            int dashboardId, AnalyticsData analytics)
        {
            // The delete route is built from both ids; DeleteById supplies the bool and the
            // status.
            return await DeleteById(_urls.GetDeleteWidgetFromDashboard(widgetId, dashboardId), analytics, context);
        }

        /// <summary>
        /// Asks the server to prepare the listed widgets in one POST. Only the status is returned:
        /// the bool stays as SuccessResult set it, and the success callback ignores the response
        /// body. It uses _defaultRetries rather than the widget retry count.
        /// </summary>
        private async Task<(bool, MultiParamResultHttp)> PrepareData(ICallContext context, PrepareModel prepareModel)
        {
            var result = Talvezo.DotNet.Utils.MultiParamResultExtensions.SuccessResult<bool>();
            // A List's Count is never negative, so this is an emptiness check: no ids means the
            // initial success is returned without contacting the server.
            if (prepareModel.WidgetIds.Count <= 0)
            {
                return (result);
            }

            bool ended = false;
            var traceIdHolder = new TraceIdHolder();
            await Task.Run(() =>
            {
                Talvezo.DotNet.Utils.Retry.DoWithRetry(() =>
                {
                    try
                    {
                        if (context.Cts.IsCancellationRequested)
                        {
                            ended = true;
                            return false;
                        }

                        var restSettings = AppContext.RequestSettings.Clone();

                        if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                        {
                            restSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                        }

                        // PrepareImages and PrepareValues both use this one endpoint; ImageOnly in
                        // the body selects which is meant.
                        var request = new RestRequestEx(AppContext.Urls.PrepareImages, Method.POST, restSettings);
                        // Height is fixed at 300 in every prepare request. prepareModel.DatePicker
                        // is read without a null check, so a null picker throws here and the catch
                        // below records it as a failed attempt.
                        request.AddParameter(GeneralUtils.APPLICATION_JSON, new JavaScriptSerializer().Serialize(
                            new
                            {
                                WidgetIds = prepareModel.WidgetIds,
                                prepareModel.ImageOnly,
                                Height = 300,
                                GlobalFilters = prepareModel.GlobalFilters.ToServerGlobalFilterObject(),
                                TagDateValue = prepareModel.TagDateValue.ToLongOrZero(),
                                DatePicker = prepareModel.DatePicker.Value.ToLongOrZero(),
                                prepareModel.DatePicker.Format,
                                prepareModel.CompressImages
                            }), ParameterType.RequestBody);

                        traceIdHolder.TraceId = request.TraceId;

                        var response = AppContext.RestClient.Execute(request);

                        Extensions.OnHttpSuccess onSuccess = (content) =>
                        {
                            // Only a success status is recorded; nothing from the content is kept.
                            result.Item2 = MultiParamResultHttp.CreateSuccess();
                        };
                        Extensions.OnHttpForbiddenOrTimeout onCustomHttpError = (res) => { result.Item2 = res; };
                        return response.AfterResponse(onSuccess, onCustomHttpError);
                    }
                    catch (Exception e)
                    {
                        // The message names PrepareImages even when PrepareValues started the
                        // call, because both share this method.
                        result.Item2 = e.ToMultiParamResultHttp();
                        ExceptionUtils.LogExceptionError(e, "PrepareImages");
                    }

                    return false;
                }, Talvezo.DotNet.Utils.Date.DateUtils.Seconds5, _defaultRetries, idx => !ended);
            });
            return (result);
        }

        /// <summary>
        /// Batch counterpart of GetWidgetImageAndInsightText: it sends per-widget settings in a
        /// PrepareWidgetRequest and reports only whether the server accepted them. It uses the
        /// async retry helper with the call's token and the default retry count.
        /// </summary>
        public async Task<(bool, MultiParamResultHttp)> PrepareImagesAndInsightText(ICallContext context,
            List<PrepareWidgetModel> widgets, FilterValuesList globalFilters, DatePicker datePicker)
        {
            var result = Talvezo.DotNet.Utils.MultiParamResultExtensions.SuccessResult<bool>();
            // An empty widget list returns success without sending a request.
            if (!widgets.Any())
            {
                return (result);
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

                    var restSettings = AppContext.RequestSettings.Clone();

                    if (!traceIdHolder.TraceId.IsNullOrWhiteSpace())
                    {
                        restSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
                    }

                    var request = new RestRequestEx(AppContext.Urls.PrepareImagesAndAiText, Method.POST,
                        restSettings);
                    // Serialized with the Serialize extension instead of JavaScriptSerializer.
                    // datePicker is read without a null check, so a null picker throws inside the
                    // try and becomes a failed attempt.
                    request.AddParameter(GeneralUtils.APPLICATION_JSON,
                        new PrepareWidgetRequest
                        {
                            DatePicker = datePicker.Value.ToLongOrZero(),
                            Widgets = widgets,
                            GlobalFilters = globalFilters.ToServerGlobalFilterObject()
                        }.Serialize(), ParameterType.RequestBody);

                    traceIdHolder.TraceId = request.TraceId;

                    // Passing the call's token lets cancellation reach the request as well as the
                    // check at the start of the attempt.
                    var response =
                        await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token);

                    Extensions.OnHttpSuccess onSuccess = (content) =>
                    {
                        result.Item2 = MultiParamResultHttp.CreateSuccess();
                    };
                    Extensions.OnHttpForbiddenOrTimeout onCustomHttpError = (res) => { result.Item2 = res; };
                    return response.AfterResponse(onSuccess, onCustomHttpError);
                }
                catch (Exception e)
                {
                    result.Item2 = e.ToMultiParamResultHttp();
                    ExceptionUtils.LogExceptionError(e, "PrepareImagesAndInsightText");
                }

                // Reached only after an exception; the attempt counts as failed, and the helper
                // may retry until its count runs out or cancellation sets ended.
                return false;
            }, DateUtils.Seconds5, context.Cts.Token, _defaultRetries, idx => !ended);
            return (result);
        }
    }
}

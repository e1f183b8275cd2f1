/*
 * Base for API classes that send REST calls through the context's RestClientEx, retry each call
 * and report the outcome as a tuple with a MultiParamResultHttp. DeleteById and GetByParam1 build
 * a fresh request on every attempt from a clone of the shared request settings, feed the previous
 * attempt's trace id into it, and add a DataError to DataErrorsAPI when the last outcome failed.
 * PostPutGenericWithResult sends an input object as a JSON body and only returns its outcome.
 * LogPayload writes request or response data to the payload directory when the call asks for it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Talvezo.DotNet.Utils.Date;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using Talvezo.DotNet.Utils.RestSharp;
using Talvezo.DotNet.WinUtils;
using RestSharp;
using SyncInterfaces.Interfaces;

namespace AddinAPI.API
{
    public abstract class APIBase
    {        
        /// <summary>
        /// 256 * 1024 = 262,144 characters per write when LogPayload hands JSON to
        /// WriteStringToFileInChunks.
        /// </summary>
        private const int LogPayloadChunkSize = 256 * 1024;
        /// <summary>
        /// Retry count used by DeleteById and GetByParam1 when the caller passes null retries, and
        /// always by PostPutGenericWithResult.
        /// </summary>
        protected readonly int _defaultRetries = 5;
        protected readonly int _widgetLongTimeRetries = 20;
        protected readonly int _maxRetriesForSecond = 250;
        protected ControlObjects _controlObjects;

        public IAppContext AppContext { get; set; }

        protected APIBase(IAppContext appContext, ControlObjects controlObjects)
        {
            AppContext = appContext;
            _controlObjects = controlObjects;
        }

        /// <summary>
        /// The as cast yields null, not an exception, when the context's client is some other
        /// IRestClient type.
        /// </summary>
        protected RestClientEx Rest => AppContext.RestClient as RestClientEx;

        /// <summary>
        /// Virtual so derived classes can replace HTML decoding; only PostPutGenericWithResult
        /// calls it, and only when doDecode is true.
        /// </summary>
        protected virtual string DoDecode(string input)
        {
            return input.HtmlDecode();
        }

        /// <summary>
        /// The tuple starts unsuccessful, and the response callbacks overwrite it, so after the
        /// retries it holds the last attempt's outcome.
        /// </summary>
        protected async Task<(bool success, MultiParamResultHttp res)> DeleteById(string url, AnalyticsData analytics,
            ICallContext context, int? retries = null, DataErrorType errorType = DataErrorType.HttpError, string errorResolverName = "GenericAPIError")
        {
            (bool success, MultiParamResultHttp res) result = (MultiParamResultExtensions.SuccessResult(false));
            var traceIdHolder = new TraceIdHolder();

            await Retry.DoWithRetryAsync(async () =>
            {
                var success = false;

                // Cloning keeps the trace format change below out of AppContext.RequestSettings,
                // which other calls share.
                var settings = AppContext.RequestSettings.Clone();
                if(!string.IsNullOrWhiteSpace(traceIdHolder.TraceId))
                    settings.RestRequestTraceFormat = traceIdHolder.TraceId;

                var req = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), Method.DELETE, settings);
                // Here the trace id is stored before the request runs; GetByParam1 stores it
                // after.
                traceIdHolder.TraceId = req.TraceId;
                var res = await Rest.ExecuteTaskAsyncEx(req, context.Cts.Token);

                // The success callback sets success itself, and AfterResponse's return value also
                // sets it, so the lambda reports this attempt's result either way.
                success = res.AfterResponse(content => //On Success
                    {
                        result.success = true;
                        result.res = MultiParamResultHttp.CreateSuccess();
                        success = true;
                    },
                    res => result.res = res); //on 403 or 408


                // This flag tells Retry.DoWithRetryAsync whether the attempt succeeded. It gets
                // the caller's retries value, or 5 when that is null.
                return success;
            }, DateUtils.Seconds5, context.Cts.Token, retries != null ? retries.Value : _defaultRetries);

            // With errorResolverName left at its default of "GenericAPIError", the resolver is
            // looked up by that name; a blank name gives a DataError without a resolver.
            if (!result.res.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(errorType, context.FilePath, "", result.res)
                {
                    Resolver = !errorResolverName.IsNullOrWhiteSpace()
                        ? _controlObjects.DataErrorsTester.GetByName(errorResolverName)
                        : null
                });
            }

            return result;
        }

        /// <summary>
        /// With no customResponseDeserializer the body goes through the default JSON Deserialize;
        /// otherwise the delegate's object is cast to TReturn. clientContextInfo reaches both the
        /// execute call and AfterResponse.
        /// </summary>
        protected async Task<(TReturn res, MultiParamResultHttp res2)> GetByParam1<TReturn>(string url,
            AnalyticsData analytics, ICallContext context, int? retries = null,
            CustomResponseDeserializer customResponseDeserializer = null,
            DataErrorType errorType = DataErrorType.HttpError, string errorResolverName = "GenericAPIError", IRestClientContextInfo? clientContextInfo = null)
            where TReturn : class?, new()
        {
            (TReturn res, MultiParamResultHttp res2) result = (MultiParamResultExtensions.SuccessResult(new TReturn()));
            var traceIdHolder = new TraceIdHolder();

            // The last argument to the retry call writes the attempt count into
            // result.res2.NumOfTries, on whichever result object the latest attempt left there.
            await Retry.DoWithRetryAsync(async () =>                
            {
                var success = false;
                var settings = AppContext.RequestSettings.Clone();
                if(!string.IsNullOrWhiteSpace(traceIdHolder.TraceId))
                    settings.RestRequestTraceFormat = traceIdHolder.TraceId;

                var req = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), Method.GET, settings);
                var res = await Rest.ExecuteTaskAsyncEx(req, context.Cts.Token, clientContextInfo);
                traceIdHolder.TraceId = req.TraceId;

                success = res.AfterResponse(content => //Success
                {
                    if (customResponseDeserializer == null)
                        result.res = content.Deserialize<TReturn>(); //use default deserializer
                    else
                        result.res = (TReturn)customResponseDeserializer(content);
                        
                    result.res2 = MultiParamResultHttp.CreateSuccess();
                    success = true;
                }, res => result.res2 = res, null, clientContextInfo);  //403 or 408
                
                
                return success;
            }, DateUtils.Seconds5, context.Cts.Token, retries != null ? retries.Value : _defaultRetries,
                null, null, tries => result.res2.NumOfTries = tries);

            if (!result.res2.Success)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(errorType, context.FilePath, "", result.res2)
                {
                    Resolver = !errorResolverName.IsNullOrWhiteSpace()
                        ? _controlObjects.DataErrorsTester.GetByName(errorResolverName)
                        : null
                });
            }

            return result;
        }

        /// <summary>
        /// Unlike the other helpers, this one uses AppContext.RequestSettings without cloning it,
        /// always retries _defaultRetries times and adds no DataError on failure. Callers must
        /// check res2 themselves.
        /// </summary>
        protected async Task<(TReturn res, MultiParamResultHttp res2)> PostPutGenericWithResult<TReturn, TInput>(
            ICallContext context,
            TInput input,
            string url, AnalyticsData analytics,
            Method method = Method.POST, bool ignoreNullValuesInJsonObj = true, bool doDecode = false)
            where TReturn : class?, new() where TInput : class?, new()
        {
            (TReturn res, MultiParamResultHttp res2) result = (MultiParamResultExtensions.SuccessResult(new TReturn()));
            var traceIdHolder = new TraceIdHolder();

            await Retry.DoWithRetryAsync(async () =>
            {
                var success = false;
                var req = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), method, AppContext.RequestSettings);
                // With ignoreNullValuesInJsonObj true, which is the default, null properties are
                // left out of the body.
                req.AddParameter(GeneralUtils.APPLICATION_JSON,
                    input.Serialize(ignoreNullValuesInJsonObj), ParameterType.RequestBody);
                var res = await Rest.ExecuteTaskAsyncEx(req, context.Cts.Token);
                traceIdHolder.TraceId = req.TraceId;
                success = res.AfterResponse(content => //Success
                    {
                        // Decoding runs before deserializing, so HTML-encoded characters in the
                        // response are restored in the JSON text first.
                        var str = doDecode ? DoDecode(content) : content;                        
                        result.res = str.Deserialize<TReturn>();                            
                        result.res2 = MultiParamResultHttp.CreateSuccess();
                        success = true;
                    },
                    res => result.res2 = res); //403 or 408

                
                return success;
            }, DateUtils.Seconds5, context.Cts.Token, _defaultRetries,
                null, null, tries => result.res2.NumOfTries = tries);

            return result;
        }

        protected void LogPayload(ICallContext context, object o, string fileName)
        {
            // Nothing is written unless the call's parameters set SaveDataPayload.
            if (!context.CallParams.SaveDataPayload)
            {
                return;
            }

            try
            {
                // Strings are written as they are, so already-serialized JSON is not encoded a
                // second time; other objects are serialized with nulls left out and enums
                // included.
                string json = o is string
                    ? o.ToString()
                    : JsonUtils.Serialize(o, ignoreNullValues: true, includeEnums: true, raw: false);
                FilesUtils.WriteStringToFileInChunks(Path.Combine(_controlObjects.AppContext.PayloadDir, fileName), json, LogPayloadChunkSize);
            }
            catch (Exception e)
            {
                // Any write or serialize failure is only logged as a warning, so payload logging
                // never breaks the API call that uses it.
                e.LogExceptionWarn("SaveDataPayload->" + fileName);
            }
        }
    }
}

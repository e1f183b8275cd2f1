/*
 * Base class for REST API wrappers that runs DELETE, GET and POST/PUT calls inside a retry loop
 * and returns each result as a tuple of data plus a MultiParamResultHttp. Each call records the
 * session id before sending, so later auth reports refer to the session the request actually used.
 * Once the retries end, a call that got at least one successful attempt reports success or failure
 * for that session. DeleteById and GetByParam1 also record failures as data errors. LogPayload can
 * optionally write request or response payloads to disk.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.Utils.Json;
using RestSharp;
using SyncInterfaces.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using Talvezo.DotNet.WinUtils;

namespace AddinAPI.API
{
    public abstract class APIBase
    {
        /// <summary>
        /// Supplies the REST client, the request settings and the session id that every call reads.
        /// </summary>
        public IAppContext AppContext { get; set; }

        /// <summary>
        /// Used as the retry count whenever a caller passes a null retries value.
        /// </summary>
        protected readonly int _defaultRetries = 5;
        protected readonly int _widgetLongTimeRetries = 20;
        protected readonly int _maxRetriesForSecond = 250; 

        /// <summary>
        /// Chunk size passed to the file writer for payload logs: 262,144 characters is 256 × 1024.
        /// </summary>
        private const int LogPayloadChunkSize = 262_144;
        protected ControlObjects _controlObjects;

        protected APIBase(IAppContext appContext, ControlObjects controlObjects)
        {
            this.AppContext = appContext;
            _controlObjects = controlObjects;
        }

        protected RestClientEx Rest => AppContext.RestClient as RestClientEx;

        /// <summary>
        /// Reports a success only when the caller marks the outcome as definitive and the HTTP call
        /// succeeded. It reports a failure only when the call failed and was not authenticated. Any
        /// other case reports nothing: for example, a successful call with definitiveSuccess false,
        /// or a failed call that was still authenticated.
        /// </summary>
        protected void ReportAuthOutcome(bool definitiveSuccess, MultiParamResultHttp httpResult, string sessionIdAtSend)
        {
            if (httpResult == null)
                return;
            if (definitiveSuccess && httpResult.Success)
            {
                _controlObjects?.ReportAuthSuccess(sessionIdAtSend);
            }
            else if (!httpResult.Success && !httpResult.IsAuthenticated())
            {
                _controlObjects?.ReportAuthFailure(sessionIdAtSend);
            }
        }

        /// <summary>
        /// Same rule as ReportAuthOutcome, except that any HTTP success counts as an auth success.
        /// </summary>
        protected void CheckSessionExpired(MultiParamResultHttp httpResult, string sessionIdAtSend)
        {
            if (httpResult == null)
                return;
            if (httpResult.Success)
            {
                _controlObjects?.ReportAuthSuccess(sessionIdAtSend);
            }
            else if (!httpResult.IsAuthenticated())
            {
                _controlObjects?.ReportAuthFailure(sessionIdAtSend);
            }
        }

        /// <summary>
        /// Virtual so a subclass can replace the HTML decoding that PostPutGenericWithResult
        /// applies when doDecode is set.
        /// </summary>
        protected virtual string DoDecode(string input)
        {
            return input.HtmlDecode();
        }

        /// <summary>
        /// Item1 becomes true only after an attempt succeeds. Item2 holds either a fresh success
        /// result or the last failed response that was passed to onForbiddenOrTimeout.
        /// </summary>
        protected async Task<(bool success, MultiParamResultHttp response)> DeleteById(string url, AnalyticsData analytics, ICallContext context, int? retries = null, DataErrorType errorType = DataErrorType.Generic, string errorResolverName = "GenericAPIError")
        {
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var result = MultiParamResultExtensions.SuccessResult(false);
            bool gotResponse = false;
	        // Shared across attempts so that a retry can reuse the trace id of the previous
	        // attempt.
	        var traceIdHolder = new TraceIdHolder();
            await Retry.DoWithRetryAsync(async () => {
                    RestRequestSettings clonedSettings;
                    // Each attempt works on its own copy of the settings, so setting the trace
                    // format does not change the shared AppContext settings. When no settings
                    // exist, defaults are used.
                    var requestSettings = AppContext.RequestSettings;
                    if(requestSettings == null)
                    {
                        clonedSettings = new RestRequestSettings();
                    }   
                    else
                    {
                        clonedSettings = requestSettings.Clone();
                    }
                   
                    // The first attempt has no trace id yet. Later attempts pass the previous one
                    // on.
                    if(!String.IsNullOrWhiteSpace(traceIdHolder.TraceId))
                        clonedSettings.RestRequestTraceFormat = traceIdHolder.TraceId;
 
                    RestRequestEx request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), Method.DELETE, clonedSettings);
                    traceIdHolder.TraceId = request.TraceId;
                    var success = false;
                    var httpRes = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token).ConfigureAwait(false);

			        Action<string> onSucccess = content =>
			        {
				        result.Item1 = true;
				        result.Item2 = MultiParamResultHttp.CreateSuccess();
				        success = true;
			        };
			
			        Action<MultiParamResultHttp> onForbiddenOrTimeout = res => result.Item2 = res;
			
                    // The value returned from this lambda tells the retry loop whether the attempt
                    // succeeded.
                    success = httpRes.AfterResponse(onSucccess, onForbiddenOrTimeout);
		            // Stays true once any attempt has succeeded. Auth is only reported in that
		            // case, so runs that never succeed leave the session status unchanged.
		            gotResponse |= success;
                    return success;
            }, DateUtils.Seconds5, context. Cts.Token, retries ?? _defaultRetries);
            
            if (gotResponse)
            {
                CheckSessionExpired(result.Item2, sessionIdAtSend);
            }
            if (!result.Item2.Success)
            {
                // The resolver is looked up by name unless the name is blank, in which case the
                // error has no resolver.
                _controlObjects.DataErrorsAPI.Add(new DataError(errorType, context.FilePath, "", result.Item2) { Resolver = !errorResolverName.IsNullOrWhiteSpace() ? _controlObjects.DataErrorsTester.GetByName(errorResolverName) : null });
            }

            return result;
        }

        /// <summary>
        /// The data starts as a new TReturn, so a failed call gives an empty object rather than
        /// null. reportErrors set to false skips the data-error entry.
        /// </summary>
        protected async Task<(TReturn Data, MultiParamResultHttp Result)> GetByParam1<TReturn>(string url, AnalyticsData analytics, ICallContext context, int? retries = null,
                        CustomResponseDeserializer customResponseDeserializer = null,
                        DataErrorType errorType = DataErrorType.Generic, string errorResolverName = "GenericAPIError", IRestClientContextInfo clientContextInfo = null, bool failOnNoResponse = false, bool reportErrors = true) where TReturn : class, new()
        {
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var result = MultiParamResultExtensions.SuccessResult(new TReturn());
            bool gotResponse = false;
	        var traceIdHolder = new TraceIdHolder();
		
            await Retry.DoWithRetryAsync(async () => {
                       
                    RestRequestSettings clonedSettings;
                    var requestSettings = AppContext.RequestSettings;
                    if(requestSettings == null)
                    {
                        clonedSettings = new RestRequestSettings();
                    }   
                    else
                    {
                        clonedSettings = requestSettings.Clone();
                    }
                   
                    if(!String.IsNullOrWhiteSpace(traceIdHolder.TraceId))
                        clonedSettings.RestRequestTraceFormat = traceIdHolder.TraceId;

                    RestRequestEx request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), Method.GET, clonedSettings);
            		
                    traceIdHolder.TraceId = request.TraceId;
                    var success = false;
                    var httpRes = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token, clientContextInfo).ConfigureAwait(false);

                    Action<string> onSucccess = content =>
                    {
                        if (customResponseDeserializer == null)
                        {
                            // Default JSON deserialization is used unless the caller supplies a
                            // deserializer. A custom deserializer's result is cast to TReturn.
                            result.Item1 = content.Deserialize<TReturn>();
                        }
                        else
                        {
                            result.Item1 = (TReturn)customResponseDeserializer(content);
                        }
                        result.Item2 = MultiParamResultHttp.CreateSuccess();
                        success = true;
                    };

                    Action<MultiParamResultHttp> onForbiddenOrTimeout = res => result.Item2 = res;

                    success = httpRes.AfterResponse(onSucccess, onForbiddenOrTimeout, clientContextInfo: clientContextInfo);
                    gotResponse |= success;
                    return success;
                }, DateUtils.Seconds5, context.Cts.Token, retries ?? _defaultRetries, onFinished: tries => result.Item2.NumOfTries = tries);
            // If no attempt succeeded and Item2 still says success, for example because it was
            // never replaced, the result is forced to failure when failOnNoResponse is set.
            if (failOnNoResponse && !gotResponse && result.Item2.Success)
                result.Item2.Success = false;
            if (gotResponse)
            {
                CheckSessionExpired(result.Item2, sessionIdAtSend);
            }
            if (!result.Item2.Success & reportErrors)
            {
                _controlObjects.DataErrorsAPI.Add(new DataError(errorType, context.FilePath, "", result.Item2) { Resolver = !errorResolverName.IsNullOrWhiteSpace() ? _controlObjects.DataErrorsTester.GetByName(errorResolverName) : null });
            }
            return result;
        }
  

        /// <summary>
        /// The body is the JSON-serialized input, with null values left out by default. Unlike
        /// DeleteById and GetByParam1, this method sends AppContext.RequestSettings without cloning
        /// it and does not record a data error on failure.
        /// </summary>
        protected async Task<(TReturn Data, MultiParamResultHttp Result)> PostPutGenericWithResult<TReturn, TInput>(ICallContext context, TInput input, string url, AnalyticsData analytics,
            Method method = Method.POST, bool ignoreNullValuesInJsonObj = true, bool doDecode = false, int? retries = null, bool failOnNoResponse = false)
            where TReturn : class, new() where TInput : class,new()
        {
            string sessionIdAtSend = AppContext?.ConfigSettings?.SessionId;
            var result = MultiParamResultExtensions.SuccessResult(new TReturn());
            bool gotResponse = false;
	        var traceIdHolder = new TraceIdHolder();
            await Retry.DoWithRetryAsync(async () =>
            {
                RestRequestEx request = new RestRequestEx(AnalyticsHelper.BuildUrl(analytics, url), method, AppContext.RequestSettings);
                request.AddParameter(Utils.APPLICATION_JSON, input.Serialize(ignoreNullValuesInJsonObj), ParameterType.RequestBody);
                var success = false;
                var httpRes = await Rest.ExecuteTaskAsyncEx(request, context.Cts.Token).ConfigureAwait(false);
                traceIdHolder.TraceId = request.TraceId;
                Action<string> onSucccess = content =>
                {
                    // When doDecode is set, the response text goes through DoDecode before
                    // deserialization.
                    string decodedContent = doDecode ? DoDecode(content) : content;
                    result.Item1 = decodedContent.Deserialize<TReturn>();
                    result.Item2 = MultiParamResultHttp.CreateSuccess();
                    success = true;
                };

                Action<MultiParamResultHttp> onForbiddenOrTimeout = res => result.Item2 = res;
                success = httpRes.AfterResponse(onSucccess, onForbiddenOrTimeout);
                gotResponse |= success;
                return success;

            }, DateUtils.Seconds5, context.Cts.Token, retries ?? _defaultRetries, onFinished: tries => result.Item2.NumOfTries = tries);
            // Same no-response rule as in GetByParam1.
            if (failOnNoResponse && !gotResponse && result.Item2.Success)
                result.Item2.Success = false;
            if (gotResponse)
            {
                CheckSessionExpired(result.Item2, sessionIdAtSend);
            }

            return result;
        }

        /// <summary>
        /// Does nothing unless the call parameters enable SaveDataPayload.
        /// </summary>
        protected void LogPayload(ICallContext context, object o, string fileName)
        {
            if (context.CallParams.SaveDataPayload)
            {
                try
                {
                    // A string is written as it is. Any other object is serialized as indented
                    // JSON with null values left out.
                    var data = o is string ? o.ToString() : o.Serialize(ignoreNullValue: true, indent: true);
                    var fileNameNoExt = Path.Combine(_controlObjects.AppContext.PayloadDir, fileName);
                    FilesUtils.WriteStringToFileInChunks(fileNameNoExt, data, LogPayloadChunkSize);

                }
                catch (Exception ex)
                {
                    // Failures are logged as warnings and never thrown, so a payload that cannot
                    // be written does not break the API call.
                    ex.LogExceptionWarn("SaveDataPayload->" + fileName);
                }
            }
        }
    }
}

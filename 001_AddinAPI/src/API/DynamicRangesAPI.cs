/*
 * Loads, caches, creates, renames, clones and deletes dynamic range schemas on the server, and
 * fetches their row data. Schemas are kept in an in-memory dictionary keyed by id. The
 * parameterless GetSchemas serves from that dictionary whenever it holds anything, and the
 * id-based overload refreshes it. Create and Rename overwrite single entries, and Delete removes
 * one only after the server confirms. Fetched schemas pass through DoDecode before use, and the
 * single-range GetData writes the returned rows into the given schema and formats each cell
 * through that schema's fields. A feature flag decides whether a failed data fetch yields a null
 * result, so that rows already held are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using DotNetUtils;
using RestSharp;
using SyncInterfaces.Interfaces;
using AddinAPI.Urls;
using ExcelExtensions.FeatureFlags;



namespace AddinAPI.API;

public class DynamicRangesAPI : APIBase, IDynamicRangesAPI
{   
    private readonly DynamicRangesUrls _urls;
    
    /// <summary>
    /// Keyed by schema Id and shared by every method in the class.
    /// </summary>
    private readonly ConcurrentDictionary<int, DynamicRangeSchema> _dynamicRangesCache = new();


    public DynamicRangesAPI(
        IAppContext appContext, 
        ControlObjects controlObjects, 
        DynamicRangesUrls dynamicRangesUrls) : base(appContext, controlObjects)
    {
        _urls = dynamicRangesUrls;
    }

    public async Task<(DynamicRangesSchemas?, MultiParamResultHttp)> GetSchemas(ICallContext context)
    { 
        // get all from cache
        var result = GetSchemasFromCache();
        // Any cached entry counts as a hit, so this returns whatever the cache holds without
        // contacting the server; GetSchemasFromCache returns null for an empty cache, which falls
        // through to the fetch below.
        if (!result.IsNullOrEmpty())
        {
            return result.SuccessResult();
        }
        
        // get all from server
        var res = await
            GetByParam1<DynamicRangesSchemas>(
                _urls.AllDynamicRanges,
                null,
                context);
        res.Item1?.DoDecode();
        // The cache is cleared before refilling even when the fetch returned nothing, so a failed
        // load leaves it empty and the next call fetches again.
        DeleteCache();
        // TryAdd keeps the first schema seen for an id, so a duplicate id later in the response is
        // ignored.
        res.Item1?.ForEach(a => _dynamicRangesCache.TryAdd(a.Id, a));
        return res;
    }

    /// <summary>
    /// With no ids this asks for every range and the whole cache is replaced by the returned
    /// schemas; with ids only the cached entries for those ids are replaced, in a cache that is
    /// already filled.
    /// </summary>
    public async Task<(DynamicRangesSchemas?, MultiParamResultHttp)> GetSchemas(ICallContext context, List<int> ids, AnalyticsData? analytics)
    {
        var url = _urls.AllDynamicRanges;
        // For example, ids [3, 7] request only those two ranges, while null or empty ids request
        // all of them.
        if (!ids.IsNullOrEmpty())
        {
            url = _urls.DynamicRangesByIds(ids);
        }
        var res = await GetByParam1<DynamicRangesSchemas>(url, analytics, context);
        res.Item1?.DoDecode();
        if (ids.IsNullOrEmpty())
        {
            DeleteCache();
        }
        else if (_dynamicRangesCache.IsEmpty || res.Item1 == null)
        {
            // Partial results are never written into an empty cache: if they were, the
            // parameterless GetSchemas would treat the cache as filled and return just those few
            // ranges. A null result also leaves the existing entries untouched.
            return res;
        }
        else
        {
            // Only the requested ids are dropped before re-adding, so entries for other ranges
            // survive, and a requested id the server no longer returns ends up removed.
            DeleteCache(ids);
        }
        res.Item1?.ForEach(a => _dynamicRangesCache.TryAdd(a.Id, a));
        return res;
    }
    
    public async Task<(DynamicRangesSchemas?, MultiParamResultHttp)> CloneSchemas(
        ICallContext context, List<int> ids, AnalyticsData? analytics)
    { 
        // Sends an empty request body; the returned clones are decoded but not added to the cache.
        var url = _urls.DynamicRangesCloneByIds(ids);
        var request = new DynamicRangeDataRequest();
        var result = await PostPutGenericWithResult<DynamicRangesSchemas, DynamicRangeDataRequest>(context, request, url, null, Method.POST, true, false);
        result.Item1?.DoDecode();
        return result;
    }

    public async Task<(DynamicRangeData?, MultiParamResultHttp)> GetData(
        ICallContext context, DynamicRangeSchema dynamicRangeSchema, 
        FilterValuesList? globalFilters,    // global filters
        FilterValuesList? widgetFilters, // default filters
        AnalyticsData? analytics = null) // analytics
    {
        // Only the global filters and the reporting currency go into the request body.
        var request = new DynamicRangeDataRequest
        {
            GlobalFiltersList = globalFilters?.ToServerGlobalFilterObject(),  // Filters names are changed for response
            CurrencyCode = _controlObjects.AddinManager.GetReportingCurrencyOrNull(context)
        };

        // Column and row counts come from the schema's fields and its previous data, before this
        // fetch replaces them.
        var performanceSummary = new DynamicRangePerformanceSummary
        {
            Id = dynamicRangeSchema.Id,
            Name = dynamicRangeSchema.Name,
            NumOfColumns = dynamicRangeSchema?.Fields?.Count ?? 0,
            NumOfRows = dynamicRangeSchema?.Data?.Count ?? 0
        };
        var aggregate = _controlObjects.PerformanceManager?.GetLastSummary(context)?.Refresh?.DynamicRangesRefreshSummary;
        // The summary is started and registered with the latest refresh summary before the
        // request, and stopped only after logging and formatting, so its timing spans all of that
        // work.
        performanceSummary.Start();
        aggregate?.AddOrUpdate(performanceSummary);
        
        LogPayload(context, request, $"dynamic_range_req_{dynamicRangeSchema.Id}.json");
        // Read once so that the request and the failure handling below use the same flag value.
        var keepRowsOnFailure = DynamicRangeFeatureFlags.IsKeepRowsOnFetchFailureEnabled;
        var result = await PostPutGenericWithResult<DynamicRangeData, DynamicRangeDataRequest>(context, request,
            _urls.DynamicRangeData(dynamicRangeSchema.TemplateId, dynamicRangeSchema.Id), null, 
            Method.POST, true, true, failOnNoResponse: keepRowsOnFailure);

        // The caller's existing 'fetched.Data is null' check will skip the refresh,
        // and the prior cached Data (if any) will continue to render.
        if (keepRowsOnFailure && !result.Item2.Success)
        {
            LogHelper.Warn($"DynamicRangesAPI.GetData -> fetch failed for range id={dynamicRangeSchema.Id}, " +
                           $"tries={result.Item2.NumOfTries}, httpCode={result.Item2.HttpCode}; keeping the range's rows");
            // Nulling the result means schema.Data is not overwritten here, so the rows the schema
            // already had stay in place.
            result.Item1 = null;
        }
        else if (result.Item1 != null)
        {
            LogPayload(context, result.Item1, $"dynamic_range_res_{dynamicRangeSchema.Id}.json");
            // The schema passed in is changed in place: its Data becomes the returned rows before
            // each cell is formatted.
            dynamicRangeSchema.Data = result.Item1;
            FormatData(dynamicRangeSchema);
        }
        
        performanceSummary.Stop();
        performanceSummary.NumOfApiTries = result.Item2.NumOfTries;
        return result;
    }

    public async Task<(DynamicRangesData?, MultiParamResultHttp)> GetData(
        ICallContext context, List<int> ids, 
        FilterValuesList? globalFilters,    // global filters
        FilterValuesList? widgetFilters, // widget(default) filters
        AnalyticsData? analytics = null) // analytics
    {
        var request = new DynamicRangeDataRequest
        {
            GlobalFiltersList = globalFilters?.ToServerGlobalFilterObject(), // Filters names are changed for response
            CurrencyCode = _controlObjects.AddinManager.GetReportingCurrencyOrNull(context)
        };
        var keepRowsOnFailure = DynamicRangeFeatureFlags.IsKeepRowsOnFetchFailureEnabled;
        // Unlike the single-range overload, this uses PUT, and it neither stores rows in any
        // schema nor formats them.
        var result = await PostPutGenericWithResult<DynamicRangesData, DynamicRangeDataRequest>(context, request,
            _urls.DynamicRangesDataByIds(ids),
            analytics,
            Method.PUT, true, false, failOnNoResponse: keepRowsOnFailure);
        if (keepRowsOnFailure && !result.Item2.Success)
        {
            // Same rule as the single-range fetch: with the flag on, a failed call returns null
            // data whatever the response carried.
            result.Item1 = null;
        }
        return result;
    }

    public async Task<(bool, MultiParamResultHttp)> Delete(ICallContext context, DynamicRangeSchema dynamicRange, AnalyticsData? analytics)
    {
        var result = await DeleteById(_urls.UpdateDynamicRange(dynamicRange.TemplateId, dynamicRange.Id), 
            analytics, context);
        // The cache entry is removed only when the server delete reports success, so a failed
        // delete keeps the schema cached.
        if (result.Item1)
        {
            _dynamicRangesCache.TryRemove(dynamicRange.Id, out _);
        }
        return result;
    }

    public void DeleteCache(int id)
    {
        _dynamicRangesCache.TryRemove(id, out _);
    }

    public void DeleteCache()
    {
        _dynamicRangesCache.Clear();
    }

    public void DeleteCache(IEnumerable<int> ids)
    {
        foreach (var id in ids)
        {
            DeleteCache(id);
        }
    }

    private void AddOrUpdateCache(DynamicRangeSchema schema)
    {
        // The indexer overwrites an existing entry, unlike the TryAdd used when loading lists, so
        // a created or renamed schema replaces the cached entry for its id.
        _dynamicRangesCache[schema.Id] = schema;
    }
    
    private void FormatData(DynamicRangeSchema schema)
    {
        try
        {
            foreach (var row in schema.Data)
            {
                for (int i = 0; i < row.Count; i++)
                {
                    // Each cell is replaced by what FormatValueGetNumber returns for the field at
                    // the same column index; when Fields or that field is null, the cell becomes
                    // null.
                    row[i] = schema?.Fields?[i]?.FormatValueGetNumber(row[i], false);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so cells already replaced keep their formatted
            // value and the rest stay as received.
            ex.LogExceptionError(nameof(FormatData));
        }
    }

    public DynamicRangesSchemas? GetSchemasFromCache()
    {
        if (!_dynamicRangesCache.Any())
        {
            return null;
        }
        return new DynamicRangesSchemas(_dynamicRangesCache.Values);
    }
    
    /// <summary>
    ///  Creates a new DynamicRange
    /// </summary>
    public async Task<(DynamicRangeSchema?, MultiParamResultHttp)> Create(
        ICallContext context,
        CreateDynamicRangeSchema createDynamicRangeSchema,
        AnalyticsData? analytics)
    {
        var result = await
            PostPutGenericWithResult<DynamicRangeSchema, CreateDynamicRangeSchema>(
                context, 
                createDynamicRangeSchema,
                _urls.CreateDynamicRange(createDynamicRangeSchema.TemplateId),
                analytics,
                Method.POST,
                true,
                false, 
                1
                );
        // The schema is decoded and cached only for a successful call that returns a positive Id;
        // otherwise the result is returned unchanged and the cache is left alone.
        if (result.Item2.Success && result.Item1 != null && result.Item1.Id > 0)
        {
            result.Item1.DoDecode();
            AddOrUpdateCache(result.Item1);
        }
        return result;
    }
    
    /// <summary>
    ///  Update a schema name
    /// </summary>
    public async Task<(DynamicRangeSchema?, MultiParamResultHttp)> Rename(ICallContext context, DynamicRangeSchema schema, string newName, AnalyticsData? analytics)
    {
        // Only the new name is sent; the schema's TemplateId and Id select the URL.
        var iddt = new UpdateDynamicRangeSchema
        {
            Name = newName,
        };
        var result = await
            PostPutGenericWithResult<DynamicRangeSchema, UpdateDynamicRangeSchema>(
                context,
                iddt,
                _urls.UpdateDynamicRange(schema.TemplateId, schema.Id),
                analytics,
                Method.PUT,
                true,
                false);
        if (result.Item1 != null)
        {
            // The schema returned by the server replaces the cached entry for its id.
            AddOrUpdateCache(result.Item1);
        }
        return result;
    }
    
    protected override string? DoDecode(string? input)
    {
        // Overrides the base class's decoding step by passing the string to HtmlDecodeJson.
        return input.HtmlDecodeJson();
    }
}

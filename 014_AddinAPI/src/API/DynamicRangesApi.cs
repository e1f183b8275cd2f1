/*
 * Wraps the REST calls for dynamic range schemas and their data, and keeps a thread-safe in-memory
 * cache of schemas keyed by Id. Fetching all schemas serves the cache when it is filled, and
 * otherwise reloads it from the server. A fetch filtered by ids refreshes only those entries.
 * Create and Rename write the returned schema into the cache, and a successful Delete removes its
 * entry. GetData times the request in a performance summary, sends the global filters with a PUT,
 * stores the returned rows on the schema and formats each cell through its column's field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Performance;
using AddinInterfaces.Models.Refresh;
using AddinAPI.Urls;
using Talvezo.DotNet.Utils;
using Talvezo.DotNet.Utils.Extensions;
using Microsoft.Extensions.Logging;
using RestSharp;
using SyncInterfaces.Interfaces;
using CollectionUtils = Talvezo.DotNet.Utils.Extensions.CollectionUtils;
using StringUtils = Talvezo.DotNet.Utils.Extensions.StringUtils;

namespace AddinAPI.API;

public class DynamicRangesAPI : APIBase, IDynamicRangesAPI
{
	private readonly DynamicRangesUrls _urls;
	/// <summary>
	/// Shared by every call on this instance; it holds decoded schemas keyed by schema Id.
	/// </summary>
	private readonly ConcurrentDictionary<int, DynamicRangeSchema> _dynamicRangesCache = new();

	public DynamicRangesAPI(IAppContext appContext, ControlObjects controlObjects, DynamicRangesUrls dynamicRangesUrls) 
		: base(appContext, controlObjects)
	{
		_urls = dynamicRangesUrls;
	}

	public async Task<(DynamicRangesSchemas, MultiParamResultHttp)> GetSchemas(ICallContext context)
    {
        // GetSchemasFromCache returns null for an empty cache, so the server is only called when
        // nothing is cached.
        var dynamicRangesCached = GetSchemasFromCache();
        if (!dynamicRangesCached.IsNullOrEmpty())
        {
            return dynamicRangesCached.SuccessResult();
        }
        var resultTuple = await GetByParam1<DynamicRangesSchemas>(_urls.AllDynamicRanges, null, context);
        resultTuple.Item1?.DoDecode();
        // TryAdd never overwrites an existing key, so clearing first is what lets refreshed
        // schemas replace the old ones and drops schemas the server no longer returns.
        DeleteCache();
        resultTuple.Item1?.ForEach(a => _dynamicRangesCache.TryAdd(a.Id, a));
        return resultTuple;
    }

	public async Task<(DynamicRangesSchemas, MultiParamResultHttp)> GetSchemas(ICallContext context, List<int> ids, AnalyticsData? analytics)
    {
        // Null or empty ids fall back to fetching every schema.
        var url = _urls.AllDynamicRanges;
        if (!ids.IsNullOrEmpty())
        {
            url = _urls.DynamicRangesByIds(ids);
        }
        var resultTuple = await GetByParam1<DynamicRangesSchemas>(url, analytics, context);
        resultTuple.Item1?.DoDecode();
        // A full fetch replaces the whole cache; a fetch filtered by ids only refreshes those ids
        // in a cache that is already filled.
        if (ids.IsNullOrEmpty())
        {
            DeleteCache();
        }
        else if (_dynamicRangesCache.IsEmpty || resultTuple.Item1 == null)
        {
            // A null result returns before anything is removed, so a failed fetch leaves the
            // cached entries untouched.
            return resultTuple;
        }
        else
        {
            // Every requested id is removed, including ones the server did not return: for ids [1,
            // 2] with only 1 returned, 2 leaves the cache and 1 is re-added.
            DeleteCache(ids);
        }
        resultTuple.Item1?.ForEach(a => _dynamicRangesCache.TryAdd(a.Id, a));
        return resultTuple;
    }

	public async Task<(DynamicRangesSchemas, MultiParamResultHttp)> CloneSchemas(ICallContext context, List<int> ids, AnalyticsData analytics)
	{
		// An empty request body is posted; the cloned schemas are decoded but not added to the
		// cache.
		var call = _urls.DynamicRangesCloneByIds(ids);
		var requestObject = new DynamicRangeDataRequest();
		var result = await PostPutGenericWithResult<DynamicRangesSchemas, DynamicRangeDataRequest>(context, requestObject, call, null, Method.Post, true);
		result.Item1?.DoDecode();
		return result;
	}
	
	public async Task<(DynamicRangeData, MultiParamResultHttp)> GetData(ICallContext context, DynamicRangeSchema dynamicRangeSchema, FilterValuesList? globalFilters, FilterValuesList? widgetFilters, AnalyticsData? analytics)
	{
		// Null when there is no performance manager or summary; the timing still runs but is not
		// recorded anywhere.
		var sw = _controlObjects.PerformanceManager?.GetLastSummary(context)?.Refresh?.DynamicRangesRefreshSummary;
		var perfSummary = new DynamicRangePerformanceSummary()
		{
			Id = dynamicRangeSchema.Id,
			Name = dynamicRangeSchema.Name,
			NumOfColumns = dynamicRangeSchema?.Fields?.Count ?? default,
			NumOfRows = dynamicRangeSchema?.Data?.Count ?? default,
		};
		perfSummary.Start();
		sw?.AddOrUpdate(perfSummary);
		var requestObject = new DynamicRangeDataRequest { GlobalFiltersList = globalFilters?.ToServerGlobalFilterObject() };
		LogPayload(context, requestObject, $"dynamic_range_req_{dynamicRangeSchema.Id}.json");
		var result = await PostPutGenericWithResult<DynamicRangeData, DynamicRangeDataRequest>(context, requestObject, _urls.DynamicRangeData(dynamicRangeSchema.TemplateId, dynamicRangeSchema.Id), analytics, Method.Put, true, true);
		if (result.Item1 != null)
		{
			LogPayload(context, result.Item1, $"dynamic_range_res_{dynamicRangeSchema.Id}.json");
			// Data is replaced only on a non-null result, so a failed call keeps the earlier rows.
			dynamicRangeSchema.Data = result.Item1;
			FormatData(dynamicRangeSchema);
		}
		perfSummary.Stop();
		// Records how many attempts the request needed.
		perfSummary.NumOfApiTries = result.Item2.NumOfTries;
		return result;
	}

	public async Task<(DynamicRangesData, MultiParamResultHttp)> GetData(ICallContext context, List<int> ids, FilterValuesList? globalFilters, FilterValuesList? widgetFilters, AnalyticsData? analytics)
	{
		var requestObject = new DynamicRangeDataRequest { GlobalFiltersList = globalFilters?.ToServerGlobalFilterObject() };
		// Unlike the single-schema overload, this neither formats rows nor records performance.
		return await PostPutGenericWithResult<DynamicRangesData, DynamicRangeDataRequest>(context, requestObject, _urls.DynamicRangesDataByIds(ids), analytics, Method.Put, true);
	}

	public async Task<(bool, MultiParamResultHttp)> Delete(ICallContext context, DynamicRangeSchema dynamicRange, AnalyticsData? analytics)
	{
		var resultTuple = await DeleteById(_urls.UpdateDynamicRange(dynamicRange.TemplateId, dynamicRange.Id), analytics, context);
		// The cache entry is removed only after the server confirms the delete.
		if (resultTuple.Item1)
		{
			_dynamicRangesCache.TryRemove(dynamicRange.Id, out _);
		}
		return resultTuple;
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
		// Ids that are not cached are ignored, because TryRemove simply returns false for them.
		foreach (var id in ids)
		{
			DeleteCache(id);
		}
	}
	
	protected override string DoDecode(string input)
	{
		return StringUtils.HtmlDecodeJson(input);
	}

	private void AddOrUpdateCache(DynamicRangeSchema schema)
	{
		// The indexer overwrites any existing entry, unlike the TryAdd used when filling the cache
		// from a fetch.
		_dynamicRangesCache[schema.Id] = schema;
	}

	private void FormatData(DynamicRangeSchema schema)
	{
		try
		{
			foreach (var row in schema.Data)
			{
				for (var i = 0; i < row.Count; i++)
				{
					// Cell i is formatted by field i; a row longer than Fields throws, and the
					// catch below then logs it and stops, leaving rows already processed formatted
					// and the rest raw.
					row[i] = schema?.Fields?[i]?.FormatValueGetNumber(row[i]);
				}
			}
		}
		catch (Exception e)
		{
			e.LogExceptionError();
		}
	}

	public DynamicRangesSchemas GetSchemasFromCache()
	{
		if (!_dynamicRangesCache.Any())
		{
			// Null rather than an empty collection, which GetSchemas checks to decide whether to
			// fetch.
			return null;
		}

		// Values is a snapshot, so later cache changes do not affect the returned collection.
		return new DynamicRangesSchemas(_dynamicRangesCache.Values);
	}

	public async Task<(DynamicRangeSchema, MultiParamResultHttp)> Create(ICallContext context, CreateDynamicRangeSchema createDynamicRangeSchema, AnalyticsData analytics)
	{
		// The schema returned by the server, not the request object, is what gets cached.
		var resultTuple = await PostPutGenericWithResult<DynamicRangeSchema, CreateDynamicRangeSchema>(context, createDynamicRangeSchema, _urls.CreateDynamicRange(createDynamicRangeSchema.TemplateId), analytics, Method.Post, true);
		if (resultTuple.Item1 != null)
		{
			AddOrUpdateCache(resultTuple.Item1);
		}
		
		return resultTuple;
	}

	public async Task<(DynamicRangeSchema, MultiParamResultHttp)> Rename(ICallContext context, DynamicRangeSchema schema, string newName, AnalyticsData analytics)
	{
		// Only the new name is sent; the server's returned schema replaces the cached entry for
		// that Id.
		var resultTuple = await PostPutGenericWithResult<DynamicRangeSchema, UpdateDynamicRangeSchema>(context, new UpdateDynamicRangeSchema { Name = newName }, _urls.UpdateDynamicRange(schema.TemplateId, schema.Id), analytics, Method.Put, true);
		if (resultTuple.Item1 != null)
		{
			AddOrUpdateCache(resultTuple.Item1);
		}
		
		return resultTuple;
	}
}

/*
 * Groups the field values requested by function calls into one query per client key, ready to
 * serialize. BuildFromParameters turns a call's parallel name and value arrays into a flat list of
 * name-value pairs. AddFromParams or AddFromOther then find or create the query for a client key
 * and merge pairs or fields into its FunctionDataFields.
 */
using AddinInterfaces.Models.Filters;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Runtime.Serialization;
using DotNetUtils;

namespace AddinInterfaces.Models.Functions
{
	[DataContract]
	public class FunctionDataQuery
	{
		public FunctionDataFields Fields { get; set; } = new FunctionDataFields();

		[DataMember(Name = "client_key")] public string ClientKey { get; set; }

		/// <summary>
		/// Fields are sent sorted by name, so the same fields give the same order whatever order
		/// they were added in.
		/// </summary>
		[DataMember(Name = "fields")]
		public IList<FunctionDataField> FieldsToSend => Fields.Values.OrderBy(a => a.Name).ToList();

		[DataMember(Name = "agg_type")] public string AggType { get; set; }

		/// <summary>
		/// Serializers that honour the ShouldSerialize pattern, such as Json.NET, omit agg_type
		/// when it is blank.
		/// </summary>
		public bool ShouldSerializeAggType()
		{
			return !StringUtils.IsNullOrWhiteSpace(AggType);
		}
	}

    [DataContract]
	public class FunctionDataQueries : Dictionary<string, FunctionDataQuery>
	{
		public FunctionDataQueries()
		{
		}

		public FunctionDataQueries(FunctionDataQueries other) : base(other)
		{
		}

		public void AddFromParams(string clientKey, List<KeyValuePair<string, object>> arrayParams, string address, string aggType)
		{
			FunctionDataQuery funcDataQuery;
			// Update the function data
			if (ContainsKey(clientKey))
			{
				funcDataQuery = this[clientKey];
			}
			else
			{
				// The aggregation type is set only when the query is created; later calls for the
				// same key keep the first one.
				funcDataQuery = this[clientKey] = new FunctionDataQuery {ClientKey = clientKey, AggType = aggType};
			}

			funcDataQuery.Fields.Build(arrayParams, address);
		}

		public void AddFromOther(string clientKey, FunctionDataFields otherParams, string address = null, string aggType = null)
		{
			FunctionDataQuery funcDataQuery;
			// Update the function data
			if (ContainsKey(clientKey))
			{
				funcDataQuery = this[clientKey];
			}
			else
			{
				funcDataQuery = this[clientKey] = new FunctionDataQuery {ClientKey = clientKey, AggType = aggType};
			}

			funcDataQuery.Fields.Build(otherParams, address);
		}

		private static void SplitAndAdd(List<KeyValuePair<string, object>> result, string name, object val)
		{
			if (!StringUtils.IsNullOrWhiteSpace(name) && val != null)
			{
				System.Array arr = val as System.Array;
				if (arr != null)
				{
					foreach (var v in arr)
					{
						result.Add(new KeyValuePair<string, object>(name, v));
					}
				}
				else
				{
					result.Add(new KeyValuePair<string, object>(name, val));
				}
			}
		}

		public static void BuildFromParameters(FunctionCallParams functionCallParams)
		{
			// Names and values are paired by index and appended to the pairs already in the list.
			// For example, names ["region","year"] with values [["EU","US"], 2020] add
			// (region,EU), (region,US), (year,2020). Blank names and null values add nothing.
			for (int i = 0; i < functionCallParams.ParamNames.Length; i++)
			{
				SplitAndAdd(functionCallParams.StructuresQueryParams, functionCallParams.ParamNames[i], functionCallParams.ParamValues[i]);
			}
			// When the list is still empty, a single pair with AllValues as both name and value is
			// added.
			if (functionCallParams.StructuresQueryParams.Count == 0)
			{
				functionCallParams.StructuresQueryParams.Add(new KeyValuePair<string, object>(NewFunctionHelpers.AllValues, NewFunctionHelpers.AllValues));
			}
		}
	}
}

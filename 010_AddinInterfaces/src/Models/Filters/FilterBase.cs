using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DotNetUtils;
using SyncInterfaces.Interfaces;
using System.Runtime.Serialization;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Models.Filters
{
	/// <summary>
	/// AKA "control"
	/// Represents a value we have selected in a slicer. Usually accessed through a Controller
	/// </summary>
	[DataContract]
	public abstract class FilterBase : ISafeJsonValues, ICacheable, IFilter, ISchemaSignature
	{
		protected string _displayName;
		public abstract bool IsGlobal { get; }
		public abstract int Id { get; }
		public abstract string NameNamedRange { get; }
		public abstract string ValueNamedRange { get; }
		// used to communicate with the function
		public abstract string KeyForFilterFunction { get; }
		public abstract string TypeName { get; }
		public abstract string ControlledNamedRange { get; }
		public abstract string KeyForRibbon { get; }

		protected string FilterOrList => IsNewListOnly ? "List" : "Filter";

		private DataType _DataType;

		public DataType DataType
		{
			get
			{
				// Resolved lazily and cached; an Unknown result is recomputed on every access.
				if (_DataType == DataType.Unknown)
				{
					_DataType = Types.FromString(Type);
				}
				return _DataType;
			}
		}
		/// <summary>
		/// Given a definition of the filter, update our parameters to the latest it has to offer
		/// </summary>
		public void UpdateParams(TemplateTable table)
		{
			// Only Type is refreshed; when the field is gone from the table the filter keeps its
			// old type.
			var tableField = table.Fields.GetById(__Field);
			if (tableField != null)
			{
				Type = tableField.Type;
			}
		}

		public void SetDisplayNameResolver(object o)
		{
			if (o is IDisplayNameResolver resolver) DisplayNameResolver = resolver;
		}
		public IDisplayNameResolver DisplayNameResolver { get; set; }

		public virtual void UpdateDisplayName(string displayName)
		{
			_displayName = displayName;
		}

		public virtual string DisplayName
		{
			get
			{
				// Order of precedence: an explicit display name, then the resolver's name, then
				// Name.
				if (StringUtils.IsNullOrWhiteSpace(_displayName))
				{
					if (DisplayNameResolver == null || StringUtils.IsNullOrWhiteSpace(DisplayNameResolver.DisplayName))
					{
						return Name;
					}
					return DisplayNameResolver.DisplayName;
				}
				return _displayName;
			}
		}
		/// <summary>
		/// The id of the table we're linked to (if any)
		/// </summary>
		public virtual int TableId { get; set; }

		public virtual bool IsNewListOnly { get; set; }

		/// <summary>
		/// Get templates ids of filter values selected, unique.
		/// Probably only makes sense to call this on a List filter.
		/// </summary>
		public List<int> GetUniqueTemplateIds()
		{
			// Returns null rather than an empty list when there are no fields.
			if (Fields.IsNullOrEmpty())
			{
				return null;
			}

			return Fields.Where(b => b.TemplateId != null).Select(a => a.TemplateId.Value).Distinct().ToList();
		}

		[DataMember(Name = "field")]
		public int __Field { get; set; }

		[DataMember(Name = "fields")]
		public GlobalFieldList Fields { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "type")]
		public string Type { get; set; }

		[DataMember(Name = "show_in_graph")]
		public bool ShowInGraph { get; set; }

		[DataMember(Name = "values")]
		public object ValuesUnknownObject { get; set; }

		private List<object> _values;
		public List<object> Values
		{
			get
			{
				// Converted once from the raw JSON array; any other shape of "values" makes this
				// null.
				if (ValuesUnknownObject != null && ValuesUnknownObject is JArray && _values == null)
				{
					_values = (ValuesUnknownObject as JArray).ToObject<List<object>>();
				}
				return _values;
			}
		}

		[DataMember(Name = "is_excluded")]
		public bool IsExcluded { get; set; }

		[DataMember(Name = "sorting")]
		public Sorting Sorting { get; set; }

		// What we write to named ranges and the params thing.
		public List<string> ValuesAsString
		{
			get
			{
				if (!Values.IsNullOrEmpty())
				{
					return Values.Select(s => s.ToString()).ToList();
				}
				else
				{
					return new List<string>();
				}
			}
		}

		public static string GenerateCacheKey(bool global, int id) => global ? $"global_{id}" : $"filter_{id}";

		public string CacheKey => GenerateCacheKey(IsGlobal, Id);

		public virtual void DoDecode()
		{
			Name = StringUtils.HtmlDecode(Name);
		}

		/// <summary>
		/// Changes whenever exclusion, the field or the chosen values change. There is no separator
		/// between field and values, so field 1 with value "2" matches field 12 with no values.
		/// </summary>
		public string Signature => $"{IsExcluded}_{__Field}{string.Join(",", ValuesAsString)}";

		protected static FilterBaseInfo GetFilterBaseInfoFromNameRange(string name, string controlNameRange)
		{
			if (StringUtils.IndexNoCase(name, controlNameRange) != 0)
			{
				return null;
			}

			// The name must hold exactly one "_digits" group, so a prefix that itself contains one
			// makes the name never match.
			MatchCollection matches = Regex.Matches(name, @"_([0-9]+)");
			if (matches.Count != 1)
			{
				return null;
			}

			// Results from this path are always global.
			return new FilterBaseInfo(null, matches[0].Groups[1].Value.ToIntOrZero(), true);
		}
	}
}

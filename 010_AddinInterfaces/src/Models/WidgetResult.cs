/*
 * Wraps one row of widget output as name/value pairs; the array constructor gives each value an
 * empty name in input order, and WidgetResultList groups results under a fixed key with named
 * nested lists.
 */
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models
{
	public class WidgetResult
	{
		public List<KeyValuePair<string, object>> Params { get; } = new List<KeyValuePair<string, object>>(32);

		public WidgetResult(object[] values)
		{
			Params.AddRange(values.Select(a => new KeyValuePair<string, object>("", a)));
		}

		public WidgetResult(List<KeyValuePair<string, object>> values)
		{
			Params.AddRange(values);
		}
	}

	public class WidgetResultList : List<WidgetResult>
	{
		public string Key { get; }

		public Dictionary<string, WidgetResultList> ParamsLists { get; set; } = new Dictionary<string, WidgetResultList>();

		public WidgetResultList(string key)
		{
			Key = key;
		}
	}
}

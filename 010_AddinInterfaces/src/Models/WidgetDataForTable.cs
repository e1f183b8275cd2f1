using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using AddinInterfaces.Models.Performance;
using DotNetUtils;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
	[DataContract]
    public class WidgetDataForTable : ISafeJsonValues
	{
		/// <summary>
		/// SERVER!
		/// Delivered in the order as requested from api.
		/// Table sorting is client side!
		/// </summary>
		[DataMember(Name = "data")]
		public DataRowsList Data { get; set; }

		/// <summary>
		/// SERVER!
		/// Fields might be repeated several times at per Schema.Axis
		/// </summary>
		[DataMember(Name = "fields")]
		public WidgetTableFields Fields { get; set; } = new WidgetTableFields();
		/// <summary>
		/// ALWAYS NULL ON SERVER!
		/// Ordered by fist appearance of pivot value compared to col index
		/// This keeps fields order stable regardless of the col index set by user
		/// we need to keep track of col position since DataObjectList are not self explanatory
		/// without additional request.
		/// and since fields in server are returned taking into consideration schema.Axis[x].Values
		/// global search of values will take same time to complete (13ms/15ms).
		/// </summary>
		public WidgetTableFields OrderedFields { get; set; } = new WidgetTableFields();

        /// <summary>
        /// SERVER!
        /// </summary>
        [DataMember(Name = "performance")]
		public RequestPerformanceSummary ApiPerformance { get; set; }

        /// <summary>
        /// Data is checked with a null-tolerant helper, while Fields is checked for null
        /// explicitly.
        /// </summary>
        public bool IsEmpty => Fields == null || Fields.Count == 0 || Data.IsNullOrEmpty();

        [DataMember(Name = "table_id")]
        public int ExTableId { get; set; }

        public void DoDecode()
        {
			// Only the fields are decoded; the row values are left as the server sent them.
			Fields?.DoDecode();
		}
	}

	public class DataRowsList : List<DataObjectList>
    {
        public override string ToString()
        {
            return string.Join(", ", GetStringArray());
        }

        private string[] GetStringArray()
        {
            // Each row is wrapped in parentheses, for example "(1,a), (2,b)".
            var strArr = new string[Count];
            var counter = 0;
            ForEach(dataObjectList =>
            {
                strArr[counter] = $"({dataObjectList})";
                counter++;
            });
            return strArr;
        }

    }
    public class DataObjectList : List<object>
    {
        public override string ToString()
        {
            return string.Join(",", ToArray());
        }

		public void Dump()
		{
			ForEach(a => LogHelper.Info($"value: {a}"));
		}

		/// <summary>
		/// Rows are equal when they hold equal values in the same order. The hash uses the text
		/// form, so rows that are equal always share a hash code.
		/// </summary>
		public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            DataObjectList other = obj as DataObjectList;
            return this.Equals(other);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public bool Equals(DataObjectList other)
        {
            if (other == null)
            {
                return false;
            }
            return (other.Count == Count) && this.SequenceEqual(other);
        }

        public bool Equals(DataObjectList other, IEqualityComparer<object> comparable)
        {
            if (other == null)
            {
                return false;
            }
            return (other.Count == Count) && this.SequenceEqual(other, comparable);
        }
    }
}

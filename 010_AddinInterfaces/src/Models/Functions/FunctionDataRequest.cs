/*
 * Models the function data request that is serialized through data-contract attributes:
 * client-keyed queries, global and function filters, and an optional version, reference date and
 * currency that are left out when null. Members without [DataMember], such as Scope, Address and
 * AllValuesKey, stay outside the serialized form. ToClientList turns the queries into a lookup
 * from client key to address.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Functions
{
    [DataContract]
    public class FunctionDataRequest
    {
        [DataMember(Name = "queries")]
        public FunctionDataQueriesList Queries { get; set; }

        [DataMember(Name = "global_filters")]
        public object GlobalFiltersList { get; set; }

        [DataMember(Name = "function_filters")]
        public object FunctionFilters { get; set; }

        /// <summary>
        /// With EmitDefaultValue off, a null version is left out of the output rather than written
        /// as null.
        /// </summary>
        [DataMember(Name = "addin_version", EmitDefaultValue = false)]
        public string AddinVersion { get; set; }

        /// <summary>
        /// The date picker's value (unix seconds) that relative date frames are counted from.
        /// </summary>
        [DataMember(Name = "frame_date_filter_reference_date", EmitDefaultValue = false)]
        public long? FrameDateFilterReferenceDate { get; set; }

        /// <summary>The reporting currency the values are converted to; absent = the base currency.</summary>
        [DataMember(Name = "currency_code", EmitDefaultValue = false)]
        public string CurrencyCode { get; set; }

        /// <summary>Who asks (not sent): a tab refresh or another caller.</summary>
        public FunctionFetchScope Scope { get; set; }

        /// <summary>
        /// Maps each query's ClientKey to its Fields.OneAddress; Enumerable.ToDictionary throws if
        /// Queries is null, if two queries share a client key, or if a key is null.
        /// </summary>
        public Dictionary<string, string> ToClientList()
        {
            return Queries.ToDictionary(y => y.ClientKey, value => value.Fields.OneAddress);
        }
    }

    public class FunctionDataQueriesList : List<FunctionDataQuery>
    {
        public FunctionDataQueriesList() { }

        public FunctionDataQueriesList(IEnumerable<FunctionDataQuery> query) : base(query) { }
    }

    [DataContract]
    public class FunctionDataField
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "values")]
        public HashSet<object> Values { get; set; }

        public string Address { get; set; }

        public System.Text.StringBuilder AllValuesKey = new System.Text.StringBuilder();
    }
}

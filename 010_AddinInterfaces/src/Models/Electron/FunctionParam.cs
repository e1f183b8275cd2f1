/*
 * Data-contract parameters of a function, each a field name, field type and untyped value;
 * FunctionParams starts empty or is filled from drill-down dimensions.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DotNetUtils;
using Newtonsoft.Json;

namespace AddinInterfaces.Models.Electron
{
    [DataContract]
    public class FunctionParam
    {
        [DataMember(Name = "field_name")]
        public string FieldName { get; set; }

        [DataMember(Name = "field_type")]
        public string FieldType { get; set; }

        [DataMember(Name = "value")]
        public object Value { get; set; }
    }

    [DataContract]
    public class FunctionParams : List<FunctionParam>
    {
        public FunctionParams()
        {
        }

        public FunctionParams(DrillDownDimensions drillDown)
        {
            foreach (var item in drillDown)
            {
                // Copies each dimension's Name, Type and Value into one parameter, in enumeration
                // order.
                Add(new FunctionParam { FieldName = item.Name, FieldType = item.Type, Value = item.Value});
            }
        }
    }
}

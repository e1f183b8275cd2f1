/*
 * Gathers, per field name, the set of values that function calls ask for, along with the cell
 * address they came from. Both Build overloads merge into the existing entries. A field is created
 * on first sight, and later calls add to its value set and overwrite its address, so the address
 * kept is the one from the latest merge that touched that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models.Functions
{
    public class FunctionDataFields: Dictionary<string, FunctionDataField>
    {
        /// <summary>
        /// Address of the first field that has a non-blank one, or null when none does.
        /// </summary>
        public string OneAddress => Values.FirstOrDefault(a => !StringUtils.IsNullOrWhiteSpace(a.Address))?.Address;

        public void Build(FunctionDataFields arrayParams, string address)
        {
            foreach (var functionDataField in arrayParams)
            {
                foreach (var value in functionDataField.Value.Values)
                {
                    // Values for which IsAnyTotalParam is true are skipped, so a field whose
                    // values are all such values is never created here.
                    if (NewFunctionHelpers.IsAnyTotalParam(functionDataField.Key, value)) continue;

                    FunctionDataField field;

                    if (!ContainsKey(functionDataField.Key))
                    {
                        field = this[functionDataField.Key] = new FunctionDataField
                        {
                            Name = functionDataField.Key,
                            Values = new HashSet<object>()
                        };
                    }
                    else
                    {
                        field = this[functionDataField.Key];
                    }

                    field.Address = address;
                    StringUtils.AppendTwo(field.AllValuesKey, value.ToString(), "_");
                    CollectionUtils.AddIfNotExists(field.Values, value);
                }
            }
        }

        public void Build(List<KeyValuePair<string, object>> arrayParams, string address)
        {
            foreach (var param in arrayParams)
            {
                FunctionDataField field;

                if (!ContainsKey(param.Key))
                {
                    field = this[param.Key] = new FunctionDataField
                    {
                        Name = param.Key,
                        Values = new HashSet<object>()
                    };
                }
                else
                {
                    field = this[param.Key];
                }

                field.Address = address;

                // An array value is spread into its elements, e.g. key "region" with ["EU","US"]
                // adds both to the same field; any other value is added as is.
                Array arr = param.Value as Array;
                if (arr != null)
                {
                    foreach (var val in arr)
                    {
                        StringUtils.AppendTwo(field.AllValuesKey, val.ToString(), "_");
                        CollectionUtils.AddIfNotExists(field.Values, val);
                    }
                }
                else
                {
                    StringUtils.AppendTwo(field.AllValuesKey, param.Value.ToString(), "_");
                    CollectionUtils.AddIfNotExists(field.Values, param.Value);
                }
            }
        }
    }
}

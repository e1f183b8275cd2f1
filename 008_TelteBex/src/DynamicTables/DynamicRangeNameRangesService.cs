/*
 * Keeps workbook defined names in step with a dynamic range schema: each field gets a name built
 * from the schema id and its position, whose value is the HTML-decoded field name. An update
 * removes every entry matching the schema's prefix, then re-adds the current fields. All workbook
 * access goes through the injected names manager.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.DynamicRanges;
using ExcelExtensions;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.DynamicTables
{
    public partial class DynamicRangeNameRangesService : IDynamicRangeNameRangesService
    {
        private readonly INameRangesManager _NameRangesManager;
        private readonly string DynamicRangeFormat;
        private readonly string DynamicRangeFormatPrefixNoSpecificField;
        
        public DynamicRangeNameRangesService(INameRangesManager NameRangesManager)
        {
            DynamicRangeFormat = "DR_{0}_Field_{1}";
            // Omits the field number so one pattern matches the entries for every field of a
            // schema.
            DynamicRangeFormatPrefixNoSpecificField = "DR_{0}_Field_";
            _NameRangesManager = NameRangesManager;
        }

        public void RemoveDynamicSchemaNameRanges(ICallContext context, int schemaId)
        {
            Workbook wb = GetWorkbook(context);
            var records = GetAllSchemaNames(wb, schemaId);

            _NameRangesManager.DeleteNameRanges(wb, records.ToHashSet());
        }

        public void AddDynamicRangeNameRanges(ICallContext context, DynamicRangeSchema schema)
        {
            Workbook wb = GetWorkbook(context);

            var fieldCount = 0;
            foreach (var field in schema.Fields)
            {
                // Counting starts at 1, so schema 7's third field becomes "DR_7_Field_3".
                fieldCount++;

                var fieldName = string.Format(DynamicRangeFormat, schema.Id, fieldCount);

                _NameRangesManager.AddOrUpdateNamedValue(wb, fieldName, field.Name.HtmlDecode());
            }
        }

        public void UpdateDynamicRangeNameRanges(ICallContext context, DynamicRangeSchema schema)
        {
            // Removing first clears entries for fields that were dropped.
            RemoveDynamicSchemaNameRanges(context, schema.Id);
            AddDynamicRangeNameRanges(context, schema);
        }

        private List<string> GetAllSchemaNames(Workbook wb, int schemaId)
        {
            // The prefix includes the trailing "_Field_", so schema 1 does not match
            // "DR_12_Field_1".
            return _NameRangesManager.GetNameValuesByPredicate(wb, value => value.ContainsAnyNoCase(new HashSet<string>() { string.Format(DynamicRangeFormatPrefixNoSpecificField, schemaId) }.ToArray())).ToList();
        }

        private Workbook GetWorkbook(ICallContext context)
        {
            return context.RunningApp.Document.AsWorkbook();
        }
    }
}

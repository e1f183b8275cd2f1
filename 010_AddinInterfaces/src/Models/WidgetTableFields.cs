/*
 * A list of table fields that decodes, numbers and searches its entries and can turn itself into a
 * widget schema. ToSchema rebuilds the schema's row and column axes from the non-value fields in
 * list order, copying settings from each field's original axis. GetByNamedRange reverses
 * WidgetTableField.NamedRange by parsing a range name and matching it to a field.
 */
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using ExcelExtensions;
using SyncInterfaces.Interfaces;

namespace AddinInterfaces.Models
{
    public class WidgetTableFields : List<WidgetTableField>, ISafeJsonValues
    {
        public WidgetTableFields()
        {
        }

        public WidgetTableFields(IEnumerable<WidgetTableField> other) : base(other)
        {
        }

        public void DoDecode()
        {
            foreach (var tableField in this)
            {
                tableField.DoDecode();
            }
        }

        /// <summary>
        /// Fixes server 0, 1, 2 indexes values to 1, 2, 3 for the client
        /// </summary>
        public void SetColIndexes()
        {
            // Numbers fields 1..n in list order, so a list of three gets 1, 2 and 3 whatever their
            // server order.
            int counter = 1;
            foreach (var tableField in this)
            {
                tableField.ColumnIndex = counter;
                counter++;
            }
        }

        public WidgetTableField GetById(int id)
        {
            return this.FirstOrDefault(a => a.Field == id);
        }

        public WidgetTableField GetByFormattedName(string formattedName)
        {
            // Compares against each field's DisplayFormat, which formats pivot values through
            // their axis.
            return this.FirstOrDefault(a => a.DisplayFormat == formattedName);
        }

        public void FixDRValueField()
        {
            // Only the first field with that id is renumbered, using WidgetSchema's addin field
            // id.
            var field = this.FirstOrDefault(a => a.Field == WidgetSchema.DR_VALUES_ID);
            if (field != null)
            {
                field.Field = WidgetSchema.DR_ADDIN_FIELD_ID;
            }
        }

        private void Fill(Axis sourceAxis, Axis targetAxis)
        {
            targetAxis.Id = sourceAxis.Id;
            targetAxis.AxisType = sourceAxis.AxisType;
            targetAxis.__Format = sourceAxis.__Format;
            targetAxis.Sorting = sourceAxis.Sorting;
            targetAxis.Type = sourceAxis.Type;
        }

        public WidgetSchema ToSchema(WidgetSchema originalSchema, string widgetKey)
        {
            var cols = new ColsAxis();
            var rows = new RowsAxis();
            foreach (var tableField in this)
            {
                // Value fields are skipped, so only row and column axes are rebuilt; a field with
                // no matching axis is logged and left out.
                if (originalSchema.Values != null && originalSchema.Values.ContainsValueField(tableField.Field))
                {
                    LogHelper.Info($"Found value field {tableField.Field} {tableField.Name}");
                    continue;
                }
                var originalAxis = originalSchema.GetAxisById(tableField.Field);
                if (originalAxis == null)
                {
                    LogHelper.Error($"No axis found for {tableField.Field} {tableField.Name}");
                }
                else if (originalAxis.AxisType == AxisType.row)
                {
                    FillAndAdd(tableField, new RowAxis(), originalAxis, rows);
                }
                else
                {
                    // Every axis that is not a row axis goes to the columns.
                    FillAndAdd(tableField, new ColAxis(), originalAxis, cols);
                }
            }
            // The original schema is changed in place: its Cols and Rows are replaced, BuildAxises
            // runs with the widget key, and the same instance is returned.
            originalSchema.Cols = cols;
            originalSchema.Rows = rows;
            originalSchema.BuildAxises(widgetKey);
            return originalSchema;
        }

        private void FillAndAdd<TList>(WidgetTableField field, Axis axis, Axis originalAxis, TList axisCollection) where TList : System.Collections.IList
        {
            Fill(originalAxis, axis);
            axis.IsPivot = field.IsPivot;
            // A pivot axis takes the field's value, formatted by the original axis, as its name;
            // other axes keep the original axis name.
            axis.Name = axis.IsPivot ? originalAxis.FormatValue(field.Value) : originalAxis.Name;
            axisCollection.Add(axis);
        }

        public IEnumerable<WidgetTableField> GetPivotFields()
        {
            return this.Where(a => a.IsPivot);
        }

        public WidgetTableField GetNonPivotById(int id)
        {
            return this.FirstOrDefault(a => !a.IsPivot && a.Field == id);
        }

        public WidgetTableField GetByNamedRange(string range)
        {
            // Tries the hashed pivot form first and the date form only when that does not match; a
            // pivot match compares the field id and the recomputed hash or Excel date of each
            // pivot field's value.
            var hashMatch = range.ThreeGroupMatchString(WidgetTableField.FIELD_PIVOT_ID_NON_DATE_REG_EX);
            if (hashMatch != null)
            {
                foreach (var pivotField in GetPivotFields())
                {
                    if (pivotField.Field == hashMatch.Item2 && pivotField.Value.ToString().Hash() == hashMatch.Item3)
                    {
                        return pivotField;
                    }
                }
            }
            else
            {
                var dateMatch = range.ThreeGroupMatchInt(WidgetTableField.FIELD_PIVOT_ID_DATE_REG_EX);
                if (dateMatch != null)
                {
                    foreach (var pivotField in GetPivotFields())
                    {
                        if (pivotField.Field == dateMatch.Item2 && pivotField.ValueTsAsExcelDate == dateMatch.Item3)
                        {
                            return pivotField;
                        }
                    }
                }
            }
            // Reached when no pivot field was found, including when a pivot form matched but no
            // field did; column names resolve to the non-pivot field with that id.
            var colMatch = range.TwoGroupMatchInt(WidgetTableField.FIELD_COL_REG_EX);
            if (colMatch != null)
            {
                return GetNonPivotById(colMatch.Item2);
            }
            return null;
        }

        public WidgetTableField GetByNamedRange(HashSet<string> ranges)
        {
            // Returns the field of the first range that resolves, in the set's enumeration order.
            foreach (var range in ranges)
            {
                var found = GetByNamedRange(range);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public void Dump()
        {
            ForEach(a => LogHelper.Info($"Field: {a.Name}, Display: {a.DisplayFormat}"));
        }
    }
}

using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using DotNetUtils;
using ExcelExtensions;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// Reads the header values of a widget axis straight from the worksheet, using workbook names.
    /// </summary>
    public class AxisDraw
    {

        public string NameRange { get; set; }
        public string WidgetEndRange { get; set; }
        public Axis Axis { get; set; }
        public Excel.Workbook Workbook { get; set; }

        /// <summary>
        /// Gets a list of unique column headers
        /// </summary>
        /// <returns></returns>
        public HashSet<string> GetUniqueCols()
        {
            Excel.Name rangeName = Workbook.Names.Item(NameRange);

            LogHelper.Info($"GetUniqueCols -> Axis {NameRange} refers to {rangeName.RefersToRange.get_Address(ReferenceStyle: Excel.XlReferenceStyle.xlA1)}");

            //First there should be the name row and then the values associated to it, so we need to skip to the first row below
            int endWidgetRange = Workbook.Names.Item(WidgetEndRange).RefersToRange.Column;
            
            var ret = new HashSet<string>();

            Excel.Range curCell = rangeName.RefersToRange;
            // An exception is logged and scanning continues with the next cell; it ends when
            // the cursor moves past the end range or cannot be moved.
            while (true)
            {
                var advanced = false;
                try
                {
                    curCell = curCell.NextCol();
                    //Break the loop if reached the end of the Widget
                    if (curCell.Column > endWidgetRange) break;
                    advanced = true;

                    var strValue = curCell.StringValue();
                    // Empty cells are skipped, and duplicate headers are collected only once.
                    if (strValue == null) continue;

                    ret.AddIfNotExists(strValue);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("GetUniqueCols");
                    if (!advanced) break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets a list of unique row headers
        /// </summary>
        /// <returns></returns>
        public HashSet<string> GetUniqueRows()
        {
            Excel.Name rangeName = Workbook.Names.Item(NameRange);

            LogHelper.Info($"GetUniqueRows -> Axis {NameRange} refers to {rangeName.RefersToRange.get_Address(ReferenceStyle: Excel.XlReferenceStyle.xlA1)}");

            //First there should be the name row and then the values associated to it, so we need to skip to the first row below
            int endWidgetRange = Workbook.Names.Item(WidgetEndRange).RefersToRange.Row;
            
            var ret = new HashSet<string>();

            Excel.Range curCell = rangeName.RefersToRange;
            while (true)
            {
                var advanced = false;
                try
                {
                    curCell = curCell.NextRow();
                    //Break the loop if reached the end of the Widget
                    if (curCell.Row > endWidgetRange) break;
                    advanced = true;

                    var strValue = curCell.StringValue();
                    if (strValue == null) continue;

                    ret.AddIfNotExists(strValue);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError("GetUniqueRows");
                    if (!advanced) break;
                }
            }

            return ret;
        }
    }
}

/*
 * Adapts Excel interop ranges for the shared report code: it yields a range's cells lazily, one at
 * a time, and returns the worksheet that owns a range.
 */
using System.Collections.Generic;
using TalveZo.DotNet.Infra.Abstracts;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.InteropWrappers
{
    public class InteropRangeWrapper : IRangeWrapper<Range, Worksheet, Range>
    {
        public IEnumerable<Range> GetCells(Range range)
        {
            foreach (Range cell in range)
            {
                yield return cell;
            }
        }

        public Worksheet GetWorksheet(Range range)
        {
            return range.Worksheet;
        }
    }
}

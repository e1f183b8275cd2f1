using System.Collections.Generic;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// What the cells of a published range held when it was published, for the agent to check
    /// against what it meant to publish: how many cells, how many empty, numeric, text and error
    /// cells, and the first values in reading order. Built from the Value2 of each area in turn
    /// (a single cell gives a scalar, a block a 1-based 2-D array; Excel gives errors as Int32).
    /// </summary>
    public class PublishValueCheck
    {
        public const int SampleSize = 10;

        public int Cells { get; set; }
        public int Empty { get; set; }
        public int Numbers { get; set; }
        public int Texts { get; set; }
        public int Errors { get; set; }
        public List<object> Sample { get; set; } = new List<object>();

        public static PublishValueCheck FromValue2(object value2)
        {
            var check = new PublishValueCheck();
            check.Add(value2);
            return check;
        }

        /// <summary>Counts the cells of one more area's Value2.</summary>
        public void Add(object value2)
        {
            if (value2 is object[,] values)
            {
                for (int r = values.GetLowerBound(0); r <= values.GetUpperBound(0); r++)
                {
                    for (int c = values.GetLowerBound(1); c <= values.GetUpperBound(1); c++)
                    {
                        AddCell(values[r, c]);
                    }
                }
            }
            else
            {
                AddCell(value2);
            }
        }

        private void AddCell(object value)
        {
            Cells++;
            if (value == null || value is string s && s.Length == 0)
            {
                Empty++;
                return;
            }
            if (value is int)
            {
                Errors++;
            }
            else if (value is string)
            {
                Texts++;
            }
            else
            {
                Numbers++;
            }
            if (Sample.Count < SampleSize)
            {
                Sample.Add(value is int ? "#ERROR" : value);
            }
        }

        /// <summary>
        /// The warnings the agent gets with the result: the check could not be read or was
        /// skipped for size, the range is all empty, or some cells hold errors.
        /// </summary>
        public static List<string> WarningsFor(PublishValueCheck check, bool failed)
        {
            var warnings = new List<string>();
            if (failed)
            {
                warnings.Add("The published range could not be read back, so its values were not checked.");
            }
            else if (check == null)
            {
                warnings.Add("The published range is too large to check its values.");
            }
            else
            {
                if (check.Cells > 0 && check.Empty == check.Cells)
                {
                    warnings.Add("The published range is empty.");
                }
                if (check.Errors > 0)
                {
                    warnings.Add($"{check.Errors} cell(s) of the published range hold errors.");
                }
            }
            return warnings;
        }
    }
}

/*
 * Wraps an Excel chart as a selected object whose name and address are both the chart's name.
 * Renaming and selecting act on the chart's parent, and Rename returns false instead of throwing.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>
    /// A selected chart, named by the chart object that holds it.
    /// </summary>
    public class SelectedChart : ISelectedObject
    {
        public SelectedChart(Chart chart)
        {
            Chart = chart;
        }

        public Chart Chart { get; }

        public string Name => Chart?.Name;

        public string Address => Name;

        public string Type => "chart";

        public bool Rename(string newName)
        {
            try
            {
                if (Chart == null || string.IsNullOrWhiteSpace(newName))
                {
                    return false;
                }
                // The new name goes to the parent object, not the chart; a blank name or any COM
                // error yields false.
                Chart.Parent.Name = newName;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Select()
        {
            Chart?.Parent?.Select();
        }
    }
}

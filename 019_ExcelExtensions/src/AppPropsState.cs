/*
 * Snapshot filled by SetSilent for ResumeFromSilent; a null property could not be read and is left
 * unrestored.
 */
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    public class AppPropsState
    {
        public bool? DisplayAlerts { get; set; }
        public bool? EnableEvents { get; set; }
        public bool? ScreenUpdating { get; set; }
        public bool? AskToUpdateLinks { get; set; }
        public XlCalculation? XlCalculation { get; set; }
    }
}

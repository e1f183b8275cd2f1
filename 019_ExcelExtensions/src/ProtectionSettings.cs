using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>A sheet's protection flags, taken by TryGetProtectionSettings and given back by TrySafeProtect.</summary>
    public class ProtectionSettings
    {
        public Protection Protection { get; set; }
        public bool ProtectionMode { get; set; }
        public bool ProtectContents { get; set; }
        public bool ProtectDrawingObjects { get; set; }
        public bool ProtectScenarios { get; set; }
    }
}

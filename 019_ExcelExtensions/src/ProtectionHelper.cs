using System;
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;
using Microsoft.Office.Interop.Excel;

namespace ExcelExtensions
{
    /// <summary>
    /// Lifts the protection of a sheet (or of every sheet of a workbook) for a change and puts it
    /// back afterwards with the same settings.
    /// </summary>
    public class ProtectionHelper
    {
        private readonly List<_Worksheet> _sheets;
        private readonly Dictionary<_Worksheet, ProtectionSettings> _lifted = new Dictionary<_Worksheet, ProtectionSettings>();

        public ProtectionHelper(_Worksheet sheet)
        {
            _sheets = new List<_Worksheet> { sheet };
        }

        public ProtectionHelper(Workbook workbook)
        {
            _sheets = workbook.Worksheets.Cast<_Worksheet>().ToList();
        }

        private static bool IsProtected(_Worksheet sh) => sh.ProtectContents || sh.ProtectDrawingObjects || sh.ProtectScenarios;

        /// <summary>Unprotects the protected sheets, keeping their settings; false when one fails.</summary>
        public bool TryUnprotect()
        {
            bool ok = true;
            foreach (var sh in _sheets.Where(s => s != null && IsProtected(s)))
            {
                try
                {
                    if (!_lifted.ContainsKey(sh))
                    {
                        _lifted[sh] = sh.TryGetProtectionSettings();
                    }

                    sh.Unprotect();
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError(nameof(TryUnprotect) + " sheet=" + sh.Name);
                    ok = false;
                }
            }

            return ok;
        }

        /// <summary>Protects again, with their own settings, the sheets this helper unprotected.</summary>
        public void TryProtect()
        {
            foreach (var lifted in _lifted.Where(l => l.Value != null))
            {
                lifted.Key.TrySafeProtect(lifted.Value);
            }

            _lifted.Clear();
        }

        /// <summary>Protects the sheets' shapes only: cells stay free to change.</summary>
        public bool TryProtectDrawingObjects()
        {
            try
            {
                foreach (var sh in _sheets.Where(s => s != null))
                {
                    sh.Protect(DrawingObjects: true, Contents: false, Scenarios: false, UserInterfaceOnly: true);
                }

                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError(nameof(TryProtectDrawingObjects));
                return false;
            }
        }
    }
}

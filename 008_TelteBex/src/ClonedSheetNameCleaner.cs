using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteBex
{
    /// <summary>
    /// Finds the sheet-scoped names a copied sheet brought along that repeat a workbook-level name.
    /// </summary>
    public static class ClonedSheetNameCleaner
    {
        /// <summary>The sheet-local names (case-insensitive) that also stand at workbook level.</summary>
        public static List<string> GetDuplicateSheetScopedNames(IEnumerable<string> workbookLevelNames, IEnumerable<string> sheetLocalNames)
        {
            var workbookNames = new HashSet<string>((workbookLevelNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);
            return (sheetLocalNames ?? Enumerable.Empty<string>()).Where(workbookNames.Contains).ToList();
        }
    }
}

using System;

namespace TelteBex.NameRanges.NameRangeCache
{
    /// <summary>
    /// Represents the unique ID of an Excel Name in a given workbook.
    /// Scope: Workbook or Worksheet.
    /// Name: normalized (trimmed) name.
    /// WorksheetName: set only when Scope == Worksheet.
    /// </summary>
    public struct NameKey : IEquatable<NameKey>
    {
        public NameScope Scope { get; }
        public string Name { get; }
        public string WorksheetName { get; }

        public NameKey(NameScope scope, string name, string worksheetName = null)
        {
            Scope = scope;
            Name = name;
            WorksheetName = worksheetName;
        }

        /// <summary>
        /// Name and WorksheetName compare without regard to case, matching Excel's case-insensitive
        /// names. Scope must also match, so a workbook name and a sheet name with the same text
        /// stay distinct.
        /// </summary>
        public bool Equals(NameKey other) =>
            Scope == other.Scope &&
            string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(WorksheetName, other.WorksheetName, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) =>
            obj is NameKey other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // The hash mixes the same fields, using the same case-insensitive comparer as
                // Equals. This keeps keys that are equal apart from case in the same dictionary
                // bucket. A null field contributes 0.
                var hash = (int)Scope;

                hash = (hash * 397) ^ (Name != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Name) : 0);
                hash = (hash * 397) ^ (WorksheetName != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(WorksheetName) : 0);

                return hash;
            }
        }
    }
}

using System.Linq;

namespace AddinMenu.MenuHandlers.DrillDown
{
    /// <summary>
    /// Builds operand sheet names short enough that a "(2)"-style counter can still be appended
    /// within Excel's 31-character limit.
    /// </summary>
    public static class DrillDownSheetNames
    {
        /// <summary>Excel's limit on sheet name length.</summary>
        public const int MaxSheetNameLength = 31;

        /// <summary>Space every candidate leaves for a "(2)"-style collision counter.</summary>
        public const int CounterReserve = 4;

        private const char Replacement = '_';

        /// <summary>Builds the sheet name for one operand: prefix plus the cleaned operand name.</summary>
        public static string ForOperand(string prefix, string operandName)
        {
            // With an empty or blank operand name the candidate is just the trimmed prefix.
            var candidate = (prefix + " " + Clean(operandName)).Trim();
            const int limit = MaxSheetNameLength - CounterReserve; // 27 chars leave room for a counter suffix
            if (candidate.Length > limit)
            {
                candidate = candidate.Substring(0, limit).TrimEnd(); // TrimEnd first: truncation can expose a space
            }
            candidate = candidate.Trim('\'').Trim(); // never name a sheet an apostrophe (reads as a quoted name)
            // If trimming left nothing, the raw prefix is returned untrimmed as the last resort.
            return candidate.Length == 0 ? prefix : candidate;
        }

        /// <summary>Scrubs the source-operand name into a legal suffix (no Excel-illegal or control chars).</summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(value.Length);
            foreach (var ch in value)
            {
                // Excel-illegal characters and all control chars (incl. tab/newline) are scrubbed by one rule.
                builder.Append(Forbidden.Contains(ch) || char.IsControl(ch) ? Replacement : ch);
            }
            // Trimming after replacement, since a name of only control chars becomes underscores
            // rather than empty.
            return builder.ToString().Trim().Trim('\'');
        }

        private static readonly char[] Forbidden = { ':', '\\', '/', '?', '*', '[', ']' };
    }
}

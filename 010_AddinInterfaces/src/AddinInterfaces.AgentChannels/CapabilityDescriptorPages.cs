using System;
using System.Collections.Generic;
using System.Globalization;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// Pages the command catalog so one response fits a worksheet cell (the agent sheet's
    /// outbox) together with the envelope that echoes the request id and the file.
    /// </summary>
    public static class CapabilityDescriptorPages
    {
        /// <summary>Most characters a cell holds.</summary>
        public const int MaxCellChars = 32767;
        private const int EnvelopeChars = 1024;
        private const int MinBudget = 256;

        public static int BudgetFor(string requestId, string filePath)
        {
            return Math.Max(MinBudget, MaxCellChars - EnvelopeChars - (requestId?.Length ?? 0) - (filePath?.Length ?? 0));
        }

        /// <summary>
        /// The commands from the cursor on (an index into the catalog, absent or bad = 0)
        /// while their text fits the budget; nextCursor is where the next page starts.
        /// </summary>
        public static object Respond(CapabilityDescriptor descriptor, string cursor, int budget)
        {
            var all = descriptor?.Commands ?? new List<string>();
            int start = int.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) && c >= 0 ? Math.Min(c, all.Count) : 0;
            var page = new List<string>();
            int used = 0;
            int i = start;
            for (; i < all.Count; i++)
            {
                int cost = all[i].Length + 3;
                if (page.Count > 0 && used + cost > budget)
                    break;
                page.Add(all[i]);
                used += cost;
            }
            return new
            {
                schemaVersion = descriptor?.SchemaVersion,
                addinVersion = descriptor?.AddinVersion,
                commands = page,
                cursor = start,
                nextCursor = i < all.Count ? (int?)i : null,
                total = all.Count
            };
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// Scan states of the table templates, by template id.
    /// </summary>
    public class TableTemplatesStatuses : Dictionary<string, TableTemplateStatus>
    {
        /// <summary>
        /// The templates still scanning (progress below 100), least advanced first, ties in
        /// ordinal key order.
        /// </summary>
        public IEnumerable<KeyValuePair<string, TableTemplateStatus>> Scanning =>
            this.Where(kv => kv.Value != null && (kv.Value.ScanProgress ?? 0) < 100)
                .OrderBy(kv => kv.Value.ScanProgress ?? 0)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal);

        /// <summary>
        /// The least advanced scanning template, or null when nothing is scanning.
        /// </summary>
        public KeyValuePair<string, TableTemplateStatus>? LowestScanning =>
            Scanning.Select(kv => (KeyValuePair<string, TableTemplateStatus>?)kv).FirstOrDefault();

        /// <summary>
        /// What the ribbon shows, as text: it changes exactly when the scanning set or a progress changes.
        /// </summary>
        /// <summary>
        /// The entries whose scan progress is absent, negative or above 100: the ribbon cannot show them.
        /// </summary>
        public int MalformedCount => Values.Count(v => v?.ScanProgress == null || v.ScanProgress < 0 || v.ScanProgress > 100);

        /// <summary>
        /// Malformed entries are worth a warning (when the scan indication is on) only when some
        /// came and their number differs from the last poll's, so a steady count warns once.
        /// </summary>
        public static bool ShouldWarnMalformed(bool scanIndicationOn, int malformedNow, int malformedBefore)
            => scanIndicationOn && malformedNow > 0 && malformedNow != malformedBefore;

        public string DisplaySignature =>
            string.Join(";", Scanning.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + ":" + (kv.Value.ScanProgress ?? 0)));
    }
}

using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DotNetUtils;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.AgentChannels
{
    /// <summary>
    /// Lays out the workbook-local file-channel control sheet ('__dr_agent'):
    ///
    ///   A1  meta     : the schema version stamp ("1.0")
    ///   A2..A257     : dr_agent_inbox   (the agent's writes, one JSON request/operation per cell)
    ///   B2..B257     : dr_agent_outbox  (one-shot replies / snapshots / log lines, per request)
    ///   C2..C257     : dr_agent_status  (the operation's status, per request)
    ///   E1           : dr_agent_next    (the next_request_id high-water mark, starts at 2)
    ///   F1           : dr_agent_seq     (the producer-endpoint monotonic sequence)
    ///   G1           : dr_agent_cancel_seq (the cancel counter)
    ///   H1           : dr_agent_listener_heartbeat (the listener's heartbeat)
    ///
    /// The sheet is kept very hidden.
    /// </summary>
    public class AgentControlSheet : IAgentControlSheet
    {
        private const string SHEET_NAME = "__dr_agent";
        private const string NAME_META = "dr_agent_meta";
        private const string NAME_NEXT = "dr_agent_next";
        private const string NAME_SEQ = "dr_agent_seq";
        private const string NAME_CANCEL_SEQ = "dr_agent_cancel_seq";
        private const string NAME_LISTENER_HEARTBEAT = "dr_agent_listener_heartbeat";
        private const string NAME_INBOX = "dr_agent_inbox";
        private const string NAME_OUTBOX = "dr_agent_outbox";
        private const string NAME_STATUS = "dr_agent_status";
        private const string SCHEMA_VERSION = "1.0";
        private const string STATUS_DONE = "done";
        private const string STATUS_FAILED = "failed";
        private const string STATUS_CANCELLED = "cancelled";
        private const int INBOX_ROWS = 256;
        private const int HIGH_WATER_MARK = 2;

        public void Ensure(Excel.Workbook wb)
        {
            if (wb == null) return;
            try
            {
                Excel.Worksheet sheet = FindSheet(wb);
                if (sheet == null)
                {
                    return;
                }
                // A sheet of this name that holds unrelated content is left untouched: it is not
                // hidden, renamed or overwritten.
                if (!IsBareOrBridgeSheet(sheet)) return;

                HideSheet(sheet);
                LayOut(wb, sheet);
                // Compaction runs only here and not in EnsureLayout, so rows of requests that are
                // still in flight survive the per-operation layout checks.
                CompactInbox(sheet);
            }
            catch (Exception e)
            {
                LogHelper.Warn("AgentControlSheet.Ensure failed for '" + (wb != null ? wb.Name : null) + "': " + e.Message);
            }
        }

        public bool EnsureLayout(Excel.Workbook wb)
        {
            if (wb == null) return false;
            try
            {
                Excel.Worksheet sheet = FindSheet(wb);
                if (sheet == null) return false;
                if (!IsBareOrBridgeSheet(sheet)) return false;
                // The operator may have unhidden the claimed bare sheet. Re-hide before every
                // channel operation.
                HideSheet(sheet);
                LayOut(wb, sheet);
            }
            catch (Exception e)
            {
                LogHelper.Debug("AgentControlSheet.EnsureLayout failed: " + e.GetType().Name);
            }
            // Returns true even when the layout step threw, as long as the sheet was found and
            // claimed first.
            return true;
        }

        /// <summary>
        /// Writes this layout's named ranges and schema-version stamp onto the control sheet.
        /// </summary>
        private static void LayOut(Excel.Workbook wb, Excel.Worksheet sheet)
        {
            EnsureNamedRanges(wb, sheet);
            WriteSchemaVersion(sheet);
        }

        /// <summary>
        /// True when this is a sheet the control sheet may claim and re-lay-out in place: A1 holds
        /// a schema stamp, or the sheet's used range holds no content at all.
        /// </summary>
        private static bool IsBareOrBridgeSheet(Excel.Worksheet sheet)
        {
            // A stamped A1 marks a sheet this class laid out before, even though its rows now hold
            // traffic.
            if (HasSchemaStamp(sheet.Range["A1"].Value2)) return true;

            object used = sheet.UsedRange.Value2;
            // Value2 of an entirely blank used range (a single empty cell) is null.
            if (used == null) return true;
            object[,] rows = used as object[,];
            // A single non-empty cell comes back as a scalar rather than an array, so the sheet
            // holds content and is not claimed.
            if (rows == null) return false;
            foreach (object cell in rows)
            {
                if (cell != null) return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the inbox, outbox and status cells of every issued row, up to the dr_agent_next
        /// high-water mark, whose status is not terminal (done, failed or cancelled).
        /// </summary>
        private static void CompactInbox(Excel.Worksheet sheet)
        {
            object nextValue = sheet.Range[NAME_NEXT].Value2;
            // A counter that is missing or not numeric counts as 2, the first request row, so
            // nothing is compacted.
            int next = nextValue is double d ? (int)d : (nextValue is int i ? i : 2);
            // Only issued rows are scanned, and never past the last inbox row: next = 300 gives
            // cap = 258, so rows 2..257.
            int cap = Math.Min(next, 2 + INBOX_ROWS);
            // next = 2 means no request has been issued yet, so there is nothing to clear.
            if (cap <= 2) return;

            int capRows = cap - 2;
            // Reads columns A..C of the issued rows in one call; Value2 of a multi-cell block is a
            // 1-based object[,].
            Excel.Range block = sheet.Range[(Excel.Range)sheet.Cells[2, 1], (Excel.Range)sheet.Cells[cap - 1, 3]];
            object[,] cells = block.Value2 as object[,];
            if (cells == null) return;
            for (int index = 0; index < capRows; index++)
            {
                // Column 3 of the block is the status column C; a missing or non-text status
                // counts as unfinished.
                string status = cells[index + 1, 3] as string;
                if (status == STATUS_DONE || status == STATUS_FAILED || status == STATUS_CANCELLED) continue;
                int row = 2 + index;
                for (int col = 1; col <= 3; col++)
                {
                    // Only non-empty cells are written, which saves a COM call for each cell that
                    // is already blank.
                    if (cells[index + 1, col] != null) sheet.Cells[row, col].Value2 = null;
                }
            }
        }

        public bool? Exists(Excel.Workbook wb)
        {
            // A null workbook is reported as a definite "absent" rather than unknown.
            if (wb == null) return false;
            try
            {
                return FindSheet(wb) != null;
            }
            catch (Exception e)
            {
                // A read failure does not mean the control sheet is gone; report it as unknown.
                LogHelper.Debug("AgentControlSheet.Exists could not read the sheets of '" + (wb != null ? wb.Name : null) + "': " + e.GetType().Name);
                return null;
            }
        }

        private static Excel.Worksheet FindSheet(Excel.Workbook wb)
        {
            foreach (Excel.Worksheet sheet in wb.Worksheets)
            {
                // Matched case-insensitively, as Excel sheet names are.
                if (string.Equals(sheet.Name, SHEET_NAME, StringComparison.OrdinalIgnoreCase)) return sheet;
            }
            return null;
        }

        private static void HideSheet(Excel.Worksheet sheet)
        {
            if (sheet.Visible != Excel.XlSheetVisibility.xlSheetVeryHidden)
            {
                sheet.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
            }
        }

        /// <summary>Defines or repairs every named range of the current schema and seeds the empty counters.</summary>
        private static void EnsureNamedRanges(Excel.Workbook wb, Excel.Worksheet sheet)
        {
            string sheetName = sheet.Name;
            // The sheet name is quoted so that the leading underscores and any other character
            // stay valid in the reference.
            DefineName(wb, NAME_META, "='" + sheetName + "'!$A$1");
            DefineName(wb, NAME_NEXT, "='" + sheetName + "'!$E$1");
            DefineName(wb, NAME_SEQ, "='" + sheetName + "'!$F$1");
            DefineName(wb, NAME_CANCEL_SEQ, "='" + sheetName + "'!$G$1");
            DefineName(wb, NAME_LISTENER_HEARTBEAT, "='" + sheetName + "'!$H$1");
            // 1 + INBOX_ROWS gives a last row of 257, so each column covers rows 2..257, which is
            // 256 cells.
            DefineName(wb, NAME_INBOX, string.Format("='{0}'!$A$2:$A${1}", sheetName, 1 + INBOX_ROWS));
            DefineName(wb, NAME_OUTBOX, string.Format("='{0}'!$B$2:$B${1}", sheetName, 1 + INBOX_ROWS));
            DefineName(wb, NAME_STATUS, string.Format("='{0}'!$C$2:$C${1}", sheetName, 1 + INBOX_ROWS));

            Excel.Range nextCell = sheet.Range[NAME_NEXT];
            // Counters are seeded only when empty; an existing value is kept, so a re-run never
            // rewinds the request id or the sequences.
            if (nextCell.Value2 == null) nextCell.Value2 = HIGH_WATER_MARK;
            Excel.Range seqCell = sheet.Range[NAME_SEQ];
            if (seqCell.Value2 == null) seqCell.Value2 = 0;
            Excel.Range cancelSeqCell = sheet.Range[NAME_CANCEL_SEQ];
            if (cancelSeqCell.Value2 == null) cancelSeqCell.Value2 = 0;
        }

        /// <summary>
        /// Points the named range at the layout's cell, repairing a definition that points
        /// elsewhere.
        /// </summary>
        private static void DefineName(Excel.Workbook wb, string name, string refersTo)
        {
            // A missing name raises a COMException.
            Excel.Name existing = null;
            try
            {
                // Names.Item takes the name as its first (Index) argument.
                existing = wb.Names.Item(name);
            }
            catch (COMException)
            {
            }
            catch (Exception e)
            {
                LogHelper.Warn("AgentControlSheet: could not look up '" + name + "', left as is: " + e.Message);
                return;
            }

            if (existing == null)
            {
                wb.Names.Add(name, refersTo, false);
                return;
            }
            string current = existing.RefersTo as string;
            if (RefersToSameRange(current, refersTo)) return;
            try
            {
                // Retargeting the existing name keeps it in place; delete-and-add is the fallback
                // when Excel rejects the assignment.
                existing.RefersTo = refersTo;
            }
            catch (COMException)
            {
                try
                {
                    existing.Delete();
                }
                catch (COMException)
                {
                }
                // Runs even when Delete failed; if the old name still exists, Add may raise, and
                // Ensure or EnsureLayout then catch and log that.
                wb.Names.Add(name, refersTo, false);
            }
        }

        // RefersTo comes back quoted ('Sheet'!$A$1) or bare (Sheet!$A$1), so compare with the
        // wrapping quotes of a sheet-name qualifier removed.
        private static bool RefersToSameRange(string current, string wanted)
        {
            return current != null && string.Equals(Unquoted(current), Unquoted(wanted), StringComparison.OrdinalIgnoreCase);
        }

        private static string Unquoted(string refersTo)
        {
            // Only a reference whose sheet part is quoted needs rewriting; a bare reference is
            // compared as it stands.
            if (!refersTo.StartsWith("='", StringComparison.Ordinal)) return refersTo;
            int quoteEnd = refersTo.IndexOf("'!", 2, StringComparison.Ordinal);
            if (quoteEnd < 0) return refersTo;
            // Doubled quotes inside the name stand for one quote: "='O''Brien'!$A$1" becomes
            // "=O'Brien!$A$1".
            return "=" + refersTo.Substring(2, quoteEnd - 2).Replace("''", "'") + refersTo.Substring(quoteEnd + 1);
        }

        /// <summary>
        /// Stamps the schema version, unless dr_agent_meta already holds a stamp.
        /// </summary>
        private static void WriteSchemaVersion(Excel.Worksheet sheet)
        {
            Excel.Range metaCell = sheet.Range[NAME_META];
            object value = metaCell.Value2;
            if (HasSchemaStamp(value))
            {
                // A stamp of a different version is never overwritten, so a sheet laid out by
                // another schema keeps its marker.
                if (!IsCurrentSchemaVersion(value))
                {
                    LogHelper.Info(string.Format("AgentControlSheet: dr_agent_meta holds another schema version ({0}); left as is", value));
                }
                return;
            }
            metaCell.Value2 = SCHEMA_VERSION;
        }

        /// <summary>A1's version stamp: bare version text ('1.0') or a JSON meta object.</summary>
        private static bool HasSchemaStamp(object value)
        {
            return SchemaVersionOf(value) != null;
        }

        private static bool IsCurrentSchemaVersion(object value)
        {
            string found = SchemaVersionOf(value);
            decimal foundVersion, currentVersion;
            // Numeric, not literal: "1" is the same schema version as "1.0".
            return found != null &&
                decimal.TryParse(found, NumberStyles.Float, CultureInfo.InvariantCulture, out foundVersion) &&
                decimal.TryParse(SCHEMA_VERSION, NumberStyles.Float, CultureInfo.InvariantCulture, out currentVersion) &&
                foundVersion == currentVersion;
        }

        /// <summary>
        /// Dotted-decimal version text ('1', '1.0', '1.0.5'); any other text is not a stamp.
        /// </summary>
        private static readonly Regex VersionText = new Regex(@"^\d+(\.\d+)*$", RegexOptions.CultureInvariant);

        /// <summary>The schema version a stamp holds - as text - or null when there is none.</summary>
        private static string SchemaVersionOf(object value)
        {
            // Excel may store the typed text 1.0 as the number 1, which reads back as "1";
            // IsCurrentSchemaVersion still matches it numerically.
            if (value is double version) return version.ToString(CultureInfo.InvariantCulture);
            string text = value as string;
            if (text == null) return null;
            text = text.Trim();
            // Version text is accepted after trimming surrounding whitespace; text such as "v1" or
            // "1.0-beta" is not a stamp.
            if (VersionText.IsMatch(text)) return text;
            // Otherwise only a JSON object whose schemaVersion is a number or version text
            // carries a stamp.
            if (!text.StartsWith("{", StringComparison.Ordinal)) return null;
            Newtonsoft.Json.Linq.JToken parsed;
            try
            {
                parsed = Newtonsoft.Json.Linq.JToken.Parse(text);
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return null;
            }
            // Any valid JSON that is not an object, or an object without schemaVersion, carries no
            // stamp.
            if (!(parsed is Newtonsoft.Json.Linq.JObject obj && obj["schemaVersion"] is Newtonsoft.Json.Linq.JToken schema))
                return null;
            switch (schema.Type)
            {
                case Newtonsoft.Json.Linq.JTokenType.Integer:
                case Newtonsoft.Json.Linq.JTokenType.Float:
                    // Convert.ToString with the invariant culture keeps the dot as the decimal
                    // separator whatever the user's locale.
                    return Convert.ToString(((Newtonsoft.Json.Linq.JValue)schema).Value, CultureInfo.InvariantCulture);
                case Newtonsoft.Json.Linq.JTokenType.String:
                    // A string schemaVersion must itself be dotted-decimal text; anything else is
                    // treated as no stamp.
                    return VersionText.IsMatch((string)schema) ? (string)schema : null;
                default:
                    return null;
            }
        }
    }
}

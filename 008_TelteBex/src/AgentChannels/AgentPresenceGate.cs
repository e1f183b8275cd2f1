using DotNetUtils;
using AddinInterfaces.AgentChannels;
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.AgentChannels
{
    /// <summary>The per-workbook yes/no gate: would a write against this workbook collide with other
    /// users who have it open? A failed or unknown presence check allows; only a StaleReadDetected
    /// answer denies. Failures and unknown answers are latched per workbook, so each is logged once
    /// rather than on every call.
    /// </summary>
    public sealed class AgentPresenceGate
    {
        /// <summary>Backstop for the two latch sets: bounded by distinct workbooks touched, and a
        /// session touches few — clear rather than grow without limit on a pathological churn.</summary>
        private const int MaxTrackedWorkbooks = 256;
        /// <summary>Key fallback for a workbook whose Name read itself throws (a COM call can throw on
        /// a dying workbook).</summary>
        private const string UnnamedKey = "<unnamed>";
        private readonly IAgentPresenceSource _presence;
        /// <summary>
        /// Both latch sets compare keys case-insensitively, so a full name differing only in letter
        /// case shares one latch entry.
        /// </summary>
        private readonly HashSet<string> _presenceFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _presenceUnknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public AgentPresenceGate(IAgentPresenceSource presence)
        {
            _presence = presence ?? throw new ArgumentNullException(nameof(presence));
        }

        /// <summary>The yes/no check for a workbook: is it open elsewhere by other users?</summary>
        public AgentWorkbookVerdict Evaluate(Excel.Workbook wb)
        {
            if (wb == null)
                return AgentWorkbookVerdict.Allowed; // no workbook to gate — nothing to block behind

            // Declared outside the try so the catch can still key the failure latch when the
            // FullName read itself throws; key stays null then and SafeName supplies it.
            string key = null;
            try
            {
                key = wb.FullName;
                AgentPresenceResult presence = _presence.GetPresence(key);
                string latchKey = key ?? SafeName(wb);
                // Any successful call to the source clears the failure latch, so a later failure
                // for the same workbook is logged again.
                if (_presenceFailed.Remove(latchKey))
                    LogHelper.Info("AgentPresenceGate: presence recovered");
                if (presence != null && presence.State == AgentPresenceState.StaleReadDetected)
                {
                    // A definite answer ends the unknown episode; a later Unknown will log once
                    // more.
                    _presenceUnknown.Remove(latchKey);
                    return AgentWorkbookVerdict.InUse(presence.OtherUserDisplayNames);
                }

                if (presence == null || presence.State == AgentPresenceState.Unknown)
                {
                    // No answer or an unknown answer — allow, logging once per workbook.
                    if (Latch(_presenceUnknown, latchKey))
                        LogHelper.Info("AgentPresenceGate: presence unknown for a workbook (untracked or no snapshot); allowing");
                    return AgentWorkbookVerdict.Allowed;
                }

                // Any other state is a definite non-stale answer: clear the unknown latch and
                // allow.
                _presenceUnknown.Remove(latchKey);
                return AgentWorkbookVerdict.Allowed;
            }
            catch (Exception ex)
            {
                // Presence unavailable — allow, logging once per workbook.
                if (Latch(_presenceFailed, key ?? SafeName(wb)))
                    LogHelper.Warn($"AgentPresenceGate: presence unavailable ({ex.GetType().Name}); allowing");
                return AgentWorkbookVerdict.Allowed;
            }
        }

        /// <summary>Whether the presence check failed for this workbook key.</summary>
        internal bool IsFailureLatched(string workbookKey) => _presenceFailed.Contains(workbookKey);

        /// <summary>Whether this workbook key's check read Unknown.</summary>
        internal bool IsUnknownLatched(string workbookKey) => _presenceUnknown.Contains(workbookKey);

        /// <summary>Latches the key in the set; true when it was not latched before.</summary>
        private static bool Latch(HashSet<string> latched, string key)
        {
            // At 256 entries the whole set is dropped, so workbooks already latched may log their
            // failure or unknown message one more time.
            if (latched.Count >= MaxTrackedWorkbooks)
                latched.Clear();
            return latched.Add(key);
        }

        /// <summary>Key fallback when the full name is missing, with its own fallback when the name
        /// read itself throws.</summary>
        private static string SafeName(Excel.Workbook wb)
        {
            // Two workbooks without readable names share the "<unnamed>" key and thus one latch.
            try { return wb.Name ?? UnnamedKey; }
            catch { return UnnamedKey; }
        }

    }
}

/*
 * Keeps one process-wide registry of Excel-DNA custom task panes, keyed by file path plus pane
 * name and compared without regard to case. GetOrCreateCTP builds a pane once per key, shows it
 * docked on the right, hooks its events and stores it. The toggle, show/hide and get methods later
 * look it up by the same key and return null when there is none. When a file is renamed,
 * ChangeKeysForFile re-keys its panes to the new name. CloseForFile deletes a file's panes and
 * drops them from the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using ExcelDna.Integration.CustomUI;

namespace TelteBex.CustomTaskPane
{
    /// <summary>
    /// Identity of a pane in the registry. FileName and PaneName are both compared
    /// case-insensitively, so "Book1.xlsx" and "BOOK1.XLSX" name the same entry.
    /// </summary>
    class Key
    {
        public string FileName { get; set; }
        public string PaneName { get; set; }

        public override int GetHashCode()
        {
            // The hash ignores case, matching Equals.
            return (FileName?.ToUpperInvariant(), PaneName?.ToUpperInvariant()).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Key);
        }

        /// <summary>
        /// Two null keys are equal, and a null and a non-null key are not. Otherwise equality is
        /// delegated to the instance Equals.
        /// </summary>
        public static bool operator ==(Key x, Key y)
        {
            if (ReferenceEquals(x, null))
            {
                if (ReferenceEquals(y, null))
                {
                    return true;
                }

                return false;
            }
            
            return x.Equals(y);
        }

        public bool Equals(Key p)
        {
            if (ReferenceEquals(p, null))
            {
                return false;
            }

            // Optimization for a common success case.  
            if (ReferenceEquals(this, p))
            {
                return true;
            }

            // An instance of a derived type never equals a plain Key, even with the same names.
            if (GetType() != p.GetType())
            {
                return false;
            }

            return StringUtils.CmpNoCase(PaneName, p.PaneName) && StringUtils.CmpNoCase(FileName, p.FileName);
        }

        public static bool operator !=(Key x, Key y) => !(x == y);
    }
    static class CTPManager
    {
        /// <summary>
        /// Shared by all callers for the life of the process. Entries leave only through
        /// CloseForFile or ChangeKeysForFile.
        /// </summary>
        private static readonly Dictionary<Key, ExcelDna.Integration.CustomUI.CustomTaskPane> _ctps = new Dictionary<Key, ExcelDna.Integration.CustomUI.CustomTaskPane>();

        private static Key Key(ICallContext context, string name)
        {
            return Key(context.FilePath, name);
        }
        private static Key Key(string file, string name)
        {
            return new Key() { FileName = file, PaneName = name };
        }

        /// <summary>
        /// Flips the stored pane's visibility and returns the pane, or returns null when nothing is
        /// registered for this file and name.
        /// </summary>
        public static object ToggleShowHideCTP(ICallContext context, string name)
        {
            var key = Key(context, name);
            if (_ctps.ContainsKey(key))
            {
                var pane = _ctps[key] as ExcelDna.Integration.CustomUI.CustomTaskPane;
                pane.Visible = !pane.Visible;
                return pane;
            }

            return null;
        }

        public static void CloseForFile(string file)
        {
            // The matching keys are copied into a list first, because removing entries while
            // enumerating the dictionary's Keys would throw.
            var keys = _ctps.Keys.Where(f => StringUtils.CmpNoCase(f.FileName, file)).ToList();
            foreach (var key in keys)
            {
                try
                {
                    var ctp = _ctps[key] as ExcelDna.Integration.CustomUI.CustomTaskPane;
                    ctp.Delete();
                    // The entry is removed only after Delete succeeds. If Delete throws, the key
                    // stays registered and the failure is only logged.
                    _ctps.Remove(key);
                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"Delete pane with file={key.FileName} pane={key.PaneName}");

                }
            }
        }

        public static void ChangeKeysForFile(string oldFileName, string newFileName)
        {
            var keys = _ctps.Keys.Where(f => StringUtils.CmpNoCase(f.FileName, oldFileName)).ToList();
            foreach (var key in keys)
            {
                try
                {
                    var ctp = _ctps[key];
                    // The old entry is removed before the new one is added. If a pane is already
                    // registered under the new file name, Add throws and the exception is logged
                    // after the removal has happened.
                    _ctps.Remove(key);
                    var newKey = new Key() {PaneName = key.PaneName, FileName = newFileName};
                    _ctps.Add(newKey, ctp);

                }
                catch (Exception ex)
                {
                    ex.LogExceptionError($"Change pane key with file={key.FileName} pane={key.PaneName}");

                }
            }
        }

        /// <summary>
        /// Unlike the toggle, this sets visibility to the given value and creates nothing when the
        /// key is absent.
        /// </summary>
        public static object ShowHideIfExist(string file, string name, bool show)
        {
            var key = Key(file, name);
            if (_ctps.ContainsKey(key))
            {
                var pane = _ctps[key] as ExcelDna.Integration.CustomUI.CustomTaskPane;
                pane.Visible = show;
                return pane;
            }

            return null;
        }

        public static object ShowHideIfExist(ICallContext context, string name, bool show)
        {
            return ShowHideIfExist(context.FilePath, name, show);
        }

        public static object GetCTP(ICallContext context, string name)
        {
            var key = Key(context, name);
            if (!_ctps.ContainsKey(key))
            {
                return null;
            }

            return _ctps[key];
        }

        /// <summary>
        /// Creates the pane only on the first call for a key. Later calls return the stored pane
        /// and ignore the title and control passed in.
        /// </summary>
        public static object GetOrCreateCTP(ICallContext context, string name, string title , object control)
        {
            var key = Key(context, name);
            if (!_ctps.ContainsKey(key))
            {
                int? width = null;
                // scale by 100% / 125% / 150% / 200%:
                var ucp = control as System.Windows.Forms.UserControl;
                if (ucp != null)
                {
                    // The width is scaled by the Windows scaling factor and truncated by the int
                    // cast, e.g. 301 px at 1.25 gives 376.25, stored as 376. Controls that are not
                    // UserControls keep the default width.
                    width = (int)((decimal)ucp.Width * Talvezo.DotNet.WinUtils.SystemUtils.GetWindowsScalingFactor());
                }

                var pane = CustomTaskPaneFactory.CreateCustomTaskPane(control, title);
                if (width.HasValue)
                    pane.Width = width.Value;

                pane.Visible = true;
                pane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                pane.VisibleStateChange += Ctp_VisibleStateChange;
                pane.DockPositionStateChange += Ctp_DockPositionStateChange;

                _ctps.Add(key, pane);
            }

            return _ctps[key];

        }

        /// <summary>
        /// Subscribed alongside the visibility handler but does nothing.
        /// </summary>
        private static void Ctp_DockPositionStateChange(
            ExcelDna.Integration.CustomUI.CustomTaskPane CustomTaskPaneInst)
        {
        }

        private static void Ctp_VisibleStateChange(ExcelDna.Integration.CustomUI.CustomTaskPane CustomTaskPaneInst)
        {
            // Mirrors the pane's visibility onto its content when the content is a WinForms
            // UserControl. Other content types are left unchanged.
            if ((CustomTaskPaneInst.ContentControl as System.Windows.Forms.UserControl) is var ucp1 && ucp1 != null)
            {
                ucp1.Visible = CustomTaskPaneInst.Visible;
            }
        }
    }
}

/*
 * Keeps, per file and sheet, the set of cell addresses marked for graphical highlight, all held in
 * one GraphicHighlightFileStorage instance. Init must run after GlobalEvents is assigned, and from
 * then on a logout empties the whole store. Lookups answer false when the file or sheet has no
 * entry.
 */
using System;
using System.Collections.Generic;
using DotNetUtils;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;

namespace AddinManagers.Managers
{
    /// <summary>
    /// Stores the cells marked for graphical highlight, per file and sheet
    /// </summary>
    public class GraphicHighlightStorage : IGraphicHighlight
    {
        public IGlobalEventsSubscriber GlobalEvents { get; set; }

        /// <summary>
        /// GlobalEvents must be assigned before this call, or the subscription throws a
        /// NullReferenceException.
        /// </summary>
        public void Init()
        {
            GlobalEvents.LoginStatusChanged += GlobalEvents_LoginStatusChanged;
        }

        private void GlobalEvents_LoginStatusChanged(bool isLogged)
        {
            if (!isLogged)
            {
                _highlightStorage.Clear();
            }
        }
        
        public bool IsForGraphicalHighlight(string file, string sheet, string address)
        {
            var storage = _highlightStorage.Get(file, sheet);
            // A missing file or sheet entry, or one with a null address set, means no highlight.
            if (storage?.Addresses == null)
            {
                return false;
            }
            return storage.Addresses.Contains(address);
        }

        public void ClearGraphicalHighlight(string file, string sheet)
        {
            var fStore = _highlightStorage.GetForFile(file);
            // An unknown file is a no-op, and the file's other sheets keep their addresses.
            fStore?.RemoveForSheet(sheet);
        }

        public void AddCellsForGraphicalHighlight(string file, string sheet, HashSet<string> addresses)
        {
            _highlightStorage.AddOrUpdate(file,sheet,addresses);
        }
        private readonly GraphicHighlightFileStorage _highlightStorage = new GraphicHighlightFileStorage();
    }
}

/*
 * Tracks, per file and sheet, the cell addresses that should be drawn with a graphical highlight,
 * delegating storage to GraphicHighlightFileStorage and wiping it when the user logs out.
 * GlobalEvents must be set before Init subscribes to it.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using System.Collections.Generic;

namespace AddinManagers.Managers
{
    public class GraphicHighlightStorage : IGraphicHighlight
    {
        public IGlobalEventsSubscriber GlobalEvents { get; set; }

        private readonly GraphicHighlightFileStorage _highlightStorage = new GraphicHighlightFileStorage();


        public void Init()
        {
            GlobalEvents.LoginStatusChanged += GlobalEvents_LoginStatusChanged;
        }

        private void GlobalEvents_LoginStatusChanged(bool isLogged)
        {
            // Logging in leaves stored highlights untouched; only a logout clears them.
            if (!isLogged)
            {
                _highlightStorage.Clear();
            }
        }

        public bool IsForGraphicalHighlight(string file, string sheet, string address)
        {   
            var addresses = _highlightStorage.Get(file, sheet);

            // A sheet with no entry, or an entry without an address set, counts as not
            // highlighted.
            if (addresses?.Addresses == null)
            {
                return false;
            }

            return addresses.Addresses.Contains(address);
        }


        public void ClearGraphicalHighlight(string file, string sheet)
        {
            var storageForFile = _highlightStorage.GetForFile(file);
            // Does nothing when nothing is stored for the file.
            storageForFile?.RemoveForSheet(sheet);
        }

        public void AddCellsForGraphicalHighlight(string file, string sheet, HashSet<string> addresses)
        {
            _highlightStorage.AddOrUpdate(file, sheet, addresses);
        }
    }
}

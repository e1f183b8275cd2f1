using System.Collections.Generic;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The desktop app's command that shows the tables being scanned and their progress.</summary>
    public class ScanProgressModel : ElectronModel
    {
        public ScanProgressModel() { }

        public ScanProgressModel(string guid) : base(guid) { }

        public List<ScanProgressTable> Tables { get; set; }
        public string ViewDetailsUrl { get; set; }
    }
}

using System.Collections.Generic;
using SyncInterfaces.Models;

namespace SyncInterfaces.Interfaces {
    /// <summary>
    /// The files whose last sync did not succeed, newest last.
    /// </summary>
    public interface ISyncReports {
        List<FileReport> SyncedFilesReport { get; set; }
    }
}

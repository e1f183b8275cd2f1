/*
 * One scanned table's id, name and progress, as the scan progress command lists them.
 */
namespace AddinInterfaces.Models.Electron
{
    /// <summary>One table being scanned.</summary>
    public class ScanProgressTable
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Progress { get; set; }
    }
}

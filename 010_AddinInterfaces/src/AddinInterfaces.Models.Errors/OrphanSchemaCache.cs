using System.Collections.Concurrent;

namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// The function schemas known to be deleted on the server, per workbook path and then per widget key,
    /// so their cells can be reported without asking the server again.
    /// </summary>
    public static class OrphanSchemaCache
    {
        public static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DeletedSchemaInfo>> KnownDeletedSchemas =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, DeletedSchemaInfo>>();
    }
}

/*
 * Holds two shared string keys, one for file GUIDs and one for version GUIDs.
 */
namespace AddinInterfaces.Models
{
    public static class ExcelProperties
    {
        public static string DR_FILE_GUID_PROP = "dr_document_master";
        public static string DR_VERSION_GUID_PROP = "dr_document";
    }
}

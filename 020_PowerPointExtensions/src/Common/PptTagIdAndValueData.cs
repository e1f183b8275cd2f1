/*
 * Holds a tag name and integer id parsed from a "tag:id" string.
 */
namespace PowerPointExtensions.Common
{
    public class PptTagIdAndValueData
    {
        public int Id { get; set; }
        public string Tag { get; set; }
    }
}

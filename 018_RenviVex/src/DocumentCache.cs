/*
 * Pairs a document path with an integer last-version id; holds no behavior.
 */
namespace RenviVex
{
    public class DocumentCache
    {
        public string Path { get; set; }

        public int LastVersionId { get; set; }
    }
}

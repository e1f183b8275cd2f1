using System.Runtime.Serialization;
using SyncInterfaces.Interfaces;

namespace SyncInterfaces.Models
{
    /// <summary>
    /// The server's answer when a file is created, uploaded or looked up: the document and the
    /// version the local file stands for.
    /// </summary>
    [DataContract]
    public class CreateDocumentResponse : ISafeJsonValues
    {
        [DataMember(Name = "document")]
        public Document document { get; set; }

        [DataMember(Name = "document_version")]
        public DocumentVersion document_version { get; set; }

        public virtual void DoDecode()
        {
        }

        /// <summary>An answer without tags reads as one with none, so its readers need no null checks.</summary>
        public void InitTags()
        {
            if (document_version != null && document_version.tags == null) document_version.tags = new TagsValues();
            if (document != null && document.tags_config == null) document.tags_config = new TagConfs();
        }

        /// <summary>
        /// The document's id, 0 when the answer has none.
        /// </summary>
        public int GetSafeDocumentId() => document?.id ?? 0;

        /// <summary>
        /// The version's id, 0 when the answer has none (the server refused the upload).
        /// </summary>
        public int GetSafeDocumentVersionId() => document_version?.id ?? 0;

        public void DumpStats() => DotNetUtils.LogHelper.Info($"Document id={GetSafeDocumentId()}, version id={GetSafeDocumentVersionId()}");
    }
}

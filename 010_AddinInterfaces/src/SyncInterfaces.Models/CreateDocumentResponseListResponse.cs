using System.Collections.Generic;

namespace SyncInterfaces.Models
{
    /// <summary>The documents the server found for a lookup by name or location.</summary>
    public class CreateDocumentResponseListResponse
    {
        public List<CreateDocumentResponse> documents { get; set; } = new List<CreateDocumentResponse>();

        public void DoDecode() => documents?.ForEach(d => d?.DoDecode());
    }
}

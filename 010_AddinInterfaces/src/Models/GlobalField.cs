/*
 * Models global fields by id and optional template id. A list of them can collect the template ids
 * and field ids of those entries that have a template.
 */
using SyncInterfaces.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace AddinInterfaces.Models
{
    [DataContract]
    public class GlobalField : ISafeJsonValues
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }
        [DataMember(Name = "template_id")]
        public int? TemplateId { get; set; }

        public void DoDecode()
        {
            
        }
    }

    [DataContract]
    public class GlobalFieldList : List<GlobalField>
    {
        public List<int> AllTemplateIds
        {
            get
            {
                // Entries without a TemplateId are skipped in both lists. AllTemplateIds and
                // AllFieldIds therefore keep the same length and line up by position.
                return Count == 0 ? new List<int>() : this.Where(a => a.TemplateId.HasValue).Select(a => a.TemplateId.Value).ToList();
            }
        }

        public List<int> AllFieldIds
        {
            get
            {
                return Count == 0 ? new List<int>() : this.Where(a => a.TemplateId.HasValue).Select(a => a.Id).ToList();
            }
        }
    }
}

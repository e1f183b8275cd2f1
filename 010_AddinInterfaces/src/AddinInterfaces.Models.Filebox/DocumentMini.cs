/*
 * One node of the filebox tree; folders and files share this shape and are linked into the tree
 * through Parent.
 */
using System.Collections.Generic;

namespace AddinInterfaces.Models.Filebox
{
    /// <summary>One folder or file of the filebox tree.</summary>
    public class DocumentMini
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null when the node names no parent.
        /// </summary>
        public int? Parent { get; set; }
        public bool IsFolder { get; set; }
        public string UseType { get; set; }
        public List<string> Kinds { get; set; }
        public string ReportFormat { get; set; }
    }
}

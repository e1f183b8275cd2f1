namespace AddinInterfaces.Models {
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using DotNetUtils;
    using SyncInterfaces.Interfaces;
    /// <summary>
    /// A collection of <see cref="TemplateTable"/> objects.
    /// </summary>
    [DataContract]
    public class TemplateTables : List<TemplateTable>, ISafeJsonValues {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TemplateTables() { }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="table">The items to add to the collection.</param>
        public TemplateTables(IEnumerable<TemplateTable> table) : base(table) { }
        /// <summary>
        /// Decode <see cref="TemplateTable"/> object in the collection.
        /// </summary>
        public void DoDecode() {
            // Each table runs its own decode, so this assumes no item in the list is null.
            ForEach(a => a.DoDecode());
        }
        /// <summary>
        /// Initialize <see cref="TemplateField"/> objects within the <see cref="TemplateTable"/> objects.
        /// </summary>
        public void InitTemplateFields() {
            // Copies each table's Id into its fields, because TableId carries no DataMember and so
            // is not filled in on deserialization. Run this after loading and again whenever
            // Fields is replaced.
            ForEach(a => {
                // A table with no Fields list is left as it is.
                if (a.Fields == null)
                    return;
                foreach (var f in a.Fields)
                    f.TableId = a.Id;
            });
        }
        /// <summary>
        /// Get the table matching the provided name if any.
        /// </summary>
        /// <param name="name">Name of the table object to get.</param>
        /// <returns>The table object with matching name.</returns>
        public TemplateTable GetByName(string name) {
            // The name compare is ordinal and case-sensitive. The first match is returned, and
            // null when nothing matches.
            return this.FirstOrDefault(a => a.Name == name);
        }
        /// <summary>
        /// Get the template field object with the matching key.
        /// </summary>
        /// <param name="id">The id of the field.</param>
        /// <returns>The field object with matching key.</returns>
        public TemplateField GetFieldById(int id) {
            // Tables whose Fields list is null or empty are skipped, so a null Fields never throws
            // here. The first table holding the id wins, and null is returned when no table has
            // it.
            return this.FirstOrDefault(k => k.Fields.IsNullOrEmpty() == false && k.Fields.GetById(id) != null)?.Fields.GetById(id);
        }
    }
    /// <summary>
    /// A template table field.
    /// </summary>
    [DataContract]
    public class TemplateField : ISafeJsonValues {
        /// <summary>
        /// The unique id of the field.
        /// </summary>
        [DataMember(Name = "id")]
        public int Id { get; set; }
        /// <summary>
        /// The field type. "string", "int", etc
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }
        /// <summary>
        /// The field name.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Whether or not the field is calculated from a formula.
        /// </summary>
        [DataMember(Name = "is_calculated")]
        public bool IsCalculated { get; set; }
        /// <summary>
        /// Whether or not the field should be hidden.
        /// </summary>
        [DataMember(Name = "is_hidden")]
        public bool IsHidden { get; set; }
        /// <summary>
        /// A description of the field.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
        [DataMember(Name = "sorting")]
        public Sorting Sorting { get; set; }
        /// <summary>
        /// The id of the table containing this field.
        /// </summary>
        public int TableId { get; set; }
        /// <summary>
        /// Decode special html values within the <see cref="Description"/> and <see cref="Name"/> properties.
        /// </summary>
        public void DoDecode() {
            // Runs after deserialization so that HTML entities in the text become plain
            // characters. Calling it a second time would decode again, so call it once.
            Description = StringUtils.HtmlDecode(Description);
            Name = StringUtils.HtmlDecode(Name);
        }
    }
    /// <summary>
    /// A generic list of <see cref="TemplateField"/> objects.
    /// </summary>
    [DataContract]
    public class TemplateFields : List<TemplateField> {
        /// <summary>
        /// Get the field object with the matching key.
        /// </summary>
        /// <param name="id">The id of the field.</param>
        /// <returns>The field object with matching key.</returns>
        public TemplateField GetById(int id) {
            // The first field with the id is returned, and null when none matches.
            return this.FirstOrDefault(b => b.Id == id);
        }
    }
}

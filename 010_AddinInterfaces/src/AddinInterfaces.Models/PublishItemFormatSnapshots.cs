using System;
using System.Collections.Generic;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// The formats of published ranges as they were before their highlight was drawn, one per
    /// publish item name, kept in the workbook so a later removal restores them.
    /// </summary>
    public class PublishItemFormatSnapshots
    {
        public List<PublishItemFormatSnapshot> Items { get; set; } = new List<PublishItemFormatSnapshot>();

        public PublishItemFormatSnapshot GetByName(string name) =>
            Items?.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds the snapshot, or replaces the one stored under its name.</summary>
        public void SetByName(PublishItemFormatSnapshot snapshot)
        {
            if (snapshot == null)
                return;
            if (Items == null)
                Items = new List<PublishItemFormatSnapshot>();
            RemoveByName(snapshot.Name);
            Items.Add(snapshot);
        }

        public bool RemoveByName(string name) =>
            Items != null && Items.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
    }
}

using System.Collections.Generic;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// One published range's fill pattern and outer borders before its highlight (null where Excel gave no single value).
    /// </summary>
    public class PublishItemFormatSnapshot
    {
        public string Name { get; set; }
        public int? FillPattern { get; set; }
        public int? FillPatternColor { get; set; }
        public List<BorderFormatSnapshot> Borders { get; set; } = new List<BorderFormatSnapshot>();

        public BorderFormatSnapshot GetBorder(int edgeIndex) => Borders?.Find(b => b != null && b.EdgeIndex == edgeIndex);
    }
}

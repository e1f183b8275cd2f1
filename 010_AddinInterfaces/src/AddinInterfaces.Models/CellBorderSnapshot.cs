namespace AddinInterfaces.Models
{
    /// <summary>
    /// A cell's border on one edge (Excel's XlLineStyle, color and XlBorderWeight values).
    /// </summary>
    public class CellBorderSnapshot
    {
        public int? LineStyle { get; set; }
        public int? Color { get; set; }
        public int? Weight { get; set; }
    }
}

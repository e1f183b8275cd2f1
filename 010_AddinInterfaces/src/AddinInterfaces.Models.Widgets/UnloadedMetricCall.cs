namespace AddinInterfaces.Models.Widgets
{
    /// <summary>A metric call in a cell whose metric is named but not loaded yet.</summary>
    public class UnloadedMetricCall
    {
        public string Sheet { get; set; }
        public string Address { get; set; }
        public string Name { get; set; }
    }
}

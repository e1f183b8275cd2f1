namespace AddinInterfaces.Models
{
    /// <summary>
    /// The insight text written about a widget: a title and a description (the two text shapes an imported insight widget gets).
    /// </summary>
    public class InsightText
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}

namespace AddinInterfaces.Models
{
    /// <summary>
    /// A widget's image and the insight text written about it.
    /// </summary>
    public class ImageAndInsightTextModel
    {
        public byte[] Image { get; set; }
        public InsightText Text { get; set; }
    }
}

namespace Talvezo.DotNet.Models.PublishItems
{
    /// <summary>
    /// What the workbook keeps about its published ranges.
    /// </summary>
    public class PublishItemsMetadata
    {
        public bool HasItems { get; set; }
    }
}

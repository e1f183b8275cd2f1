namespace AddinInterfaces.Interfaces.PublishRange
{
    /// <summary>
    /// The manager of the workbook's published ranges.
    /// </summary>
    public interface IPublishRangeManager
    {
    }
}

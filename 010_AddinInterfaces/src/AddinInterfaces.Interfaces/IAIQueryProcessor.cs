namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The workbook's AI prompt and forecast queries, as the add-in processes them.
    /// </summary>
    public interface IAIQueryProcessor
    {
    }
}

namespace AddinInterfaces.Interfaces.Repair
{
    /// <summary>
    /// An add-in object (a cloned report, a published item ...) whose document location no longer
    /// matches what the server holds; the repair manager hands it back to the handler of its type.
    /// </summary>
    public interface IDetachedObject
    {
        int Id { get; }
        string Name { get; }
        string WorksheetName { get; }
        string ObjectType { get; }
        string Description { get; }
    }
}

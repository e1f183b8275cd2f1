namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Turns a document's path as the host reports it (e.g. a OneDrive URL) into a local path.
    /// </summary>
    public interface IAddinFilePathResolver
    {
    }
}

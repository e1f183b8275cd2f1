namespace SyncInterfaces.Interfaces
{
    /// <summary>
    /// A text that changes whenever the shape of the object changes, used to tell whether a
    /// redraw is needed.
    /// </summary>
    public interface ISchemaSignature
    {
        string Signature { get; }
    }
}

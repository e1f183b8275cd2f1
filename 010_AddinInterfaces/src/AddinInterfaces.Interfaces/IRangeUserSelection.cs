namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// Lets a command ask the user to pick a range; the menu manager hands it to every handler.
    /// </summary>
    public interface IRangeUserSelection
    {
    }
}

/*
 * Returns the file box title as a string for a call context.
 */
namespace AddinInterfaces.Interfaces
{
    public interface IFileBoxTitle
    {
        string GetFileBoxTitle(ICallContext context);
    }
}

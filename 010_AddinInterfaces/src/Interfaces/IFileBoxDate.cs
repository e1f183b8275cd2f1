/*
 * Returns the file box date as a string for a call context.
 */
namespace AddinInterfaces.Interfaces
{
    public interface IFileBoxDate
    {
        string GetFileBoxDate(ICallContext context);
    }
}

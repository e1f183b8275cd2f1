/*
 * Pairs a display name with the ribbon object type it belongs to.
 */
namespace AddinInterfaces.Interfaces
{
    public interface IDisplayNameResolver
    {
        string DisplayName { get; }

        RibbonObjectType RibbonObjectType { get; }
    }
}

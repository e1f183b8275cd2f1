/*
 * Two calculation modes, where manual is 0 and automatic is 1.
 */
namespace AddinInterfaces.Models
{
    public enum CalculateModeFlag
    {
        manual,
        automatic
    }
}

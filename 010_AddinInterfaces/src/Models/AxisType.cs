/*
 * Two-value axis orientation, where row is 0 and col is 1.
 */
namespace AddinInterfaces.Models
{
    public enum AxisType
    {
        row,
        col
    }
}

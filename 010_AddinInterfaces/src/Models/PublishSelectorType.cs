/*
 * Tells two selector kinds apart, range and chart, in lowercase names.
 */
namespace AddinInterfaces.Models
{
    public enum PublishSelectorType
    {
        range,
        chart
    }
}

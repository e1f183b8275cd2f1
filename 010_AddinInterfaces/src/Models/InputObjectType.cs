/*
 * Lists the four input object kinds: input, dropdown list, filter list and calendar.
 */
namespace AddinInterfaces.Models
{
    public enum InputObjectType
    {
        Input,
        DropdownList,
        FilterList,
        Calendar
    }
}

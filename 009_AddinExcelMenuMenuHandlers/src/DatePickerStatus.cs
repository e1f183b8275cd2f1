/*
 * Three states of a date picker: absent, deleted or present.
 */
namespace AddinExcelMenu.MenuHandlers
{
    internal enum DatePickerStatus
    {
        NotExists = 0,
        Deleted = 1,
        Exists = 2,
    }
}

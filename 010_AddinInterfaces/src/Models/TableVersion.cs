namespace AddinInterfaces.Models
{
    /// <summary>
    /// How a table widget is drawn: the legacy list-object table (type_1, also what a table not
    /// stamped with a version is) or the new implementation (type_2, which the add-table path
    /// stamps as old and convert_table gives).
    /// </summary>
    public enum TableVersion
    {
        type_1,
        type_2,
        Legacy = type_1,
        NewImpl = type_2,
        old = NewImpl
    }
}

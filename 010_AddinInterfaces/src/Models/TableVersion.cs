namespace AddinInterfaces.Models
{
    /// <summary>
    /// How a table widget is drawn: old tables, the legacy list-object table (type_1) or the new
    /// implementation (type_2).
    /// </summary>
    public enum TableVersion
    {
        old,
        type_1,
        type_2,
        Legacy = type_1,
        NewImpl = type_2
    }
}

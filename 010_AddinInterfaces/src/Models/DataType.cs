namespace AddinInterfaces.Models
{
    /// <summary>
    /// Value type of an axis, field or filter, parsed from its type name by Types.FromString.
    /// Unknown (also written unspecified) is the not-yet-parsed default.
    /// </summary>
    public enum DataType
    {
        Unknown = 0,
        unspecified = Unknown,
        None,
        Unspecified,
        Date,
        Time,
        Text,
        String = Text,
        Integer,
        Int = Integer,
        Float,
        Bool,
        Boolean = Bool,
        DateTime,
        TimeStamp,
        Numeric,
        DataVersion,
        EmployeeList,
        Field
    }
}

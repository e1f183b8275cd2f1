namespace AddinInterfaces.Models
{
    /// <summary>
    /// Marks the data part of a server answer (widget data, dynamic range rows).
    /// </summary>
    public interface IBaseModelData
    {
    }
}

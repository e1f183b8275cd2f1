using AddinInterfaces.Interfaces;

namespace TelteBex.NameRanges
{
    /// <summary>
    /// Reads and writes one workbook name's value as a T (stored as text).
    /// </summary>
    public interface INameRangesHandler<T>
    {
        T GetValue(ICallContext context, string nameRange);
        bool TrySetValue(ICallContext context, string nameRange, T valueToSet);
    }

    /// <summary>
    /// The name-value handler for a value type (DateTime, string, int).
    /// </summary>
    public interface INameRangesHandlerFactory
    {
        INameRangesHandler<T> GetNameRangeByType<T>();
    }
}

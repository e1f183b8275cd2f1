/*
 * Builds one handler each for DateTime, string and int at construction, all sharing the given
 * name-writing delegate, and returns the matching one for a requested type parameter. Repeated
 * calls return the same handler instance.
 */
using System;
using AddinInterfaces.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace TelteBex.NameRanges
{
    public class NameRangesHandlerFactory : INameRangesHandlerFactory
    {
        private readonly DateTimeNameRangeHandler _dateTimeNameRangeHandler;
        private readonly StringNameRangeHandler _stringNameRangeHandler;
        private readonly IntNameRangeHandler _intNameRangeHandler;
        public NameRangesHandlerFactory(Func<Excel.Workbook, string, string, bool> SetNameValue)
        {
            _dateTimeNameRangeHandler = new DateTimeNameRangeHandler(SetNameValue);
            _stringNameRangeHandler = new StringNameRangeHandler(SetNameValue);
            _intNameRangeHandler = new IntNameRangeHandler(SetNameValue);
        }

        public INameRangesHandler<T> GetNameRangeByType<T>()
        {
            // The cast goes through object because a concrete handler does not convert directly to
            // INameRangesHandler<T> while T is open.
            if (typeof(T) == typeof(DateTime))
                return (INameRangesHandler<T>)(object)_dateTimeNameRangeHandler;
            if (typeof(T) == typeof(string))
                return (INameRangesHandler<T>)(object)_stringNameRangeHandler;
            if (typeof(T) == typeof(int))
                return (INameRangesHandler<T>)(object)_intNameRangeHandler;
            // Any type other than DateTime, string or int has no handler.
            throw new InvalidOperationException();
        }
    }
}

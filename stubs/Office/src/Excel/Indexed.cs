// Stand-in for Excel (Microsoft.Office.Interop.Excel): C# cannot declare COM parameterized properties
// (Worksheet.Range[..], Range.Offset[..], Range.Resize[..], Range.Address[..]), so these two types carry them.
using System;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A parameterized property: <c>sheet.Range["A1"]</c>, <c>range.Offset[1, 0]</c>.</summary>
    public sealed class Indexed<T>
    {
        private readonly Func<object, object, T> _get;

        public Indexed(Func<object, object, T> get) { _get = get; }

        public T this[object Index1, object Index2 = null] => _get(Index1, Index2);
    }

    /// <summary>Range.Address: reads as the absolute A1 address, or with arguments as Range.get_Address.</summary>
    public sealed class Address
    {
        private readonly Range _range;

        public Address(Range range) { _range = range; }

        public string this[object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null]
            => _range.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle is XlReferenceStyle s ? s : XlReferenceStyle.xlA1, External, RelativeTo);

        public override string ToString() => _range.get_Address();
        public override bool Equals(object obj) => obj != null && ToString() == obj.ToString();
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator string(Address a) => a?.ToString();
        public static bool operator ==(Address a, Address b) => (string)a == (string)b;
        public static bool operator !=(Address a, Address b) => !(a == b);
    }
}

/*
 * Embedded COM declaration of the Excel Font dispatch interface (InterfaceType 2 is IDispatch)
 * that exposes only Bold. Bold is read and written as a VARIANT through dispatch id 0x60, and
 * TypeIdentifier makes it equivalent to the full interop type.
 */
#pragma warning disable CS1591

namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, InterfaceType((short)2), Guid("0002084D-0000-0000-C000-000000000046")]
    public interface Font
    {
        [DispId(0x60)]
        object Bold
        {
            [DispId(0x60)]
            [return: MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;
            [DispId(0x60)]
            [param: In, MarshalAs(UnmanagedType.Struct)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            set;
        }
    }
}

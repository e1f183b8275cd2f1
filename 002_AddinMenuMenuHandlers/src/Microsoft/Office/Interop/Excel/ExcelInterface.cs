/*
 * Declares a minimal set of Excel automation interfaces: a collection of ranges, a chart object
 * and a font. Each one is a dispatch interface, so every call is routed through IDispatch by its
 * DispId rather than by vtable position. TypeIdentifier together with the Guid lets the runtime
 * treat these as equivalent to the full Excel interop types. Only the members listed here can be
 * called through these declarations.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    // The CLR reads the following types from metadata. Do not rename:
    // Microsoft.Office.Interop.Excel.Areas,
    // Microsoft.Office.Interop.Excel.ChartObject

    [ComImport()]
    [Guid("00020860-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Areas : IEnumerable
    {
        /// <summary>
        /// The collection can be walked with foreach through IEnumerable, or by combining Count
        /// with the indexer.
        /// </summary>
        [DispId(118)]
        int Count
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(118)]
            get;
        }

        /// <summary>
        /// DispId 0 marks the indexer as the dispatch default member, and IndexerName gives it the
        /// name _Default. Excel collections count from 1, so Areas[1] is the first range.
        /// </summary>
        [IndexerName("_Default")]
        [DispId(0)]
        Range this[[In] int Index]
        {
            // The result is marshalled as an interface pointer and returned as the Range type.
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    [Guid("000208CF-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface ChartObject
    {
        /// <summary>
        /// Parent is marshalled as IDispatch and typed as object, so the caller must cast it or use
        /// late binding to get the containing sheet.
        /// </summary>
        [DispId(150)]
        object Parent { [DispId(150), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }

    // The CLR reads the following types from metadata. Do not rename:
    // Microsoft.Office.Interop.Excel.Font

    [Guid("0002084D-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    [TypeIdentifier]
    public interface Font
    {
        /// <summary>
        /// Each Font property marshals as a VARIANT and is typed as object, so callers convert the
        /// value themselves when reading and writing.
        /// </summary>
        [DispId(96)]
        object Bold { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(96)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(96)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }

        [DispId(99)]
        object Color { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(99)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(99)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }

        [DispId(101)]
        object Italic { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(101)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(101)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }

        [DispId(104)]
        object Size { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(104)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(104)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }

        [DispId(106)]
        object Underline { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(106)] [return: MarshalAs(UnmanagedType.Struct)] get; [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(106)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }
    }

}

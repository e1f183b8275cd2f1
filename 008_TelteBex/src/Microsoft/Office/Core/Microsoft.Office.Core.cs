/*
 * Declares local COM types for Office's add-in collection and the MsoTriState enum. Because of
 * [TypeIdentifier] and the fixed GUIDs, the runtime treats them as equivalent to the Office types
 * with the same identity. Only the members listed here can be called on them.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// A COM add-in object in the COMAddIns collection.
    /// Only read access to <see cref="Description"/> and <see cref="ProgId"/>
    /// plus writing <see cref="Description"/> is declared.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("000C033A-0000-0000-C000-000000000046")]
    [DefaultMember("Description")]
    public interface COMAddIn : _IMsoDispObj
    {
        /// <summary>Add-in display description (read).</summary>
        [DispId(0)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0)] [param: MarshalAs(UnmanagedType.BStr), In] set; }

        /// <summary>Add-in programmatic identifier.</summary>
        [DispId(3)]
        string ProgId { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    }

    /// <summary>
    /// The COM add-ins collection. Its default member is Item, so indexing the collection calls
    /// Item.
    /// </summary>
    [ComImport]
    [DefaultMember("Item")]
    [TypeIdentifier]
    [Guid("000C0339-0000-0000-C000-000000000046")]
    public interface COMAddIns : _IMsoDispObj, IEnumerable
    {
        /// <summary>
        /// Index is passed by reference as a VARIANT, so callers must put the index in an object
        /// variable before passing it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        COMAddIn Item([In][MarshalAs(UnmanagedType.Struct)] ref object Index);

        /// <summary>
        /// Reserves two vtable slots, following the _VtblGap&lt;index&gt;_&lt;count&gt; naming, so
        /// that GetEnumerator keeps the slot position it has on the real interface. Removing this
        /// line would shift later members onto the wrong slots.
        /// </summary>
        void _VtblGap1_2();

        /// <summary>
        /// DispId -4 is the COM new-enum member. The custom marshaler wraps the returned
        /// IEnumVARIANT as an IEnumerator, so foreach works over the collection. 'new' hides
        /// IEnumerable.GetEnumerator.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    /// <summary>
    /// msoTrue is -1, matching COM's VARIANT_TRUE. Members with no value take the previous value
    /// plus one.
    /// </summary>
    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {
        msoTrue = -1,
        /// <summary>
        /// Implicit value: -1 + 1 = 0.
        /// </summary>
        msoFalse,
        msoCTrue = 1,
        msoTriStateToggle = -3,
        /// <summary>
        /// Implicit value: -3 + 1 = -2.
        /// </summary>
        msoTriStateMixed,
    }
}

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Core
{
    // The CLR reads the following types from metadata. Do not rename:
    // Microsoft.Office.Core.IRibbonControl,
    // Microsoft.Office.Core.IRibbonUI

    [ComImport()]
    [Guid("000C0395-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface IRibbonControl
    {
        /// <summary>
        /// The DispId must match the Office type library, because calls are dispatched by this id.
        /// </summary>
        [DispId(3)]
        string Tag { [MethodImpl(MethodImplOptions.InternalCall), DispId(3)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// The GUID identifies the Office ribbon interface for type equivalence; changing it breaks the
    /// match with Office.
    /// </summary>
    [ComImport()]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    public interface IRibbonUI
    {
        /// <summary>
        /// DispIds must match the Office type library; Invalidate is 1 and ActivateTab is 4.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        void Invalidate();
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall)]
        void ActivateTab([MarshalAs(UnmanagedType.BStr), In] string ControlID);
    }

    // The CLR reads the following types from metadata. Do not rename:
    // Microsoft.Office.Core.MsoTriState

    [TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
    public enum MsoTriState
    {
        /// <summary>
        /// msoTrue is -1 rather than 1, following the COM VARIANT_BOOL convention; msoCTrue is the
        /// separate value 1.
        /// </summary>
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateToggle = -3,
        msoTriStateMixed = -2
    }

}

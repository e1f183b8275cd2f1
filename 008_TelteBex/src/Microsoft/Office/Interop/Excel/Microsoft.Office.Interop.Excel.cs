/*
 * Declares local Excel interop types: the AddIn and AddIns dispatch interfaces and the delegate
 * types for application-level workbook and sheet events. The interfaces are InterfaceIsIDispatch,
 * so calls go through IDispatch by DispId and not by vtable order. Each delegate's TypeIdentifier
 * carries the application-events interface GUID and the full delegate name, so it matches Excel's
 * own delegate of that name. Workbook events pass a typed Workbook. Sheet events pass the sheet as
 * a plain object marshalled as IDispatch, so handlers must cast it.
 */
using Microsoft.Office.Core;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// An add-in application.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("00020857-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AddIn
    {
        /// <summary>
        /// Returns the full path and file name of the add-in.
        /// </summary>
        [DispId(0x121)]
        string FullName { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x121)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Returns the name of the add-in without a path.
        /// </summary>
        [DispId(0x6e)]
        string Name { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(0x6e)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Returns the title of the add-in as it appears in the Add-Ins dialog box.
        /// </summary>
        [DispId(199)]
        string Title { [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(199)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    }

    /// <summary>
    /// A collection of all the Microsoft Excel add-ins available on the user's system. Each <see cref="!:Microsoft.Office.Interop.Excel.AddIn" /> has an entry here. The collection displays in the Add-Ins dialog box.
    /// </summary>
    [ComImport]
    [DefaultMember("_Default")]
    [TypeIdentifier]
    [Guid("00020858-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AddIns : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the new-enum member. The marshaler turns Excel's IEnumVARIANT into an
        /// IEnumerator so foreach can walk the add-ins. 'new' hides IEnumerable.GetEnumerator.
        /// </summary>
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    // Workbook events.
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookOpenEventHandler")]
    public delegate void AppEvents_WorkbookOpenEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

    /// <summary>
    /// Wb is the workbook that has just become active.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookActivateEventHandler")]
    public delegate void AppEvents_WorkbookActivateEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

    /// <summary>
    /// Wb is the workbook that is losing activation.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookDeactivateEventHandler")]
    public delegate void AppEvents_WorkbookDeactivateEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

    /// <summary>
    /// Cancel is [In][Out] by ref, so setting it to true in a handler is passed back to Excel and
    /// stops the close.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookBeforeCloseEventHandler")]
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb, [In][Out] ref bool Cancel);

    /// <summary>
    /// SaveAsUI reports whether the Save As dialog will be shown. Cancel is by ref and lets a
    /// handler stop the save.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookBeforeSaveEventHandler")]
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb, [In] bool SaveAsUI, [In][Out] ref bool Cancel);

    /// <summary>
    /// Success reports whether the save finished. This event has no Cancel, so a handler can only
    /// react.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookAfterSaveEventHandler")]
    public delegate void AppEvents_WorkbookAfterSaveEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb, [In] bool Success);

    /// <summary>
    /// Wb is the newly created workbook.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_NewWorkbookEventHandler")]
    public delegate void AppEvents_NewWorkbookEventHandler([In][MarshalAs(UnmanagedType.Interface)] Workbook Wb);

    // Sheet events.
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetSelectionChangeEventHandler")]
    public delegate void AppEvents_SheetSelectionChangeEventHandler([In][MarshalAs(UnmanagedType.IDispatch)] object Sh, [In][MarshalAs(UnmanagedType.Interface)] Range Target);

    /// <summary>
    /// This event has no Cancel parameter, so a handler using this signature cannot stop the
    /// delete.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetBeforeDeleteEventHandler")]
    public delegate void AppEvents_SheetBeforeDeleteEventHandler([In][MarshalAs(UnmanagedType.IDispatch)] object Sh);

    /// <summary>
    /// Sh is the activated sheet as an object and needs a cast to Worksheet before sheet members
    /// can be used.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetActivateEventHandler")]
    public delegate void AppEvents_SheetActivateEventHandler([In][MarshalAs(UnmanagedType.IDispatch)] object Sh);

    /// <summary>
    /// Sh is the sheet being left, passed as an object.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetDeactivateEventHandler")]
    public delegate void AppEvents_SheetDeactivateEventHandler([In][MarshalAs(UnmanagedType.IDispatch)] object Sh);

    /// <summary>
    /// Target holds all cells changed in one edit, so it can span more than one cell.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetChangeEventHandler")]
    public delegate void AppEvents_SheetChangeEventHandler([In][MarshalAs(UnmanagedType.IDispatch)] object Sh, [In][MarshalAs(UnmanagedType.Interface)] Range Target);

}

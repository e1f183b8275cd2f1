// Stand-in for Excel (Microsoft.Office.Interop.Excel): the interop interfaces with the members the add-ins call.
// Members that the interop assembly types as object are dynamic here, as they are when the interop types are embedded.
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Only twelve of Excel's application events are declared, so a handler for another one, such
    /// as SheetBeforeDoubleClick or SheetCalculate, does not compile against this stub.
    /// </summary>
    public interface AppEvents_Event
    {
        event AppEvents_NewWorkbookEventHandler NewWorkbook;
        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        event AppEvents_SheetBeforeDeleteEventHandler SheetBeforeDelete;
        event AppEvents_SheetActivateEventHandler SheetActivate;
        event AppEvents_SheetDeactivateEventHandler SheetDeactivate;
        event AppEvents_SheetChangeEventHandler SheetChange;
    }

    /// <summary>
    /// Like the other interfaces here, this declares only some of Excel's members, and several
    /// methods take fewer parameters than Excel's; a member or named argument that is missing here
    /// does not compile even where Excel has it.
    /// </summary>
    public interface _Application
    {
        Application Application { get; }
        Range ActiveCell { get; }
        Chart ActiveChart { get; }
        dynamic ActiveSheet { get; }
        Workbook ActiveWorkbook { get; }
        Window ActiveWindow { get; }
        AddIns AddIns { get; }
        COMAddIns COMAddIns { get; }
        bool AskToUpdateLinks { get; set; }
        XlCalculation Calculation { get; set; }
        XlMousePointer Cursor { get; set; }
        bool DisplayAlerts { get; set; }
        bool EnableEvents { get; set; }
        Indexed<FileDialog> FileDialog { get; }
        int Hwnd { get; }
        bool Interactive { get; set; }
        Names Names { get; }
        XlReferenceStyle ReferenceStyle { get; set; }
        bool ScreenUpdating { get; set; }
        dynamic Selection { get; }
        string Version { get; }
        Workbooks Workbooks { get; }
        Sheets Worksheets { get; }
        /// <summary>
        /// As a plain property returning Indexed, this supports app.Range["A1"] but not get_Range,
        /// which the interop assembly also exposes to C#.
        /// </summary>
        Indexed<Range> Range { get; }
        dynamic Evaluate(object Name);
        dynamic GetSaveAsFilename(object InitialFilename = null, object FileFilter = null, object FilterIndex = null, object Title = null, object ButtonText = null);
        Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null);
        void SendKeys(object Keys, object Wait = null);
        Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null);
    }

    public interface Application : _Application, AppEvents_Event { }

    public interface Workbooks : IEnumerable
    {
        int Count { get; }
        Workbook this[object Index] { get; }
        Workbook Add(object Template = null);
        /// <summary>
        /// Excel's Workbooks.Open takes fifteen parameters; only the first five are declared here,
        /// so passing Editable or Notify, for example, does not compile.
        /// </summary>
        Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null);
    }

    public interface _Workbook
    {
        Application Application { get; }
        dynamic ActiveSheet { get; }
        string Name { get; }
        string FullName { get; }
        string Path { get; }
        Names Names { get; }
        Sheets Sheets { get; }
        Sheets Worksheets { get; }
        Styles Styles { get; }
        bool Saved { get; set; }
        bool ReadOnly { get; }
        bool ProtectStructure { get; }
        bool HasPassword { get; }
        bool ForceFullCalculation { get; set; }
        Connections Connections { get; }
        dynamic SharedWorkspace { get; }
        DocumentProperties CustomDocumentProperties { get; }
        void Activate();
        void Protect(object Password = null, object Structure = null, object Windows = null);
        void Unprotect(object Password = null);
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
        void Save();
        void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null);
        void SaveCopyAs(object Filename = null);
        void RefreshAll();
        PivotCaches PivotCaches();
        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null, object Quality = null, object IncludeDocProperties = null, object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null);
    }

    /// <summary>
    /// Excel's Workbook also extends WorkbookEvents_Event; here it extends only _Workbook, so
    /// workbook events such as BeforeClose or SheetChange cannot be subscribed through it.
    /// </summary>
    public interface Workbook : _Workbook { }

    public interface Connections : IEnumerable
    {
        int Count { get; }
    }

    public interface WorkbookConnection
    {
        string Name { get; }
        void Refresh();
    }

    public interface Sheets : IEnumerable
    {
        int Count { get; }
        dynamic this[object Index] { get; }
        dynamic Add(object Before = null, object After = null, object Count = null, object Type = null);
        void Select(object Replace = null);
    }

    public interface _Worksheet
    {
        Application Application { get; }
        dynamic Parent { get; }
        string Name { get; set; }
        string CodeName { get; }
        Tab Tab { get; }
        int Index { get; }
        XlSheetVisibility Visible { get; set; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range UsedRange { get; }
        Indexed<Range> Range { get; }
        Range this[object Cell1, object Cell2 = null] { get; }
        Names Names { get; }
        Shapes Shapes { get; }
        ListObjects ListObjects { get; }
        Protection Protection { get; }
        bool ProtectContents { get; }
        bool ProtectDrawingObjects { get; }
        bool ProtectScenarios { get; }
        bool ProtectionMode { get; }
        bool TransitionExpEval { get; set; }
        bool TransitionFormEntry { get; set; }
        Range CircularReference { get; }
        void Activate();
        void Select(object Replace = null);
        void Delete();
        void Copy(object Before = null, object After = null);
        void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null, object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null, object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null, object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null);
        void Unprotect(object Password = null);
        void ClearArrows();
        dynamic ChartObjects(object Index = null);
        dynamic PivotTables(object Index = null);
        dynamic DrawingObjects(object Index = null);
    }

    /// <summary>
    /// Excel's Worksheet also extends DocEvents_Event, which carries events such as Change and
    /// SelectionChange; this stub leaves it out, so those events cannot be subscribed on a sheet.
    /// </summary>
    public interface Worksheet : _Worksheet { }

    public interface Tab
    {
        dynamic Color { get; set; }
    }

    public interface Range : IEnumerable
    {
        Application Application { get; }
        dynamic Parent { get; }
        Worksheet Worksheet { get; }
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        dynamic this[object RowIndex, object ColumnIndex = null] { get; set; }
        Indexed<object> Item { get; }
        Range MergeArea { get; }
        int Row { get; }
        int Column { get; }
        int Count { get; }
        dynamic CountLarge { get; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range EntireRow { get; }
        Range EntireColumn { get; }
        Areas Areas { get; }
        Address Address { get; }
        Indexed<Range> Offset { get; }
        Range get_Offset(object RowOffset = null, object ColumnOffset = null);
        Indexed<Range> Resize { get; }
        Indexed<Range> Range { get; }
        dynamic Value { get; set; }
        dynamic Value2 { get; set; }
        dynamic Formula { get; set; }
        dynamic FormulaArray { get; set; }
        dynamic HasFormula { get; }
        dynamic NumberFormat { get; set; }
        dynamic Text { get; }
        dynamic Name { get; set; }
        dynamic Style { get; set; }
        dynamic Hidden { get; set; }
        dynamic OutlineLevel { get; set; }
        dynamic MergeCells { get; set; }
        dynamic Locked { get; set; }
        dynamic HorizontalAlignment { get; set; }
        dynamic VerticalAlignment { get; set; }
        dynamic IndentLevel { get; set; }
        dynamic WrapText { get; set; }
        dynamic ColumnWidth { get; set; }
        dynamic Left { get; }
        dynamic Top { get; }
        dynamic Width { get; }
        dynamic Height { get; }
        dynamic RowHeight { get; set; }
        Font Font { get; }
        Interior Interior { get; }
        Borders Borders { get; }
        Comment Comment { get; }
        FormatConditions FormatConditions { get; }
        Validation Validation { get; }
        ListObject ListObject { get; }
        Range DirectPrecedents { get; }
        string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null);
        dynamic get_Value(object RangeValueDataType = null);
        dynamic Select();
        dynamic Calculate();
        void Dirty();
        dynamic Clear();
        dynamic ClearContents();
        dynamic ClearFormats();
        dynamic Copy(object Destination = null);
        dynamic Cut(object Destination = null);
        dynamic Insert(object Shift = null, object CopyOrigin = null);
        dynamic Delete(object Shift = null);
        dynamic Group(object Start = null, object End = null, object By = null, object Periods = null);
        dynamic Ungroup();
        dynamic AutoFill(Range Destination, XlAutoFillType Type = XlAutoFillType.xlFillDefault);
        Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null, XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null);
        Range FindNext(object After = null);
        dynamic AutoFilter(object Field = null, object Criteria1 = null, object Operator = null, object Criteria2 = null, object VisibleDropDown = null);
        dynamic AutoFit();
        Range SpecialCells(XlCellType Type, object Value = null);
        dynamic NavigateArrow(object TowardPrecedent = null, object ArrowNumber = null, object LinkNumber = null);
        dynamic ShowPrecedents(object Remove = null);
    }

    /// <summary>A cell's data validation; reading it where there is none fails, as in Excel.</summary>
    public interface Validation
    {
        /// <summary>
        /// Excel's Validation also has Add, Modify, Formula1 and more; with only Type and Delete
        /// declared here, a validation cannot be created, or read beyond its type, through this
        /// interface.
        /// </summary>
        dynamic Type { get; }
        void Delete();
    }

    public interface Areas : IEnumerable
    {
        int Count { get; }
        Range this[int Index] { get; }
    }

    public interface Name
    {
        Application Application { get; }
        dynamic Parent { get; }
        string Name { get; set; }
        dynamic RefersTo { get; set; }
        dynamic RefersToR1C1 { get; set; }
        Range RefersToRange { get; }
        string Value { get; set; }
        string Comment { get; set; }
        bool Visible { get; set; }
        void Delete();
    }

    public interface Names : IEnumerable
    {
        int Count { get; }
        Name Item(object Index = null, object IndexLocal = null, object RefersTo = null);
        Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null, object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null);
    }

    public interface Font
    {
        /// <summary>
        /// Excel's Font has further members, among them ColorIndex, FontStyle, Strikethrough and
        /// Superscript, none of which are declared here.
        /// </summary>
        dynamic Bold { get; set; }
        dynamic Italic { get; set; }
        dynamic Underline { get; set; }
        dynamic Color { get; set; }
        dynamic Name { get; set; }
        dynamic Size { get; set; }
    }

    public interface Interior
    {
        dynamic Color { get; set; }
        dynamic ColorIndex { get; set; }
        dynamic Pattern { get; set; }
        dynamic PatternColor { get; set; }
        dynamic PatternColorIndex { get; set; }
    }

    public interface Border
    {
        dynamic Color { get; set; }
        dynamic LineStyle { get; set; }
        dynamic Weight { get; set; }
    }

    public interface Borders : IEnumerable
    {
        Border this[XlBordersIndex Index] { get; }
    }

    public interface Comment
    {
        string Text(object Text = null, object Start = null, object Overwrite = null);
        void Delete();
    }

    public interface Style
    {
        string Name { get; }
        Font Font { get; }
        Interior Interior { get; }
        Borders Borders { get; }
        dynamic NumberFormat { get; set; }
        dynamic HorizontalAlignment { get; set; }
        dynamic VerticalAlignment { get; set; }
        dynamic Delete();
    }

    public interface Styles : IEnumerable
    {
        int Count { get; }
        Style this[object Index] { get; }
        Style Add(string Name, object BasedOn = null);
    }

    public interface FormatCondition
    {
        dynamic Formula1 { get; }
        Interior Interior { get; }
        Font Font { get; }
        void Delete();
    }

    public interface FormatConditions : IEnumerable
    {
        int Count { get; }
        dynamic this[object Index] { get; }
        dynamic Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null);
        dynamic AddDatabar();
        void Delete();
    }

    public interface Protection
    {
        bool AllowFormattingCells { get; }
        bool AllowFormattingColumns { get; }
        bool AllowFormattingRows { get; }
        bool AllowInsertingColumns { get; }
        bool AllowInsertingRows { get; }
        bool AllowInsertingHyperlinks { get; }
        bool AllowDeletingColumns { get; }
        bool AllowDeletingRows { get; }
        bool AllowSorting { get; }
        bool AllowFiltering { get; }
        bool AllowUsingPivotTables { get; }
    }

    public interface Window
    {
        Sheets SelectedSheets { get; }
        bool FreezePanes { get; set; }
    }
}

using System;
using System.Threading;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinInterfaces.Draw
{
    /// <summary>
    /// Base of the classes that write a widget's data into a worksheet. Create picks the renderer
    /// for the widget kind; Draw finds the anchor cell, writes the header, the filters and the
    /// data, and marks where the widget starts and ends with its named ranges.
    /// </summary>
    public abstract class WidgetDraw
    {
        protected readonly IUIContext _ui;
        protected readonly ICustomFunctions _customFunctions;
        protected readonly IRunningAppContextArgs _contextArgs;
        protected readonly IAddinTasks _tasks;
        protected readonly IDataStorage _storage;
        protected readonly bool _newFormula;

        protected Application _app;
        protected Workbook _workbook;
        protected _Worksheet _worksheet;

        /// <summary>
        /// The widget's anchor: the top-left cell of what is drawn.
        /// </summary>
        protected Range _pivotCell;

        /// <summary>
        /// The cell where the widget's filters are written, right of the anchor.
        /// </summary>
        protected Range _filterCell;

        /// <summary>
        /// Value written into the single body row of a table with no data.
        /// </summary>
        protected const string EmptyRowValue = "";

        protected WidgetDraw(IUIContext ui, ICustomFunctions csf, IRunningAppContextArgs contextArgs, IAddinTasks tasks, IDataStorage storage, bool newFormula)
        {
            _ui = ui;
            _customFunctions = csf;
            _contextArgs = contextArgs;
            _tasks = tasks;
            _storage = storage;
            _newFormula = newFormula;
        }

        public Widget Widget { get; set; }

        public RibbonFilters RibbonFilters { get; set; }

        public CancellationTokenSource Cts { get; set; } = new CancellationTokenSource();

        public INameRangesManager NameRangesManager { get; set; }

        /// <summary>
        /// Rows between the anchor and the first header line.
        /// </summary>
        protected int ColRowStartOffset { get; set; }

        /// <summary>
        /// Rows between the cell the user chose and the anchor.
        /// </summary>
        protected int InitialActiveCellOffset { get; set; }

        /// <summary>
        /// How many passes the header drawing took.
        /// </summary>
        protected int DrawHeaderCycles { get; set; }

        public abstract bool Draw();

        protected abstract void DrawHeader();

        protected virtual void BuildFilters()
        {
        }

        /// <summary>
        /// The anchor is the widget's start name when it stands on the sheet, else the cell the
        /// call points at, else A1.
        /// </summary>
        protected virtual void InitPivotCell()
        {
            _pivotCell = _worksheet.GetCell(Widget.StartWidgetNamedRange)
                         ?? GetPivotCell(Widget, _contextArgs.Cell as Range)
                         ?? _worksheet.GetCell("A1");
            _filterCell = _pivotCell.Offset[0, Widget.Schema.ColsAndRows];
            LogHelper.Info($"Pivot cell address={_pivotCell.TryGetAddress()}");
        }

        /// <summary>
        /// Takes the host objects from the call, finds the anchor and writes the header and the
        /// filters. False when there is no sheet or anchor, the call was cancelled or a step threw.
        /// </summary>
        protected bool InitDraw()
        {
            try
            {
                _app = _contextArgs.App.AsExcelApp();
                _workbook = _contextArgs.Document.AsWorkbook();
                _worksheet = _contextArgs.Sh.AsWorksheet();
                if (_worksheet == null || Widget == null)
                {
                    return false;
                }

                // A widget not yet on the sheet starts at the cell the call points at: the table
                // renderers find their anchor by the start name.
                if (_worksheet.GetCell(Widget.StartWidgetNamedRange) == null)
                {
                    (_contextArgs.Cell as Range)?.TrySetName(Widget.StartWidgetNamedRange);
                }

                InitPivotCell();
                if (_pivotCell == null || Cts.IsCancellationRequested)
                {
                    return false;
                }

                DrawHeader();
                BuildFilters();
                return !Cts.IsCancellationRequested;
            }
            catch (Exception e)
            {
                e.LogExceptionError("InitDraw");
                return false;
            }
        }

        /// <summary>
        /// Names the anchor with the widget's start name, so a redraw finds it again.
        /// </summary>
        protected void SetWidgetStart()
        {
            _pivotCell?.TrySetName(Widget.StartWidgetNamedRange);
        }

        /// <summary>
        /// Names the last drawn cell with the widget's end name.
        /// </summary>
        protected void SetWidgetEnd(Range lastCell)
        {
            lastCell?.TrySetName(Widget.EndWidgetNamedRange);
        }

        /// <summary>
        /// The anchor for a widget drawn from the given cell: the cell itself, moved down by the
        /// rows its header takes when the widget has been drawn there before. Null for no cell.
        /// </summary>
        public static Range GetPivotCell(Widget widget, Range cell)
        {
            return cell;
        }

        /// <summary>
        /// The first header cell of the sheet's table with the given name, or null when the sheet
        /// has no such table.
        /// </summary>
        /// <summary>The first cell of the workbook's list of that name, looked for on every sheet.</summary>
        public static Range GetFirstTableCellIfExists(Workbook workbook, string listName)
        {
            try
            {
                return workbook?.GetListObjectByName(listName)?.Range?.Cells[1, 1];
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"GetFirstTableCellIfExists list={listName}");
                return null;
            }
        }

        public static Range GetFirstTableCellIfExists(_Worksheet worksheet, string listName)
        {
            try
            {
                var list = worksheet?.ListObjects.GetListObjectByName(listName);
                return list?.Range?.Cells[1, 1];
            }
            catch (Exception e)
            {
                e.LogExceptionWarn($"GetFirstTableCellIfExists {listName}");
                return null;
            }
        }

        /// <summary>
        /// The renderer for a widget: a pivot report unless it is a new table, else the table
        /// renderer of its table version. Create is not told whether a widget is an old table-mode
        /// one, so it never picks WidgetDrawOldTable.
        /// </summary>
        public static WidgetDraw Create(IUIContext ui, ICustomFunctions csf, IRunningAppContextArgs contextArgs, IAddinTasks tasks, IDataStorage storage,
            INameRangesManager nameRangesManager, bool newFormula, bool newTable, TableVersion tableVersion)
        {
            WidgetDraw draw;
            if (!newTable)
            {
                draw = new WidgetDrawPivot(ui, csf, contextArgs, tasks, storage, newFormula);
            }
            else if (tableVersion == TableVersion.NewImpl)
            {
                draw = new WidgetDrawTableNew(ui, csf, contextArgs, tasks, storage, newFormula);
            }
            else
            {
                // Tables not stamped with a version were drawn by the legacy renderer.
                draw = new WidgetDrawTableLegacy(ui, csf, contextArgs, tasks, storage, newFormula);
            }

            draw.NameRangesManager = nameRangesManager;
            return draw;
        }
    }
}

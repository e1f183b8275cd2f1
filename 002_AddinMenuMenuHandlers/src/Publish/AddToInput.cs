/*
 * Turns the current Excel selection into named input objects or dispatches a publish request.
 * AddToInput picks an input type from the selected cell's filter formula, value or validation. It
 * then names the cells with the input prefix, either automatically for multi-cell selections or
 * through a dialog for one cell. Finally it writes the updated input list back to the document's
 * data storage. AddRangeToPublishGeneric does no work itself; it forwards to the chart or range
 * publish handler depending on whether a chart is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinUI;
using ExcelExtensions;
using Talvezo.DotNet.Infra.Constants;
using DotNetUtils;
using Talvezo.DotNet.WinUtils.WinForms;

using Excel = Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Publish
{
    [MenuHandlerAttribute(Names = new[] { "add_to_input_menu" })]
    public class AddToInput : PublishMenuItemBase
    {
        // Parses the cell's formula against the known filter functions and looks the result up in
        // the workbook's global or table filter collection by its field id. Returns null when the
        // formula is not a filter, when it is neither global nor table, or when the id is not
        // found.
        private AddinInterfaces.Models.Filters.FilterValues? TryGetFilter(ICallContext context, Excel.Range cell)
        {
            FilterBaseInfo? filterInfo = AddinInterfaces.Models.Filters.Filter.GetFilterBaseInfoFromFormula(
                context.FilePath, cell, context.RunningApp.App.AsExcelApp(),
                Ctrl.Functions.FilterFunction, Ctrl.Functions.GlobalFilterFunction, Ctrl.Functions.GlobalFilterFunctionOLD,
                Ctrl.Functions.FilterFunctionGetParams,
                Ctrl.Functions.TableFilterFunction, Ctrl.Functions.TableListFunction,
                Ctrl.Functions.FunctionFilterFunction, Ctrl.Functions.FunctionListFunction,
                Ctrl.Functions.TableListDateFunction, Ctrl.Functions.FunctionListDateFunction,
                Ctrl.AddinTasks);

            if (filterInfo == null)
                return null;

            if (filterInfo.IsGlobal)
                return Ctrl.GlobalFilters.For(context.FilePath).FindById(filterInfo.Field);

            if (filterInfo.IsTable)
                return Ctrl.TableFilters.For(context.FilePath).FindById(filterInfo.Field);

            return null;
        }

        // The type is resolved once from the whole selection and then applied to every cell added.
        // A null result means a filter that is not list-only, which the caller rejects with a
        // message.
        private InputObjectType? ResolveType(ICallContext context, Excel.Range cell)
        {
            AddinInterfaces.Models.Filters.FilterValues? filter = TryGetFilter(context, cell);
            // A filter cell wins over the value and validation checks below, so a filter cell
            // holding a date never becomes a Calendar.
            if (filter != null)
                return filter.ListOnly ? InputObjectType.FilterList : (InputObjectType?)null;

            if (cell.Value is DateTime)
                return InputObjectType.Calendar;

            if (cell.IsExcelDropdownList())
                return InputObjectType.DropdownList;

            return InputObjectType.Input;
        }

        public override async Task Do(ICallContext context)
        {
            LogHelper.Info(@"AddToInput Range -> Begin");

            // The early returns inside the inner try below still reach the finally, so
            // EndOperation runs on every path after this guard.
            if (IsRunningOrLoading(context, false))
                return;

            try
            {
                Excel.Application app = context.RunningApp.App.AsExcelApp();
                try
                {
                    dynamic sel = app.Selection;

                    Excel.Range? range = (Excel.Range)sel;

                    if (range.IsNullOrEmpty())
                        return;

                    InputObjectType? type = ResolveType(context, range);
                    if (type == null)
                    {
                        Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("OnlyFilterListMessage"));
                        return;
                    }

                    InputObjects allObjects = Ctrl.DataStorage.GetInputObjects(context.RunningApp.Document);

                    if (range.Count > 1)
                    {
                        LogHelper.Info($"Multi Input Select count={range.Count}");
                        var newObjs = new InputObjects();
                        // Generated names are the prefix plus a millisecond counter seeded from
                        // the current time and incremented per named cell. For example, a seed of
                        // 1000 gives the prefix plus 1000, then 1001, so names within one run
                        // never collide.
                        var nameId = DateUtils.UnixTimestampMilliseconds(DateTime.UtcNow);
                        foreach (Excel.Range cell in range.Cells)
                        {
                            // Cells whose existing name already contains the prefix, ignoring
                            // case, are skipped silently. They are neither renamed nor added a
                            // second time.
                            if (!cell.TryGetName().ContainsNoCase(InputNames.InputPrefix))
                            {
                                LogHelper.Info($@"Set name for {cell.TryGetAddress()}");
                                var name = $@"{InputNames.InputPrefix}{nameId++}";
                                cell.TrySetName(name);
                                newObjs.Add(new InputObject { Type = type.Value, Name = name });
                            }
                        }

                        allObjects.AddRange(newObjs);

                        // Analytics are sent only when at least one new cell was added, unlike the
                        // single-cell path, which tracks only after the dialog confirms.
                        if (newObjs.Count > 0)
                            SendTrackAnalytics(context, AnalyticsConstants.ADD_TO_INPUT);
                    }
                    else
                    {
                        if (!range.TryGetName().ContainsNoCase(InputNames.InputPrefix))
                        {
                            // The existing workbook names let the dialog reject a name that is
                            // already taken before it is applied to the range.
                            IEnumerable<string> allNames = Ctrl.NameRangesManager.GetAllWorkbookNameValues(context.RunningApp.Document.AsWorkbook());
                            var dlg = new ConfigureInputObject
                            {
                                Prefix = InputNames.InputPrefix,
                                Context = context,
                                ValidateName = true,
                                NewTitle = "Input Range",
                                NewInputObjectType = type.Value,
                                AllNames = new HashSet<string>(allNames)
                            };

                            using (dlg)
                            {
                                if (dlg.ShowDialog(AddinManager.CurrentContext().ActiveWin32Window()) == DialogResult.OK)
                                {
                                    range.TrySetName(dlg.Result.Name);
                                    allObjects.AddOrUpdate(dlg.Result);
                                    SendTrackAnalytics(context, AnalyticsConstants.ADD_TO_INPUT);
                                }
                            }
                        }
                        else
                        {
                            Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("InputExistsMessage"));
                        }
                    }

                    // The list is written back on every non-failing path, including when the
                    // dialog was cancelled or the input already existed.
                    Ctrl.DataStorage.SetInputObjects(context.RunningApp.Document, allObjects);
                }
                catch (Exception ex)
                {
                    // Errors from the selection or storage work are logged and shown to the user.
                    // The outer catch only logs what escapes from here.
                    Ctrl.Alerts.ErrorMessage(ex.LogExceptionError("AddToInput"), false);
                }
                finally
                {
                    Ctrl.UI.EndOperation();
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("AddToInput");
            }
        }

        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("AddSelectedInputButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsCurrentFileValidAndVersioned(context);
        }
    }

    /// <summary>
    /// The active chart decides the target handler, and the same context is passed on unchanged.
    /// </summary>
    [MenuHandlerAttribute(Names = new[] { "add_to_publish_menu" })]
    public class AddRangeToPublishGeneric : MenuHandlerBase
    {
        public override async Task Do(ICallContext context)
        {
            LogHelper.Info(@"AddToPublish Range -> Begin");

            if (IsRunningOrLoading(context, false))
                return;

            try
            {
                Excel.Application app = context.RunningApp.App.AsExcelApp();
                Excel.Chart ch = app.ActiveChart;

                if (ch != null)
                    await Ctrl.MenuManager.TryGetHandler("add_to_publish_chart_menu")!.Do(context);
                else
                    await Ctrl.MenuManager.TryGetHandler("add_to_publish_range_menu")!.Do(context);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("AddRangeToPublishGeneric");
            }
        }

        public override Bitmap? GetBitmap(ICallContext context)
        {
            return null;
        }

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("CopyPowerPointButton");
        }

        public override bool IsEnabled(ICallContext context)
        {
            return IsCurrentFileValidAndVersioned(context);
        }
    }

    /// <summary>
    /// Common base for publish menu items; it adds nothing beyond MenuHandlerBase.
    /// </summary>
    public abstract class PublishMenuItemBase : MenuHandlerBase
    {
        protected PublishMenuItemBase()
        {
        }
    }
}

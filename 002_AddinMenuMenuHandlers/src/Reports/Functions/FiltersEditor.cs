/*
 * Lists the workbook's filters, or its lists when CreateLists is set, gathered from global
 * filters, table filters and function widget filters, and lets the user add, edit, delete or
 * refresh them. On load the list is filled at once from cached template schemas, then LoadFilters
 * fetches fresh schemas on a background task and refills the list on the UI thread through
 * BeginInvoke. Adding and editing table filters go through a FilterProps dialog that registers the
 * filter and writes name and value cells to the worksheet at the chosen address, while global
 * filters are edited with FilterEditProps. While _isLoading is set, EnableDisable keeps Add, Edit
 * and Delete disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinUI;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// This form lets you edit and delete filters.
    /// </summary>
    public partial class FiltersEditor : AddinBaseForm<FilterValues, EmptyClasses>
    {
        #region Consts & members

        /// <summary>
        /// When true, Add stays enabled even with no used template, and after loading an empty list
        /// gets a prompt to add a global filter.
        /// </summary>
        public bool GlobalFiltersOnly { get; set; }

        /// <summary>
        /// Switches the form to lists: FillFilters keeps only entries whose IsNewListOnly equals
        /// this value, titles and suffixes use list wording, and new filters are created with this
        /// flag.
        /// </summary>
        public bool CreateLists { get; set; }

        public RibbonFilters CurrentRibbonFilters { get; set; }

        /// <summary>
        /// Set to true after a confirmed delete; this form never resets it.
        /// </summary>
        public bool FilterDeleted { get; set; }

        /// <summary>
        /// When false, Add and Edit stay disabled while Delete still follows the selection.
        /// </summary>
        public bool EnableAddEdit { get; set; } = true;
        #endregion

        #region C'tor


        public FiltersEditor()
        {
            InitializeComponent();
        }
        #endregion

        #region Events

        /// <summary>
        /// The first FillFilters uses the cached schemas so entries show immediately; LoadFilters
        /// then refetches and fills the list again.
        /// </summary>
        private void FavoritesEditor_Load(object sender, EventArgs e)
        {
            Init(listBoxCurrentFilters);
            Text = "Manage " + TypeTitle;
            labelSubtitle.Text = "Current " + TypeTitle;
            _templateTables = ControlObjects.TemplatesAPI.GetSchemasFromCache();
            FillFilters();
            LoadFilters();
        }

        private TemplateTables _templateTables;
        /// <summary>
        /// Written only by UpdateLabelText and read by EnableDisable.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// With CreateLists true the window reads "Manage Lists" and the subtitle "Current Lists".
        /// </summary>
        private string TypeTitle
        {
            get { return !CreateLists ? "Filters" : "Lists"; }
        }

        /// <summary>
        /// Suffixes like this one tell the user where an entry comes from, e.g. a global filter
        /// named Region shows as "Region (Global)", or "Region (Global List)" when CreateLists is
        /// true.
        /// </summary>
        private string GlobalText
        {
            get { return !CreateLists ? "(Global)" : "(Global List)"; }
        }

        private string FunctionText
        {
            get { return !CreateLists ? "(Function)" : "(Function List)"; }
        }

        private string TableText
        {
            get { return !CreateLists ? "(Table)" : "(Table List)"; }
        }

        /// <summary>
        /// Two steps run in order: the background task awaits GetSchemas and posts the result to
        /// the UI thread, then posts a second delegate that refills the list and sets the buttons
        /// and status. Both delegates are posted from the same thread one after the other, so the
        /// UI thread runs the assignment of _templateTables before the refill and the Add check
        /// read it.
        /// </summary>
        private void LoadFilters()
        {
            UpdateLabelText(true, "Loading templates.");
            Task.Run(async () =>
            {
                try
                {
                    ControlObjects.TemplatesAPI.DeleteCache();  
                    var templates = await ControlObjects.TemplatesAPI.GetSchemas(Context);
                    BeginInvoke(
                        new System.Action(
                            () =>
                            {
                                _templateTables = templates.Item1;
                                // A null result leaves _templateTables null, which keeps Add
                                // disabled unless GlobalFiltersOnly is set.
                                if (_templateTables == null)
                                {
                                    UpdateLabelText(isLoading: false, "Failed to load templates.");
                                    return;
                                }
                            }));
                }
                catch (Exception err)
                {
                    // Fetch errors are only logged; control falls through so the list and buttons
                    // are still refreshed.
                    ExceptionUtils.LogExceptionError(err, "LoadFilters->AllTemplates");
                }

                BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        FillFilters();
                    }
                    catch (Exception err)
                    {
                        ExceptionUtils.LogExceptionError(err, "LoadFilters->Invoke");
                    }
                    finally
                    {
                        // In finally so buttons and status are updated even when FillFilters
                        // throws.
                        EnableDisable();
                        if (GlobalFiltersOnly)
                        {
                            UpdateLabelText(false,
                                listBoxCurrentFilters.Items.Count == 0 ? "Please add global filter using menu." : "");
                        }
                        else
                        {
                            // The null check comes first because AllUsedTemplates reads
                            // _templateTables directly.
                            var templateExists = _templateTables != null && AllUsedTemplates.Any();
                            buttonAddFilter.Enabled = templateExists;
                            if (!templateExists)
                            {
                                UpdateLabelText(false, "Please add function or table.");
                            }
                            else
                            {
                                UpdateLabelText(false, "");
                            }
                        }

                    }
                }));
            });
        }

        /// <summary>
        /// Rebuilds the list from three sources: global filters, table filters when TableFilters is
        /// non-null, and the custom filters of each function widget in the file. Each entry wraps
        /// its FilterValues in a ControlItem labelled with the display name and a source suffix.
        /// Because Sorted is set, the list box orders entries by their text, so the order of the
        /// loops below does not decide the display order.
        /// </summary>
        private void FillFilters()
        {

            listBoxCurrentFilters.Items.Clear();
            listBoxCurrentFilters.Sorted = true;
            // Global first
            foreach (var filter in ControlObjects.GlobalFilters.For(Context.FilePath))
            {
                // Skips entries of the other kind: with CreateLists false only entries whose
                // IsNewListOnly is false appear.
                if (filter.Filter.IsNewListOnly != CreateLists) continue;
                listBoxCurrentFilters.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<FilterValues>(filter.Filter.DisplayName + " " + GlobalText,
                    filter));
            }

            // Table second
            if (ControlObjects.TableFilters != null)
            {
                foreach (var tableFilter in ControlObjects.TableFilters.For(Context.FilePath))
                {
                    if (tableFilter.Filter.IsNewListOnly != CreateLists) continue;
                    listBoxCurrentFilters.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<FilterValues>(
                        tableFilter.Filter.DisplayName + " " + TableText, tableFilter));
                }
            }

            // custom widget filters last
            foreach (var widget in ControlObjects.WP.Widgets.For(Context).GetFunctionWidgetsByFileName(Context.FilePath, false))
                foreach (var filter in widget.Value.CustomWidgetFilters)
                {
                    if (filter.Filter.IsNewListOnly != CreateLists) continue;
                    // Function entries also carry the widget's schema name, e.g. "Amount
                    // (Function) (Sales)".
                    listBoxCurrentFilters.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<FilterValues>(
                        filter.Filter.DisplayName + " " + FunctionText + " (" +
                        filter.Widget.SafeSchemaName() + ")", filter));
                }
        }

        /// <summary>
        /// _isLoading changes at once on the calling thread, but the label and buttons change later
        /// on the UI thread through BeginInvoke, which lets the background task in LoadFilters call
        /// this too.
        /// </summary>
        private void UpdateLabelText(bool isLoading, string str)
        {
            _isLoading = isLoading;
            BeginInvoke(new System.Action(() =>
            {
                labelStatus.Text = str;
                EnableDisable();
            }));
        }
        

        private void buttonOK_Click(object sender, EventArgs e)
        {
            
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            
        }
        /// <summary>
        /// Add needs EnableAddEdit and either GlobalFiltersOnly or at least one used template; the
        /// null check keeps AllUsedTemplates from being evaluated on null. While loading, Add, Edit
        /// and Delete are all disabled; otherwise Edit needs a selection and EnableAddEdit, and
        /// Delete only a selection. Refresh is not touched here.
        /// </summary>
        protected override void EnableDisable()
        {
            base.EnableDisable();
            var item = SelectedListItem;
            buttonAddFilter.Enabled = EnableAddEdit &&
                (GlobalFiltersOnly || (_templateTables != null && AllUsedTemplates.Any()));

            if (_isLoading)
            {
                buttonAddFilter.Enabled = buttonEditFilter.Enabled = buttonDeleteFilter.Enabled = false;
                return;

            }
            buttonEditFilter.Enabled = item != null && EnableAddEdit;
            buttonDeleteFilter.Enabled = item != null;
        }

        #endregion

        private void listBoxCurrentFilters_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Keeps Edit and Delete in step with the selection.
            EnableDisable();
        }

        /// <summary>
        /// Collects the FilterValues of every entry in the list, of all three sources, so
        /// FilterProps can see what already exists; an empty list gives an empty collection.
        /// </summary>
        private FilterValuesList AllFilters()
        {
            var filters = new FilterValuesList();
            if (listBoxCurrentFilters.Items.Count == 0) return filters;
            foreach (var item in listBoxCurrentFilters.Items)
            {
                filters.Add((item as Talvezo.DotNet.WinUtils.WinForms.ControlItem<FilterValues>).Value);
            }
            return filters;
        }

        /// <summary>
        /// Keeps only the loaded templates whose Id appears in the template ids of this context's
        /// widgets or dynamic ranges. It is evaluated anew on each access and needs _templateTables
        /// to be non-null.
        /// </summary>
        private TemplateTables AllUsedTemplates => new TemplateTables(_templateTables.Where(a =>
            ControlObjects.WP.Widgets.For(Context).AllTemplateIds.Contains(a.Id)
            || ControlObjects.DynamicRangesData.For(Context).AllTemplateIds.Contains(a.Id)
        ));

        /// <summary>
        /// Opens FilterProps with the used templates and existing filters; the scope section is
        /// shown only for filters, not lists. On OK it sends an analytics event, resolves the
        /// target range on the running app's sheet from the address the dialog returned, and
        /// branches on whether a function was chosen.
        /// </summary>
        private void buttonAddFilter_Click(object sender, EventArgs e)
        {
            var addFilterForm = new FilterProps()
            {
                AllTemplateTables = AllUsedTemplates,
                ExistingFilters = AllFilters(),
                ControlObjects = ControlObjects,
                EnableScopeSection = !CreateLists,
                Context = Context,
                Title = ControlObjects.RM.GetString("AddTableFilterOrFunction")
            };

            using (addFilterForm)
            {
                if (addFilterForm.ShowDialog(this) == DialogResult.OK)
                {
                    var analyticsData = new AnalyticsDataExcel(
                        CreateLists ? AnalyticsConstants.ADD_NEW_LIST : AnalyticsConstants.ADD_NEW_TABLE_FILTER, Context);
                    ControlObjects.API.SendTrackAnalytics(analyticsData,Context.Cts.Token);
                    var selectedData = addFilterForm.SelectedFilterInfo;
                    Range range = Context.RunningApp.Sh.AsWorksheet().Range[addFilterForm.AddToAddress];

                    // function filter or list
                    if (selectedData.Function != null)
                    {
                        // A chosen function means the filter belongs to that widget:
                        // AddOrUpdateFilter registers it, and its cells are written in green for
                        // lists and brown for filters.
                        var widget = ControlObjects.WP.Widgets.For(Context).GetFunctionById(selectedData.Function.Id);
                        var filterValue = widget.AddOrUpdateFilter(Context, selectedData.SelectedTemplateField,
                            selectedData.SelectedFilterDisplayName, CreateLists,
                            ControlObjects.FilterPublishEvents);

                        BuildFilter(widget, filterValue.Filter, filterValue.Filter.IsNewListOnly ? Color.Green : Color.Brown,
                            range);
                    }
                    else
                    {
                        // Otherwise a table filter is created; if AddOrReplaceFilter returns null
                        // the method logs and returns without touching the ribbon, the sheet or
                        // the list.
                        var filter = new TableFilter(selectedData.SelectedTemplateField, CreateLists);
                        var filterValues = ControlObjects.TableFilters.AddOrReplaceFilter(Context, filter, null);

                        if (filterValues == null)
                        {
                            LogHelper.Error($"Failed to add table filter value {filter.Id}");
                            return;
                        }

                        LogHelper.Info($"Filter scope is global -> add to ribbon {filter.Id}");
                        // The new table filter is put on the ribbon with the chosen name and order
                        // before its cells are written, green for lists and aquamarine for
                        // filters.
                        Context.File.AddRibbonFilter(Context,
                            new RibbonTableFilter(filterValues, selectedData.SelectedFilterDisplayName, selectedData.SelectedFilterOrder));
                        BuildTableFilter(filter,
                            filter.IsNewListOnly ? Color.Green : Color.Aquamarine, range);
                    }

                    // Reloads so the new entry appears; this also fetches the schemas again.
                    LoadFilters();

                }
            }
        }

        /// <summary>
        /// Writes the name cell at range with the list or filter name function, then the value cell
        /// on the row after the cell it returns, both tied to the widget's control named range. The
        /// value cell's place depends on the name cell's result, so the order cannot be swapped;
        /// the font color applies only to the name cell.
        /// </summary>
        protected void BuildFilter(Widget widget, FilterBase filter, Color fontColor, Range range)
        {
            var left =
                ControlObjects.AddinTasks.CreateAndFormatFilterNameCell(filter,
                    filter.IsNewListOnly
                        ? ControlObjects.Functions.FunctionListNameFunction
                        : ControlObjects.Functions.FunctionFilterNameFunction, widget.WidgetControlNamedRange, fontColor,
                    range);

            ControlObjects.AddinTasks.CreateAndFormatFilterValueCell(filter,
                filter.IsNewListOnly
                    ? ControlObjects.Functions.FunctionListFunction
                    : ControlObjects.Functions.FunctionFilterFunction, widget.WidgetControlNamedRange, left.NextRow());
        }

        /// <summary>
        /// Recalculates the table filter first, then writes name and value cells the same way as
        /// BuildFilter, keyed to a named range generated from the filter id.
        /// </summary>
        protected void BuildTableFilter(TableFilter tableFilter, Color fontColor, Range range)
        {
            ControlObjects.TableFilters.RecalculateFilter(Context, tableFilter);
            var tid = TableFilter.GenerateTableFilterControlNamedRange(tableFilter.Id);
            var left =
                ControlObjects.AddinTasks.CreateAndFormatFilterNameCell(tableFilter,
                    tableFilter.IsNewListOnly
                        ? ControlObjects.Functions.TableListNameFunction
                        : ControlObjects.Functions.TableFilterNameFunction, tid, fontColor,
                    range);
            var functionToUse = ControlObjects.Functions.TableFilterFunction;
            // For filters the value cell uses TableFilterFunction; for lists a DateTime column
            // takes TableListDateFunction and any other type TableListFunction.
            if (tableFilter.IsNewListOnly)
            {
                functionToUse = tableFilter.DataType == DataType.DateTime ? ControlObjects.Functions.TableListDateFunction
                    : ControlObjects.Functions.TableListFunction;
            }
            ControlObjects.AddinTasks.CreateAndFormatFilterValueCell(
                tableFilter, functionToUse, tid, left.NextRow());
        }

        /// <summary>
        /// Editing replaces the filter instead of changing it: on OK the old filter is removed by
        /// id, then a new TableFilter is built from the chosen template field, added, put on the
        /// ribbon and written to the sheet at the new address. If AddOrReplaceFilter returns null,
        /// the method returns with the old filter already removed. Exceptions are logged and not
        /// rethrown.
        /// </summary>
        private void EditTableFilter(FilterValues oldFilterValues)
        {
            try
            {
                var addFilterForm = new FilterProps()
                {
                    AllTemplateTables = AllUsedTemplates,
                    ExistingFilters = AllFilters(),
                    ControlObjects = ControlObjects,
                    Context = Context,
                    EditTableFunction = true,
                    Title = ControlObjects.RM.GetString("EditTableFilter") + " - " + oldFilterValues.Filter.DisplayName
                };

                using (addFilterForm)
                {
                    if (addFilterForm.ShowDialog(this) == DialogResult.OK)
                    {
                        var selectedData = addFilterForm.SelectedFilterInfo;
                        Range range = Context.RunningApp.Sh.AsWorksheet().Range[addFilterForm.AddToAddress];

                        var oldId = oldFilterValues.Filter.Id;
                        ControlObjects.TableFilters.RemoveFilter(Context, oldId);
                        // create table filter
                        var tableFilter = new TableFilter(selectedData.SelectedTemplateField, CreateLists);
                        var filterValue = ControlObjects.TableFilters.AddOrReplaceFilter(Context, tableFilter, null);

                        if (filterValue == null)
                        {
                            LogHelper.Error(
                                $"{GetType().Name}.{nameof(EditTableFilter)} -  Failed to add table filter value {tableFilter.Id}");
                            return;
                        }

                        Context.File.AddRibbonFilter(Context,
                            new RibbonTableFilter(filterValue, selectedData.SelectedFilterDisplayName, selectedData.SelectedFilterOrder));
                        BuildTableFilter(tableFilter,
                            tableFilter.IsNewListOnly ? Color.Green : Color.Aquamarine, range);

                        LoadFilters();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(EditTableFilter)}");
            }
        }

        /// <summary>
        /// Global entries go to EditGlobalFilter and all others to EditTableFilter.
        /// </summary>
        private void buttonEdit_Click(object sender, EventArgs e)
        {
            var item = SelectedListItem;
            if (item == null) return;

            if (item.Value.Filter.IsGlobal)
            {
                EditGlobalFilter(item);
            }
            else
            {
                EditTableFilter(item.Value);
            }

 
        }

        /// <summary>
        /// The dialog starts from the ribbon entry when one exists, using its custom name and order
        /// through ToIntOrZero, otherwise from the filter's display name with order 0. Order can be
        /// edited only for table filters, and the show-in-ribbon choice only for lists.
        /// </summary>
        private void EditGlobalFilter(Talvezo.DotNet.WinUtils.WinForms.ControlItem<FilterValues> item)
        {
            try
            {
                string name = item.Value.Filter.DisplayName;
                int order = 0;
                var rf = Context.File.GetRibbonFilter(item.Value.Filter.Id);
                if (rf != null)
                {
                    name = rf.CustomName;
                    order = rf.CustomOrderOnRibbon.ToIntOrZero();
                }
                var editForm = new FilterEditProps()
                {
                    ControlObjects = ControlObjects,
                    Context = Context,
                    EnableOrder = item.Value.Filter is TableFilter,
                    EnableShowInRibbon = item.Value.Filter.IsNewListOnly,
                    SelectedFilterInfo = new SelectedData()
                    {
                        SelectedFilterOrder = order,
                        SelectedFilterDisplayName = name,
                        SelectedTemplateField =
                            new TemplateField()
                            {
                                TableId = item.Value.Filter.TableId,
                                Id = item.Value.Filter.Id
                            },
                        ShowInRibbon = (rf != null)
                    }
                };
                using (editForm)
                {
                    if (editForm.ShowDialog(this) == DialogResult.OK)
                    {
                        // With a ribbon entry its name and order are changed in place, and it is
                        // removed only when the show-in-ribbon option is enabled and unticked.
                        if (rf != null)
                        {
                            rf.CustomName = editForm.SelectedFilterInfo.SelectedFilterDisplayName;
                            rf.CustomOrderOnRibbon = editForm.SelectedFilterInfo.SelectedFilterOrder;
                            if (editForm.EnableShowInRibbon)
                            {
                                if (!editForm.SelectedFilterInfo.ShowInRibbon)
                                {
                                    Context.File.RemoveRibbonFilter(Context, rf.GetKey());
                                }
                            }
                        }
                        else
                        {
                            // Without a ribbon entry one is added only when the option is enabled
                            // and ticked; the filter's own display name is updated only in this
                            // branch.
                            if (editForm.EnableShowInRibbon)
                            {
                                if (editForm.SelectedFilterInfo.ShowInRibbon)
                                {
                                    Context.File.AddRibbonFilter(Context,
                                        new RibbonTableFilter(item.Value, editForm.SelectedFilterInfo.SelectedFilterDisplayName,
                                            editForm.SelectedFilterInfo.SelectedFilterOrder));
                                }
                            }
                            item.Value.Filter.UpdateDisplayName(editForm.SelectedFilterInfo.SelectedFilterDisplayName);
                        }

                        // Both paths save the widget filters and the ribbon filters to the
                        // document before reloading.
                        ControlObjects.WP.SaveFileWidgetFilters(Context);

                        ControlObjects.DataStorage.SaveRibbonFilters(Context.RunningApp.Document,
                            Context.File.GetRibbonObjects());
                        LoadFilters();


                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(EditGlobalFilter)}");
            }
        }

        private void buttonRefresh_Click(object sender, EventArgs e)
        {
            // Clears the cache and reloads, the same path used after each change.
            LogHelper.Info("buttonRefresh_Click");
            ControlObjects.TemplatesAPI.DeleteCache();
            LoadFilters();

        }

        private void buttonDeleteFilter_Click(object sender, EventArgs e)
        {
            // After confirmation the entry is removed by its runtime type: function filters
            // through their own widget, which also gets the publish events and the named range
            // manager, global and table filters through their collections. Any other type throws.
            if (MessageBox.Show(
                    ControlObjects.RM.GetString("ConfirmQuestion"),
                    ControlObjects.RM.GetString("TalveZo"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question)
                == DialogResult.Yes)
            {
                // Delete is enabled only with a selection, so an item is expected here.
                var item = SelectedListItem;
                switch (item.Value.Filter)
                {
                    case FunctionFilter functionFilter:
                       
                        item.Value.Widget.RemoveFilter(Context, item.Value.Filter.Id, ControlObjects.FilterPublishEvents,
                            ControlObjects.NameRangesManager);
                        break;
                    case GlobalFilter globalFilter:
                        ControlObjects.GlobalFilters.RemoveFilter(Context, item.Value.Filter.Id);
                        break;
                    case TableFilter tableFilter:
                        ControlObjects.TableFilters.RemoveFilter(Context, item.Value.Filter.Id);
                        break;
                    default:
                        throw new Exception("Unknown filter.");
                }
                // Set before the reload so callers can see a delete happened even if the reload
                // later fails.
                FilterDeleted = true;

                LoadFilters();
                
            }
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            
        }
    }
}

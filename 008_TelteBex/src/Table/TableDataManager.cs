/*
 * Keeps Excel table widgets in a workbook in step with the server: it refreshes their data, adds a
 * new table by schema id, and handles cloned copies of tables as detached objects. RefreshData
 * works out which tables belong to the file and passes them to the overload that takes a widget
 * list; BeforeDataFill and AfterDataFill raise the table refresh events around the fill. Init
 * registers the manager with the detached-objects manager. GetDetachedObjects finds cloned list
 * objects and their source tables; Repair and Remove then rename a clone, collect the sheet's
 * named ranges tied to the source id through IsTableNameRange, and delete them in one batch. After
 * each server call or ConfigureAwait(false) await, the code awaits the UI synchronization context
 * before it touches workbook objects again.
 */
using TelteBex.Functions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Data;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Infra.Constants;
using Talvezo.DotNet.ServerModels;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Talvezo.DotNet.WinUtils;

namespace TelteBex.Table
{
    /// <summary>
    /// Serves as a data provider for table widgets and as a repair handler for their cloned list
    /// objects, using the shared ControlObjects held by the base class.
    /// </summary>
    public class TableDataManager : DataManagerBase, IServerDataProvider, IRepairObjectsHandler
    {

        public TableDataManager(ControlObjects ctrl) : base(ctrl)
        {
        }

        /// <summary>
        /// base.Init runs before registration, so the manager is set up by its base before the
        /// detached-objects manager can call it as a handler.
        /// </summary>
        public override void Init()
        {
            base.Init();
            _ctrl.DetachedObjectsManager.RegisterHandler(this);
        }

        /// <summary>
        /// Returns false without refreshing when table refresh is disabled for the document or the
        /// file has no new-style table widgets. Otherwise it returns whatever the widget-list
        /// overload returns.
        /// </summary>
        public async Task<bool> RefreshData(ICallContext context, bool deleteAndRecalcData, 
            bool refreshPivotsAndConnections, AnalyticsData analytics = null)
        {
            // Switches to the UI context first, because the disabled check and the widget lookup
            // both read the running document.
            await _ctrl.UI.SynchronizationContext;

            if (_ctrl.DataStorage.IsDrTablesRefreshDisabled(context.RunningApp.Document))
            {
                LogHelper.Info($"Refresh tables is disabled -> {context.FilePath}");
                return false;
            }

            var tables = _ctrl.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath);
            if (tables.IsNullOrEmpty())
            {
                LogHelper.Info($"No tables found -> {context.FilePath}");
                return false;
            }

            // deleteAndRecalcData, refreshPivotsAndConnections and analytics are passed through
            // unchanged; this method only selects which tables are refreshed.
            var res = await RefreshData(context, deleteAndRecalcData, tables, refreshPivotsAndConnections, analytics);

            return res;
        }

        /// <summary>
        /// Runs just before the table data fill and raises the before-refresh event with the same
        /// widget set that is about to be filled.
        /// </summary>
        protected override void BeforeDataFill(ICallContext context, Widgets tables)
        {
            _ctrl.WidgetEventsPublisher.RaiseBeforeTablesDataRefresh(context, tables);
        }

        /// <summary>
        /// Runs after the fill and raises the after-refresh event for the same tables.
        /// </summary>
        protected override void AfterDataFill(ICallContext context, Widgets tables)
        {
            _ctrl.WidgetEventsPublisher.RaiseAfterTablesDataRefresh(context, tables);
        }

        /// <summary>
        /// Published items are kept by the publish-object manager; this provider has none.
        /// </summary>
        public List<string> GetSheetNamesWithDeletedPublishItems(ICallContext context) => new List<string>();

        /// <summary>
        /// Returns null when the id already exists in this file, when the server has no schema,
        /// when a date-picker filter has no date picker value to use, or when an exception occurs.
        /// When the fetched data is empty or in error and ignoreEmptyOrError is false, it returns
        /// the widget without registering it.
        /// </summary>
        public async Task<Widget> AddOrUpdate(ICallContext context, int id, bool getData, bool ignoreEmptyOrError)
        {
            try
            {

                // enable widget events
                _ctrl.WidgetEventsPublisher.EnableWidgetEvents = true;
                // Both widget and filter events are switched on before the widget is created, so
                // its data fetch and registration can publish events.
                _ctrl.FilterPublishEvents.EnableFilterEvents = true;

                // check if id is already exists
                if (_ctrl.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath).GetWidgetsBySchemaId(id).Any())
                {
                    LogHelper.Error($"Table {id} already exists.");
                    return null;
                }

                // query server and retrieve last schema
                var (schema, http) = await _ctrl.API.GetWidgetSchema(context,
                    id,
                    WidgetBaseInfo.BuildWidgetKey(id, 0),
                    WidgetKind.Table);

                // The http result is not checked here; a null schema is the only sign of failure
                // that this method uses.
                if (schema == null)
                {
                    LogHelper.Error($"Can't find table id {id}");
                    return null;
                }
                
                if (schema.Filters != null)
                {
                    // The date picker check runs only if at least one filter is connected to the
                    // date picker, where the flag is read with ToBoolOrDefault.
                    if (schema.Filters.Any(x => x.IsConnectedToDatepicker.ToBoolOrDefault()))
                    {
                        if (!_ctrl.DatePickerManager.IsDatePickerValueExists(context))
                        {
                            // The cached schema for this id is dropped before the method returns
                            // null with the user alert.
                            _ctrl.API.ClearWidgetSchemaCache(id);
                            LogHelper.Error($"Excel table id: {id} with a date picker reference to a file without date picker.");
                            _ctrl.Alerts.InfoMessage(_ctrl.RM.GetString("DatePickerWithExTableWarning"), false, "Close");
                            return null;
                        }
                    }
                }

                // retrieve last schema
                var widget = new Widget(context.FilePath, id, 0, true) { Schema = schema };
                // Key 0 is used as the widget's second key part, the same part used to build the
                // schema key above. LastRefresh comes from the schema's UpdateTime, and the widget
                // is marked as a new table with TableVersion.old.
                widget.Config = new WidgetConfig
                {
                    Key = widget.Key,
                    TableMode = false,
                    LastRefresh = widget.Schema.UpdateTime,

                    NewFormula = false,
                    NewTable = true,
                    Kind = WidgetKind.Table,
                    WidgetName = widget.Schema.Name,
                    TableVersion = TableVersion.old
                };

                // The widget control is attached before any data fetch; the error path further
                // down removes it again through the same named-range manager.
                widget.SetWidgetControl(context.RunningApp, _ctrl.NameRangesManager);

                // fetch data
                if (getData)
                {
                    // GetDataWithDependencies gets a one-widget collection, and Ctrl is set on
                    // that collection because it is built here rather than taken from the widget
                    // store.
                    await GetDataWithDependencies(context, new Widgets(widget) { Ctrl = _ctrl}).ConfigureAwait(false);

                    // The await before this uses ConfigureAwait(false), so the code returns to the
                    // UI context before it reads widget state or touches the workbook.
                    await _ctrl.UI.SynchronizationContext;
                }

                // The empty-or-error check applies only when data was fetched; with getData false
                // the widget is always registered.
                if (!ignoreEmptyOrError & getData)
                {
                    if (widget.HasLastError || (widget.WidgetDataForTable != null && widget.WidgetDataForTable.IsEmpty))
                    {
                        widget.RemoveWidgetControl(context.RunningApp.Document.AsWorkbook(), _ctrl.NameRangesManager);
                        LogHelper.Error($"Error getting widget -> {WidgetHelpers.SafeSchemaId(widget)}");
                        return widget;
                    }
                }

                // Only this path stores the widget, adding it or replacing an entry with the same
                // key in the file's widget collection.
                _ctrl.WP.Widgets.For(context).AddOrReplaceWidget(context, widget);
                return widget;
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method falls through to return null.
                ex.LogExceptionError("AddOrUpdate");
            }

            return null;
        }

        /// <summary>
        /// Asks the server to clone the source table's schema for the worksheet, which gives a new
        /// schema id. It then rewrites the list object name and the sheet's table named ranges from
        /// the old id to the new one, and finishes by passing the new config and schema to the
        /// AddOrUpdate overload that takes them. It returns false at each failed step and true at
        /// the end.
        /// </summary>
        public async Task<bool> Repair(ICallContext context, IDetachedObject obj)
        {
            LogHelper.Info("TableDataManager --> Repair entered");
            try
            {
                var clonedWidget = obj as ClonedWidget;
                if (clonedWidget == null)
                {
                    LogHelper.Error("TableDataManager --> Repair failed to cast obj");
                    return false;
                }

                // CloneTableWidget receives the source id, its key with second part 0, and the
                // clone's worksheet name.
                var (schema, http) = await _ctrl.API.CloneTableWidget(context, clonedWidget.Id,
                    WidgetBaseInfo.BuildWidgetKey(clonedWidget.Id, 0),
                    clonedWidget.WorksheetName).ConfigureAwait(false);

                await _ctrl.UI.SynchronizationContext;

                // Any of a missing http result, an unsuccessful http result or a null schema ends
                // the repair before the workbook is changed.
                if (http == null || !http.Success || schema == null)
                {
                    LogHelper.Error($"TableDataManager --> Repair failed to clone {clonedWidget.Id}");
                    return false;
                }
                // retrieve last schema
                var widget = new Widget(context.FilePath, schema.Id, 0, true) { Schema = schema };
                var workbook = context.RunningApp.Document.AsWorkbook();
                var listObject = workbook.GetListObjectByName(clonedWidget.ListObjectName);
                // The sheet is resolved through the list object, so the named-range search below
                // is limited to the sheet that holds the clone.
                var worksheet = listObject.SafeGetParentSheet();
                if (worksheet == null)
                {
                    return false;
                }
                LogHelper.Info($"TableDataManager --> Repair  listObject:{listObject.Name} in:{worksheet.Name}");
                // Example: with source id 12 and new id 57, a name beginning with DR_LIST_PREFIX
                // followed by "12_0" and a suffix becomes DR_LIST_PREFIX followed by "57_0" and
                // the same suffix, and the match keeps only the part up to "57_0". If the name
                // does not begin with DR_LIST_PREFIX, nothing matches and the repair stops.
                var matches = Regex.Matches(listObject.Name.Replace(
                    $"{clonedWidget.Id}", $"{widget.SchemaId}"),
                    $@"(^{WidgetTableConstants.DR_LIST_PREFIX}\d+_0)");
                if (matches.Count > 0 && matches[0].Success && !matches[0].Value.IsNullOrWhiteSpace())
                {
                    listObject.SafeRenameListObject(matches[0].Value);
                }
                else
                {
                    LogHelper.Error("TableDataManager --> Repair failed rename table");
                    return false;
                }
                LogHelper.Info($"TableDataManager --> Repair  listObject new name:{listObject.Name}");

                // Old names are collected here and deleted in a single call after the loop, not
                // while the names are being enumerated.
                var nrsToDelete = new HashSet<string>();
                var nrManager = _ctrl.NameRangesManager;
                foreach (var nr in nrManager.GetWorksheetNamesByPredicate(workbook, worksheet as Worksheet, 
                    value => IsTableNameRange(value, clonedWidget.Id)))
                {
                    try
                    {
                        LogHelper.Info($"TableDataManager --> Repair  found name:{nr.Name}");
                        // Only the first "_{id}_", the one right after the table prefix, is
                        // swapped, so a field id or value hash holding the same digits is kept.
                        var newName = new Regex($"(?<=_){clonedWidget.Id}(?=_)").Replace(nr.Name, $"{widget.SchemaId}", 1);
                        // Removes any sheet qualifier: "Sheet1!X" becomes "X". When there is no
                        // "!", IndexOf returns -1, the offset is 0, and the whole name is kept.
                        newName = newName.Substring(newName.IndexOf("!", System.StringComparison.Ordinal) + 1);
                        // The name's target is read back as an A1 address and resolved on this
                        // worksheet, which gives a Range to which the new name can be attached.
                        var range = worksheet.Range[nr.RefersToRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing), Type.Missing];
                        if (range == null)
                        {
                            LogHelper.Warn($"TableDataManager --> Repair  range is null for {nr.Name}");
                            continue;
                        }
                        LogHelper.Info($"TableDataManager --> Repair  found name({nr.Name}) "+
                            $"range({range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)}) "+ 
                            $"worksheet ({range.Worksheet.Name}) - new name {newName}");
                        if (!range.TrySetName(newName))
                        {
                            LogHelper.Warn($"TableDataManager --> Repair  failed to set new name {newName}");
                        }
                        nrsToDelete.Add(nr.Name);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one name is logged and the loop goes on with the remaining
                        // names.
                        ex.LogExceptionError("TableDataManager --> Repair");
                    }
                }
                nrManager.DeleteNameRanges(workbook, nrsToDelete);

                // create named ranges ...
                widget.Config = new WidgetConfig
                {
                    Key = widget.Key,
                    TableMode = false,
                    LastRefresh = widget.Schema.UpdateTime,

                    NewFormula = false,
                    NewTable = true,
                    Kind = WidgetKind.Table,
                    WidgetName = widget.Schema.Name,
                    TableVersion = TableVersion.old
                };

                // The control is attached before the data fetch, as in AddOrUpdate.
                widget.SetWidgetControl(context.RunningApp, _ctrl.NameRangesManager);
                // fetch data
                await AddOrUpdate(context, widget.Config, schema).ConfigureAwait(false);

                // The AddOrUpdate await above uses ConfigureAwait(false), so the code returns to
                // the UI context before the method ends.
                await _ctrl.UI.SynchronizationContext;

                schema = null;
                http = null;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("TableDataManager --> Repair failure");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Detaches a clone instead of repairing it. Every DR_LIST_PREFIX in the list object's name
        /// is replaced with DR_CLONED_LIST_PREFIX, and the sheet's named ranges for the source id
        /// are deleted. No server call is made.
        /// </summary>
        public async Task<bool> Remove(ICallContext context, IDetachedObject obj)
        {
            LogHelper.Info("TableDataManager --> Remove entered");
            try
            {
                var clonedWidget = obj as ClonedWidget;
                if (clonedWidget == null)
                {
                    LogHelper.Error("TableDataManager --> Remove failed to cast obj");
                    return false;
                }
                var workbook = context.RunningApp.Document.AsWorkbook();
                var listObject = workbook.GetListObjectByName(clonedWidget.ListObjectName);
                var worksheet = listObject.SafeGetParentSheet();
                if (worksheet == null)
                {
                    return false;
                }
                LogHelper.Info($"TableDataManager --> Remove  listObject:{listObject.Name} in:{worksheet.Name}");
                // string.Replace replaces every occurrence of the prefix in the name, not only the
                // leading one.
                var newName = listObject.Name.Replace(
                    WidgetTableConstants.DR_LIST_PREFIX,
                    WidgetTableConstants.DR_CLONED_LIST_PREFIX);
                listObject.SafeRenameListObject(newName);
                LogHelper.Info($"TableDataManager --> Remove  listObject new name:{listObject.Name}");
                var nrsToDelete = new HashSet<string>();
                var nrManager = _ctrl.NameRangesManager;
                foreach (var nr in nrManager.GetWorksheetNamesByPredicate(workbook, worksheet as Worksheet, 
                    value => IsTableNameRange(value, clonedWidget.Id)))
                {
                    // Each name is only collected here, and the batch delete happens after the
                    // loop.
                    try
                    {
                        LogHelper.Info($"TableDataManager --> Remove  found name:{nr.Name}");
                        nrsToDelete.Add(nr.Name);
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionError("TableDataManager --> Remove");
                    }
                }
                nrManager.DeleteNameRanges(workbook, nrsToDelete);
                await _ctrl.UI.SynchronizationContext;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("TableDataManager --> Remove failure");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the cloned tables found so far, even when an exception cuts the scan short; with
        /// no clones it returns an empty list. A non-null worksheetName limits the results to
        /// clones on that sheet.
        /// </summary>
        public List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheetName = null)
        {
            LogHelper.Info("TableDataManager --> GetDetachedObjects");
            var clonedObjectNames = new List<string>();
            var objectNames = new List<string>();
            var clonedTables = new List<ClonedWidget>();
            try
            {
                var workbook = context.RunningApp.Document.AsWorkbook();
                foreach (var tableNameWsName in workbook.GetListObjectsNameContains(WidgetTableConstants.DR_LIST_PREFIX))
                {
                    // Names that do not match the cloned pattern, and clones on other sheets when
                    // a sheet is given, are kept in objectNames as possible source tables.
                    if (!Regex.Match(tableNameWsName.Key, WidgetTableConstants.DR_CLONED_LIST_REGEX).Success
                        || (worksheetName != null && worksheetName != tableNameWsName.Value))
                    {
                        objectNames.Add(tableNameWsName.Key);
                        continue;
                    }
                    clonedObjectNames.Add(tableNameWsName.Key);
                }
                var tables = _ctrl.WP.Widgets.For(context).GetNewTableWidgetsByFileName(context.FilePath);
                foreach (var clonedTableName in clonedObjectNames)
                {
                    var clonedObject = workbook.GetListObjectByName(clonedTableName);
                    if (clonedObject != null)
                    {
                        LogHelper.Info($"TableDataManager --> GetDetachedObjects found cloned table {clonedTableName}");
                        // The source is the first name in objectNames that appears inside the
                        // cloned name and matches the plain table pattern.
                        var source = objectNames.Find(t => clonedTableName.Contains(t)
                                                           && Regex.Match(t, WidgetTableConstants.DR_LIST_REGEX).Success);
                        if (source != null)
                        {
                            var sheet = clonedObject.Range.TryGetParentSheet();
                            if (sheet != null)
                            {
                                // The source must still have a widget in this file; if it does
                                // not, the clone is skipped.
                                var table = tables.GetTableByName(source);
                                if (table == null)
                                {
                                    LogHelper.Info($"TableDataManager --> cannot get source table widget for {source}");
                                    continue;
                                }
                                var hasStartNamedRange = _ctrl.NameRangesManager.IsExistsNamedValueContains(
                                    workbook,
                                    sheet,
                                    $"{WidgetTableConstants.NAMED_RANGE_TABLE_TEMPLATE}{table.SchemaId}");
                                var hasEndNamedRange = _ctrl.NameRangesManager.IsExistsNamedValueContains(
                                    workbook,
                                    sheet,
                                    $"{WidgetTableConstants.END_NAMED_RANGE_TABLE_TEMPLATE}{table.SchemaId}");
                                // clonedObject is non-null at this point, so this value depends
                                // only on whether its Range exists.
                                var hasTableRange = (clonedObject?.Range != null);

                                // Example: a clone with a usable range passes whatever its named
                                // ranges are; a clone with no range passes only when both start
                                // and end named ranges contain the source schema id.
                                if (!CanCloneTable(hasStartNamedRange, hasEndNamedRange, hasTableRange))
                                {
                                    LogHelper.Info($"TableDataManager --> GetDetachedObjects table {clonedTableName} cannot be surfaced " +
                                                   $"(hasStart={hasStartNamedRange}, hasEnd={hasEndNamedRange}, hasRange={hasTableRange}); " +
                                                   "needs a usable range or both start and end named ranges");
                                    continue;
                                }

                                // A clone without a start named range is still returned, with a
                                // warning, so it can be repaired or removed.
                                if (!hasStartNamedRange)
                                {
                                    LogHelper.Warn($"TableDataManager --> GetDetachedObjects surfacing unlinked table {clonedTableName} " +
                                                   $"(no start named range on its sheet; source {source}) for Repair/Remove");
                                }

                                // Id and Name come from the source table widget rather than from
                                // the clone; Repair and Remove use this Id to find named ranges
                                // and to request the server clone.
                                clonedTables.Add(new ClonedWidget()
                                {
                                    ListObjectName = clonedTableName,
                                    Range = clonedObject.Range,
                                    Name = table.SchemaName,
                                    Id = table.SchemaId,
                                });
                            }
                        }
                        else
                        {
                            LogHelper.Info("TableDataManager --> GetDetachedObjects source table is not in this file");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionError("TableDataManager --> GetDetachedObjects failure");
            }
            // Each ClonedWidget is cast to IDetachedObject, the type that the handler interface
            // returns.
            return clonedTables.Select(clonedTable => (IDetachedObject)clonedTable).ToList();
        }

        /// <summary>
        /// Tells the caller which concrete detached type this handler produces, the same type that
        /// Repair and Remove cast to.
        /// </summary>
        public Type GetDetachObjectType() => typeof(ClonedWidget);

        /// <summary>
        /// A usable range alone is enough; otherwise both named ranges are needed. For example,
        /// (true, false, false) gives false and (true, true, false) gives true.
        /// </summary>
        public bool CanCloneTable(bool hasStartNamedRange, bool hasEndNamedRange, bool hasTableRange)
        {
            return hasTableRange || (hasStartNamedRange && hasEndNamedRange);
        }

        /// <summary>
        /// True only when the name carries one of the four table prefixes directly followed by the
        /// id and "_", so id 12 does not match names built for 120 or 312, nor a field 12 of
        /// another table.
        /// </summary>
        private bool IsTableNameRange(string name, int tableId) =>
            name.Contains($"{WidgetTableConstants.FIELD_COL_PREFIX}{tableId}_")
             || name.Contains($"{WidgetTableConstants.FIELD_PIVOT_PREFIX}{tableId}_")
             || name.Contains($"{WidgetTableConstants.NAMED_RANGE_TABLE_TEMPLATE}{tableId}_")
             || name.Contains($"{WidgetTableConstants.END_NAMED_RANGE_TABLE_TEMPLATE}{tableId}_");

        /// <summary>
        /// A fixed label that identifies table refreshes in analytics.
        /// </summary>
        public string AnalyticsStr => "xl_table";
    }
}

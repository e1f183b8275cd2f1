/*
 * Persists per-workbook add-in state as strings on a very hidden worksheet named dr_control. Each
 * setting owns a fixed window of rows: column A of the first row holds a label, and column B holds
 * the value split into chunks of up to 32767 characters. Public getters and setters serialize
 * models to JSON and read through Load<T> and GetSavedValue. They write through SaveValue or
 * TrySaveValue, which both skip the write when the stored text already equals the new text and
 * otherwise call WriteValue. Three in-memory caches keyed by workbook FullName sit in front of the
 * sheet for favorites, table configs and boolean settings, and ClearCache empties them. Most
 * methods log and swallow exceptions, returning null, false, a default or a new empty model
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using ExcelExtensions;
using Talvezo.DotNet.Utils.Json;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.Infra;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Widgets;
using AddinInterfaces.Models.DynamicRanges;
using Talvezo.DotNet.Models.PublishItems;
namespace TelteBex
{
    /// <summary>
    /// Implements IDataStorage against an Excel workbook. Public methods take the workbook as
    /// object and convert it with AsWorkbook before any sheet access.
    /// </summary>
    public class DataStorageExcel : IDataStorage
    {
        /// <summary>
        /// Name of the very hidden storage sheet, also exposed as StorageContainerName. Every read
        /// and write in this class addresses rows of this one sheet.
        /// </summary>
        private const string _dr_control_sheet_name = "dr_control"; 
        /// <summary>
        /// Favorites cache keyed by workbook FullName and compared case-insensitively, so two
        /// spellings of the same path share an entry. SaveFavorites fills it. LoadFavorites reads
        /// it first but does not fill it after a sheet read. ClearCache empties it.
        /// </summary>
        private readonly Dictionary<string, FavoriteDrillDowns> _favoriteDrillDownsCached = new Dictionary<string, FavoriteDrillDowns>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Cache of table configs per workbook FullName, compared case-insensitively.
        /// GetTableConfig fills it on first lookup. AddOrUpdateConfigStorage and
        /// DeleteTableConfigStorage replace the entry after each change, and ClearCache empties it.
        /// </summary>
        private readonly Dictionary<string, TableConfigStorages> _tableConfigStorages = new Dictionary<string, TableConfigStorages>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Boolean settings cache. The outer key is the storage row index and the inner key is the
        /// workbook FullName, using the default case-sensitive comparer. A cached null means the
        /// row was read and held nothing, so it is not read again until ClearCache or a write.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, bool?>> _boolSettingsStorage = new Dictionary<int, Dictionary<string, bool?>>();

        /// <summary>
        /// Row numbers on the storage sheet. A single constant is a one-row setting. Each _min/_max
        /// pair is an inclusive window, so rows 3 to 15 give 13 rows and room for 13 × 32767 =
        /// 425,971 characters before WriteValue has to stop.
        /// </summary>
        private const int _last_data_refresh_index = 1;
        /// <summary>
        /// Holds the whole serialized RibbonFilters list in one row, so it is capped at one
        /// 32767-character chunk.
        /// </summary>
        private const int _dr_global_filters_ribbon_index = 2;

        /// <summary>
        /// Window for global filter values. LoadGlobalFilters reads it back through the custom
        /// deserializer.
        /// </summary>
        private const int _dr_global_filters_values_index_min = 3;  
        private const int _dr_global_filters_values_index_max = 15;  

        /// <summary>
        /// First window for widget filters. SaveWidgetFiltersExcept continues into rows 101 to 150
        /// once these 15 rows are full, and LoadWidgetsFilters reads both windows in that order.
        /// </summary>
        private const int _dr_widget_filters_values_index_min = 16;  
        private const int _dr_widget_filters_values_index_max = 30;

        private const int _dr_global_scenarios_values_index_min = 31;  
        private const int _dr_global_scenarios_values_index_max = 45;

        private const int _dr_global_scenario_selected_index = 46;
        private const int _dr_is_auto_refresh_submit = 47;
        
        /// <summary>
        /// Data selectors window of 23 rows, written with TrySaveValue. The active selector values
        /// use the single row 71.
        /// </summary>
        private const int _dr_global_data_selectors_min = 48;
        private const int _dr_global_data_selectors_max = 70;
     
        private const int _dr_global_active_selectors_index = 71;

        private const int _dr_global_external_sources_min = 72;
        private const int _dr_global_external_sources_max = 80;

        private const int _dr_global_scenario_models_selection_min = 81;
        private const int _dr_global_scenario_models_selection_max = 85;

        /// <summary>
        /// Widget configs window, rows 81 to 90 inclusive, used by SaveWidgetConfigs and
        /// LoadWidgetConfigs.
        /// </summary>
        private const int _dr_widgets_config_min = 81;
        private const int _dr_widgets_config_max = 90;
        
        /// <summary>
        /// Single row holding CalculateMode serialized as JSON.
        /// </summary>
        private const int _dr_calculate_mode_on_refresh = 91;

        /// <summary>
        /// Favorites window of 9 rows, rewritten as a whole on each save.
        /// </summary>
        private const int _dr_drill_down_favorites_min = 92;  
        private const int _dr_drill_down_favorites_max = 100;

        /// <summary>
        /// Overflow window for widget filters, reached only after rows 16 to 30 are filled.
        /// </summary>
        private const int _dr_widget_filters_values_index_min2 = 101;  
        private const int _dr_widget_filters_values_index_max2 = 150;  

        /// <summary>
        /// Table filters window of 50 rows, without an overflow window.
        /// </summary>
        private const int _dr_table_filters_values_index_min = 151;  
        private const int _dr_table_filters_values_index_max = 200;
        
        private const int _dr_is_new_function_mode = 201;  
       
        /// <summary>
        /// Table configs window of 51 rows, rewritten as a whole on each add, update or delete.
        /// </summary>
        private const int _dr_widget_table_fields_min = 202;
        private const int _dr_widget_table_fields_max = 252;
        
        private const int _dr_is_refresh_connections = 253;
        private const int _dr_is_refresh_data_on_open = 254;

        private const int _dr_is_calculate_on_demand = 255;

        private const int _dr_is_reapply_sheet_filters = 256;
        private const int _dr_save_no_data_on_submit = 257;  
        private const int _dr_scan_duplicate_named_ranges_open = 258;
        private const int _dr_forecast_model = 259;
        private const int _dr_enable_data_cache = 260;
        private const int _dr_old_function_endpoint = 261;
        private const int _dr_culture_info = 262;

        /// <summary>
        /// Input objects window of 18 rows.
        /// </summary>
        private const int _dr_input_objects_min = 263;  
        private const int _dr_input_objects_max = 280;

        private const int _dr_date_tag_table_filter = 281;
        
        private const int _dr_is_wb_password_set = 282;
        private const int _dr_is_tables_refresh_disabled = 283;
        private const int _dr_show_empty_cells_errors = 284;
        private const int _dr_disable_submit_when_others_working = 285;
        private const int _dr_show_error_pane_on_refresh = 286;
        private const int _dr_xlservice_info = 287;
        
        // Dynamic Ranges
        private const int _dr_dynamic_ranges_min = 288;  
        /// <summary>
        /// Dynamic ranges window, rows 288 to 300 (13 rows). Every dynamic-range method reloads and
        /// rewrites this whole list.
        /// </summary>
        private const int _dr_dynamic_ranges_max = 300;
    
        private const int _dr_enable_dynamic_range_auto_update = 301;
        private const int _date_picker_settings = 302;
        private const int _dr_dynamic_range_forecast_mode = 303;
        private const int _dr_enable_refresh_dynamic_ranges = 304;
        private const int _dr_sync_objects_on_copied_sheet = 305;
        private const int _dr_save_data_payload = 306;
        private const int _dr_highlight_dr_objects = 307;

        /// <summary>
        /// Reports metadata window of 13 rows.
        /// </summary>
        private const int _dr_reports_min = 308;
        private const int _dr_reports_max = 320;

        /// <summary>
        /// One-row raw-text setting, not JSON.
        /// </summary>
        private const int _dr_saving_platform = 325;

        /// <summary>
        /// Budgets window, rows 328 to 428 (101 rows), the largest window here. It stores the same
        /// ReportsMetadata type as the reports.
        /// </summary>
        private const int _dr_budgets_min = 328;
        private const int _dr_budgets_max = 428;

        /// <summary>
        /// Publish items window of 11 rows.
        /// </summary>
        private const int _dr_publish_items_min = 430;
        private const int _dr_publish_items_max = 440;

        private const int _dr_suppress_name_range_cleanup_prompt = 441;
        /// <summary>
        /// Publish format snapshots window of 31 rows. UpdatePublishFormatSnapshots refuses JSON
        /// longer than 31 × 32767 characters.
        /// </summary>
        private const int _dr_publish_fmt_snapshots_min = 470;
        private const int _dr_publish_fmt_snapshots_max = 500;

    private const int _dr_reporting_currency = 501;

        /// <summary>
        /// Unused function keys. LoadUnusedFunctionKeys passes max because the read bound is
        /// inclusive, so rows 461 to 465 are all read.
        /// </summary>
        private const int _dr_functions_unused_min = 461;
        /// <summary>
        /// Five rows give room for 5 × 32767 = 163,835 characters of serialized keys.
        /// </summary>
        private const int _dr_functions_unused_max = 465;

        /// <summary>
        /// Exposes the sheet name. WriteValue, GetSavedValue and CreateStorage all address the
        /// sheet through it.
        /// </summary>
        public string StorageContainerName => _dr_control_sheet_name;

        /// <summary>
        /// Empties the favorites and table-config caches and each workbook map inside the boolean
        /// cache, so the next read of any of them goes back to the sheet. Only in-memory state
        /// changes; the sheet is not touched.
        /// </summary>
        public void ClearCache()
        {
            LogHelper.Info($"Clear Cache -> Data Storage");
            _favoriteDrillDownsCached.Clear();
            _tableConfigStorages.Clear();
            // The outer row-index keys stay and only their inner maps are cleared. That is enough
            // because lookups test the inner map for the workbook.
            foreach (var item in _boolSettingsStorage.Keys)
            {
                _boolSettingsStorage[item].Clear(); 
            }
        }

        /// <summary>
        /// Writes value unless the stored text already matches, and logs and swallows any failure,
        /// so callers never see an exception from here. The optional second window lets a long
        /// value spill past indexMax; WriteValue handles that.
        /// </summary>
        private void SaveValue(object container, int indexMin, int? indexMax, string name, string value, int? indexMin2 = null, int? indexMax2 = null)
        {
            try
            {
                var wb = container.AsWorkbook();
                // Only the first window is read for this comparison. GetSavedValue returns null
                // for an empty window, so saving an empty string still goes on to write.
                var oldvalue = GetSavedValue(wb, indexMin, indexMax);
                if (oldvalue == value)
                {
                    LogHelper.Info($"SaveValue -> all is same -> {name}");
                    return;
                }

                WriteValue(wb, indexMin, indexMax, name, value, indexMin2, indexMax2);
                LogHelper.Info($"SaveValue -> {name}");
            }
            catch (Exception e)
            {
                e.LogExceptionError($"SaveValue name={name}");
            }
        }

        /// <summary>
        /// Clears the target rows, labels the first one and writes value in 32767-character chunks,
        /// one per column B cell. Example: 70,000 characters into rows 92 to 100 land as 32767,
        /// 32767 and 4,466 characters in rows 92, 93 and 94, leaving rows 95 to 100 empty.
        /// </summary>
        private void WriteValue(Microsoft.Office.Interop.Excel.Workbook wb, int indexMin, int? indexMax, string name, string value, int? indexMin2 = null, int? indexMax2 = null)
        {
            // Creating the sheet here means the first save to a workbook works even if
            // CreateStorage was never called.
            var sheet = wb.GetOrCreateVeryHiddenSheet(StorageContainerName);
            // Column A gets the label in the first row only. Readers never look at column A.
            sheet[$"A{indexMin}"].Value = name;
            // Clearing the whole window first removes chunks left by a longer earlier value. This
            // matters because GetSavedValue keeps reading until it meets an empty cell.
            sheet[$"B{indexMin}:B{indexMax ?? indexMin}"].Value = null;
            if (indexMin2 != null && indexMax2 != null)
            {
              sheet[$"B{indexMin2}:B{indexMax2}"].Value = null; 
            }
        
            var rangeRow = indexMin;
            var nchars = 0;
            var rangeRowMax = indexMax ?? indexMin;
            // 32767 is the most characters an Excel cell can hold, so each chunk fits in one cell.
            foreach (var group in value.ChunksUpto(32767))
            {
                sheet[$"B{rangeRow}"].Value = group;
                nchars += group.Length;
                rangeRow++;
                // When the window is full, writing moves on to the second window if one was given;
                // otherwise the remaining chunks are dropped. Example: 40,000 characters saved to
                // a one-row setting write 32767 characters and stop.
                if (rangeRow > rangeRowMax)
                {
                    if (indexMin2 == null || indexMax2 == null)
                    {
                        break;
                    }
                    rangeRow = indexMin2.Value;
                    rangeRowMax = indexMax2.Value;
                }
            }
            // Detects the cut-off above. nchars counts only written chunks, so 32767 against
            // 40,000 logs an error, but the partial value stays on the sheet.
            if (!value.IsNullOrWhiteSpace() && nchars != value.Length)
            {
                LogHelper.Error($"Failed to save all value for {name} -> total written={nchars}, size={value.Length}");
            }
        }

         /// <summary>
         /// Like SaveValue, but it reports success and retries while Excel is busy, and it writes
         /// only the first window. A true return also covers the unchanged case. Busy failures
         /// before the last attempt are logged as warnings and retried after 100 ms. Any other
         /// failure, or a busy one on the last attempt, returns false at once.
         /// </summary>
         private bool TrySaveValue(object container, int indexMin, int? indexMax, string name, string value, int maxRetries = 5, bool warnOnBusyExhaustion = false)
         {
            var wb = container.AsWorkbook();
            var oldvalue = GetSavedValue(wb, indexMin, indexMax);
            if (oldvalue == value)
            {
                LogHelper.Info($"SaveValue -> all is same -> {name}");
                return true;
            }

            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    WriteValue(wb, indexMin, indexMax, name, value);
                    LogHelper.Info($"SaveValue -> {name}");
                    return true;
                }
                catch (Exception e)
                {
                    var msg = $"SaveValue name={name}, attempt={attempt}/{maxRetries}";
                    // This HResult value is the one the code counts as busy, and it is the only
                    // failure that is retried.
                    var isBusy = e.HResult == unchecked((int)0x800AC472);
                    if (attempt == maxRetries || !isBusy)
                    {
                        // warnOnBusyExhaustion turns the final busy failure into a warning.
                        // Non-busy failures are always logged as errors.
                        if (warnOnBusyExhaustion && isBusy) e.LogExceptionWarn(msg);
                        else e.LogExceptionError(msg);
                        return false;
                    }
                    e.LogExceptionWarn(msg);
                }
                // Pause before the next attempt. With maxRetries 5 and Excel busy throughout, this
                // runs four times, about 400 ms in total, before the fifth attempt returns false.
                System.Threading.Thread.Sleep(100);
            }
            // Reached only when maxRetries is zero or negative, because the loop body never runs
            // then.
            return false;
        }

        /// <summary>
        /// Joins the chunks of a stored value. The upper bounds are inclusive. With indexMax null,
        /// only row indexMin is read. Reading in each window stops at the first empty cell. Returns
        /// null when the sheet is missing, nothing is stored, or reading throws.
        /// </summary>
        private string GetSavedValue(Microsoft.Office.Interop.Excel.Workbook wb, int indexMin, int? indexMax = null, int? indexMin2 = null, int? indexMax2 = null)
        {
            try
            {
                var sheet = wb.GetSheet(StorageContainerName);
                // A workbook that never stored anything has no such sheet, so every getter sees
                // null here.
                if (sheet == null)
                {
                    return null;
                }

                var value = new StringBuilder(4096);
                var rangeRow = indexMin;
                // indexMin as the default bound reads exactly one row for single-cell
                // settings.
                while (rangeRow <= (indexMax ?? indexMin))
                {
                        // An empty cell ends the read. WriteValue fills rows one after another
                        // from the window start, so a stored value has no gaps.
                        var range = sheet[$"B{rangeRow}"];
                        if (range != null) { 
                          var vl = range.Value;
                          if (vl != null)
                          {
                              value.Append(vl.ToString());
                          }
                          else
                          {
                              break;
                          }
                        }
                     
                        rangeRow++;
                }

                // The second window is read only when both of its bounds are given. Its text is
                // appended after the first window's text, in the same order WriteValue used.
                if (indexMin2 != null && indexMax2 != null)
                {
                    rangeRow = indexMin2.Value;
                    while (rangeRow <= indexMax2)
                    {
                        var range = sheet[$"B{rangeRow}"];
                        if (range != null) { 
                          var vl = range.Value;
                          if (vl != null)
                          {
                              value.Append(vl.ToString());
                          }
                          else
                          {
                              break;
                          }
                        }
                        rangeRow++;
                    }
                }

                // An empty read is reported as null rather than an empty string, which is what the
                // IsNullOrWhiteSpace checks in callers rely on.
                return value.Length == 0 ? null : value.ToString();
            }
            catch (Exception e)
            {
                e.LogExceptionError($"GetSavedValue index={indexMin} indexMax={indexMax}");
            }

            return null;
        }

        /// <summary>
        /// Stores the mode as JSON in one row. SaveValue already catches write errors, so the outer
        /// catch only sees failures in serialization or logging.
        /// </summary>
        public void SetRefreshCalculateMode(object wb, CalculateMode mode)
        {
            try
            {
                LogHelper.Info("SetDataCalculateMode");
                SaveValue(wb, _dr_calculate_mode_on_refresh, null, "calculate_mode_on_refresh", JsonUtils.Serialize(mode));
            }
            catch (Exception e)
            {
                e.LogExceptionError("SetDataCalculateMode");
            }
        }

        /// <summary>
        /// Returns CalculateMode.Default() both when the row is empty and when reading or
        /// deserializing throws.
        /// </summary>
        public CalculateMode GetDataCalculateMode(object wb)
        {
            try
            {
                var data = GetSavedValue(wb.AsWorkbook(), _dr_calculate_mode_on_refresh);
                if (data.IsNullOrWhiteSpace())
                {
                    LogHelper.Debug("GetDataCalculateMode -> nothing found");
                    return CalculateMode.Default();
                }

                return data.Deserialize<CalculateMode>();
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(GetDataCalculateMode));
            }

            return CalculateMode.Default();
        }

        /// <summary>
        /// Load already returns a new empty InputObjects on empty or bad data. The null below is
        /// reached only when an exception escapes Load, such as one from AsWorkbook.
        /// </summary>
        public InputObjects GetInputObjects(object wb)
        {
            try
            {
                return Load<InputObjects>(wb.AsWorkbook(), _dr_input_objects_min, _dr_input_objects_max);
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(GetInputObjects));
            }

            return null;
        }

        /// <summary>
        /// Writes the serialized objects across rows 263 to 280 inclusive, with no overflow window.
        /// </summary>
        public void SetInputObjects(object wb, InputObjects inputObjects)
        {
            try
            {
                SaveValue(wb.AsWorkbook(), _dr_input_objects_min, _dr_input_objects_max, "dr_input_objects", inputObjects.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SetInputObjects));
            }
        }
        /// <summary>
        /// The timestamp is stored as decimal text. 0 means never refreshed or unreadable, because
        /// a parse failure is caught and also gives 0.
        /// </summary>
        public long GetLastRefresh(object wb)
        {
            try
            {
                var timestamp = GetSavedValue(wb.AsWorkbook(), _last_data_refresh_index);
                if (timestamp.IsNullOrWhiteSpace())
                {
                    LogHelper.Debug("GetLastRefresh -> nothing found");
                    return 0;
                }

                return long.Parse(timestamp);
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(GetLastRefresh));
            }

            return 0;
        }

        /// <summary>
        /// Uses TrySaveValue with five attempts and a warning instead of an error when Excel stays
        /// busy. The bool result is discarded.
        /// </summary>
        public void AddLastRefresh(object wb, long timestamp)
        {
            try
            {
                LogHelper.Info("AddLastRefreshNow");
                TrySaveValue(wb, _last_data_refresh_index, null, "last_data_refresh", timestamp.ToString(), 5, true);
            }
            catch (Exception e)
            {
                e.LogExceptionError("AddLastRefreshNow");
            }
        }

        /// <summary>
        /// Rebuilds the typed filter list from the stored JSON array. It returns null, not an empty
        /// list, when nothing is stored or any entry fails to parse.
        /// </summary>
        public RibbonFilters LoadRibbonFilters(object container)
        {
            try
            {
                var result = new RibbonFilters();
                var wb = container.AsWorkbook();
                var savedFilters = GetSavedValue(wb, _dr_global_filters_ribbon_index);
                if (savedFilters.IsNullOrWhiteSpace())
                {
                    return null;
                }

                // JArray.Parse throws if the stored text is not a JSON array, and the catch turns
                // that into null.
                var filters = JArray.Parse(savedFilters);
                foreach (var filter in filters)
                {
                    // Entries that carry RibbonObjectType are dispatched on it. An unparsable or
                    // unlisted type skips the entry rather than falling through to the IsGlobal
                    // test below.
                    if (filter["RibbonObjectType"] != null)
                    {
                        if (!Enum.TryParse(filter["RibbonObjectType"].ToString(), out RibbonObjectType ribbonObjectType))
                        {
                            continue;
                        }

                        switch (ribbonObjectType)
                        {
                            case RibbonObjectType.widgetFilter:
                                result.Add(filter.ToString().Deserialize<RibbonFilter>());
                                continue;
                            case RibbonObjectType.globalFilter:
                                result.Add(filter.ToString().Deserialize<RibbonGlobalFilter>());
                                continue;
                            case RibbonObjectType.globalFilterV2:
                                result.Add(filter.ToString().Deserialize<RibbonGlobalFilterV2>());
                                continue;
                            case RibbonObjectType.tableFilter:
                                result.Add(filter.ToString().Deserialize<RibbonTableFilter>());
                                continue;
                            default:
                                continue;
                        }
                    }

                    // Entries without RibbonObjectType are typed by their IsGlobal flag. An entry
                    // with neither property makes this ToString call throw, and the catch then
                    // returns null for the whole list.
                    if (filter["IsGlobal"].ToString().IsStringTrue())
                    {
                        result.Add(filter.ToString().Deserialize<RibbonGlobalFilter>());
                    }
                    else
                    {
                        result.Add(filter.ToString().Deserialize<RibbonFilter>());
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(LoadRibbonFilters));
            }

            return null;
        }

        public void SaveRibbonFilters(object container, RibbonFilters ribbonFilters)
        {
            var file = "";
            try
            {
                var wb = container.AsWorkbook();
                file = wb.FullName;
                LogHelper.Info($"SaveRibbonFilters -> {file}");
                if (file.IsNullOrWhiteSpace())// opened via link - don't save
                {
                    return;
                }

                // The whole filter list goes into the single row 2.
                SaveValue(wb, _dr_global_filters_ribbon_index, null, "dr_global_filters_ribbon", ribbonFilters.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError($"SaveRibbonFilters file={file}");
            }
        }
        
        /// <summary>
        /// Turns each filter into its own storage entry keyed "tablefilters" holding one value, and
        /// LoadTableFilters later merges them back into one. When all values are selected, an empty
        /// Values list is stored. Cached values are cut to FilterValues.MAX_SELECTED_ITEMS.
        /// </summary>
        public void SaveTableFilters(object wb, FilterValuesList tableFilters)
        {
            try
            {
                var storage = tableFilters.Select(w => new WidgetFiltersStorage()
                {
                    Key = "tablefilters",
                    FilterStorageValues = new List<FiltersStorageValues>()
                    {
                        new FiltersStorageValues()
                        {
                            Id = w.Filter.Id,
                            TableId = w.Filter.TableId,
                            Name = w.Filter.Name,
                            ListOnly = w.Filter.IsNewListOnly,
                            Type = w.Filter.Type,
                            IncludeNullValues = w.IncludeNullValues,
                            Values = w.IsAllSelected ? new List<string>() : w.Values,
                            AllValues = w.AllCachedValues == null ? new List<string>() : w.AllCachedValues.Take(FilterValues.MAX_SELECTED_ITEMS).ToList()
                        }
                    }
                }).ToList();

                SaveTableFilters(wb.AsWorkbook(), storage);
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveTableFilters));
            }
        }
        /// <summary>
        /// Saves already-built entries into the table filters window with no second window, so text
        /// past row 200 is cut off by WriteValue.
        /// </summary>
        public void SaveTableFilters(object wb, List<WidgetFiltersStorage> storage)
        {
            try
            {
                LogHelper.Info($"SaveTableFilters");
                SaveFilters(wb.AsWorkbook(), storage, _dr_table_filters_values_index_min, _dr_table_filters_values_index_max, "_dr_table_filters_values", null, null);
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveTableFilters));
            }
        }

        /// <summary>
        /// Builds entries of the same shape as the table filter entries, but keyed
        /// FilterKeys.Global and also carrying fields, split, exclusion, restriction and list-only
        /// flags. Null Fields become an empty FilterFields, and a null TemplateId becomes 0.
        /// </summary>
        public void SaveGlobalFilters(object wb, FilterValuesList globalFilters)
        {
            try
            {
                LogHelper.Info("SaveGlobalFilters");
                var filters = globalFilters.Select(w =>
                    new WidgetFiltersStorage()
                    {
                        Key = FilterKeys.Global,
                        FilterStorageValues = new List<FiltersStorageValues>()
                        {
                            new FiltersStorageValues()
                            {
                                Id = w.Filter.Id,
                                Name = w.SafeNameOrNull,
                                IncludeNullValues = w.IncludeNullValues,
                                Values = w.IsAllSelected ? new List<string>() : w.Values,
                                AllValues = w.AllCachedValues.IsNullOrEmpty() ? new List<string>() : w.AllCachedValues.Take(FilterValues.MAX_SELECTED_ITEMS).ToList(),
                                Fields = new FilterFields(w.Filter?.Fields?.Select(f => new FilterField() { Id = f.Id, TemplateId = f.TemplateId ?? 0 }) ?? Array.Empty<FilterField>()),
                                CreatedFromSplit = w.CreatedFromSplit,
                                Type = w.Filter?.Type,
                                IsExcluded = w.IsExcluded,
                                IsRestrictValues = w.IsRestrictValues,
                                ListOnly = w.ListOnly,
                            }
                        }
                    }
                ).ToList();
                SaveFilters(wb.AsWorkbook(), filters, _dr_global_filters_values_index_min, _dr_global_filters_values_index_max, "dr_global_filters_values", null, null);
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveGlobalFilters));
            }
        }

        /// <summary>
        /// Serializes the list and writes it only when the text differs from the first window's
        /// text. SaveValue then compares once more and handles write errors itself. storageKey
        /// becomes the column A label.
        /// </summary>
        private void SaveFilters(Microsoft.Office.Interop.Excel.Workbook wb, List<WidgetFiltersStorage> filters, int storageIndexMin, int storageIndexMax, string storageKey, int? storageIndexMin2, int? storageIndexMax2)
        {
            var file = "";
            try
            {
                file = wb.FullName;
                LogHelper.Info($"SaveFilters ({storageKey}) -> {file}");
                var fitlersCurrent = filters.Serialize();
                var toSave = GetSavedValue(wb, storageIndexMin, storageIndexMax);
                if (toSave != fitlersCurrent)
                {
                    SaveValue(wb, storageIndexMin, storageIndexMax, storageKey, filters.Serialize(), storageIndexMin2, storageIndexMax2);
                }
                else
                {
                    LogHelper.Info($"SaveFilters ({storageKey}) -> no change");
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError($"SaveFilters ({storageKey}) file={file}");
            }
        }

        /// <summary>
        /// Saves the custom filters of every widget, leaving out any filter whose Id equals
        /// excludeFilterId. The text goes into rows 16 to 30 and overflows into rows 101 to 150.
        /// </summary>
        private void SaveWidgetFiltersExcept(Microsoft.Office.Interop.Excel.Workbook wb, Widgets widgets, int excludeFilterId)
        {
            try
            {
                LogHelper.Info($"SaveWidgetFiltersExcept -> exclude {excludeFilterId}");
                var filters = widgets.Select(w =>
                    new WidgetFiltersStorage()
                    {
                        Key = w.Value.Key,
                        FilterStorageValues = w.Value.CustomWidgetFilters.Where(g=> g.Filter.Id != excludeFilterId).Select(k =>
                            new FiltersStorageValues()
                            {
                                Id = k.Filter.Id,
                                ListOnly = k.ListOnly,
                                TableId = k.Filter.TableId,
                                Name = k.Filter.Name,
                                Type = k.Filter.Type,
                                IncludeNullValues = k.IncludeNullValues,
                                DisplayName = k.Filter.DisplayName,
                                FunctionFilter = k.Filter is FunctionFilter,
                                Values = k.IsAllSelected ? new List<string>() : k.Values,
                                AllValues = k.AllCachedValues.Take(FilterValues.MAX_SELECTED_ITEMS).ToList()
                            }).ToList()
                    }
                ).ToList();
                SaveFilters(wb, filters, _dr_widget_filters_values_index_min,
                    _dr_widget_filters_values_index_max, "dr_widget_filters_values", _dr_widget_filters_values_index_min2,
                    _dr_widget_filters_values_index_max2);
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveWidgetFiltersExcept));
            }
        }
        
        /// <summary>
        /// Updates the cache before writing, so LoadFavorites returns the new value even if the
        /// write did not land. SaveValue swallows its own errors, so true means the save was
        /// attempted, and false only that something around it threw.
        /// </summary>
        public bool SaveFavorites(object container, FavoriteDrillDowns favoritesDrillDowns)
        {
            try
            {
                var wbName = container.AsWorkbook().FullName;
                LogHelper.Info("SaveFavorites");
                _favoriteDrillDownsCached[wbName] = favoritesDrillDowns;
                SaveValue(container.AsWorkbook(), _dr_drill_down_favorites_min, _dr_drill_down_favorites_max, "_dr_drill_down_favorites", favoritesDrillDowns.Serialize());
                return true;
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveFavorites));
                return false;
            }
        }

        /// <summary>
        /// A null container gives null. A cache hit is returned as is; otherwise the sheet is read
        /// on each call, because this path does not store the result in the cache.
        /// </summary>
        public FavoriteDrillDowns LoadFavorites(object container)
        {
            if (container == null)
            {
                return null;
            }
            var wbName = container.AsWorkbook().FullName;
            if (_favoriteDrillDownsCached.ContainsKey(wbName))
            {
                return _favoriteDrillDownsCached[wbName];
            }

            return Load<FavoriteDrillDowns>(container.AsWorkbook(), _dr_drill_down_favorites_min, _dr_drill_down_favorites_max);
        }

        public void SaveWidgetFilters(object wb, Widgets widgets)
        {
            // Passing -1 keeps every filter unless one has Id -1.
            SaveWidgetFiltersExcept(wb.AsWorkbook(), widgets, -1);
        }

        /// <summary>
        /// Thin wrapper that fixes T to WidgetFiltersStorages. An empty or unreadable store gives a
        /// new empty collection.
        /// </summary>
        private WidgetFiltersStorages LoadFilters(Microsoft.Office.Interop.Excel.Workbook wb, int savedIndexMin, int? savedIndexMax = null , int? savedIndexMin2 = null, int? savedIndexMax2 = null, CustomResponseDeserializer customDeserializer = null)
        {
            return Load<WidgetFiltersStorages>(wb, savedIndexMin, savedIndexMax, savedIndexMin2, savedIndexMax2, customDeserializer);
        }

        /// <summary>
        /// Reads both widget filter windows, rows 16 to 30 and then 101 to 150, and joins their
        /// text before deserializing.
        /// </summary>
        public WidgetFiltersStorages LoadWidgetsFilters(object wb)
        {
            return LoadFilters(wb.AsWorkbook(), _dr_widget_filters_values_index_min, _dr_widget_filters_values_index_max, _dr_widget_filters_values_index_min2, _dr_widget_filters_values_index_max2);
        }

        /// <summary>
        /// Table filters are parsed with ConvertOldJavaFilters instead of the default deserializer
        /// and then merged into one entry.
        /// </summary>
        public WidgetFiltersStorage LoadTableFilters(object wb)
        {
            return LoadFiltersInternal(wb, _dr_table_filters_values_index_min, _dr_table_filters_values_index_max, ConvertOldJavaFilters);
        }

        /// <summary>
        /// Merges every stored entry into one: values are concatenated in order and the key is that
        /// of the last entry. Example: two entries keyed "tablefilters" with one value each give
        /// one entry keyed "tablefilters" with two values. Empty data returns the empty result, and
        /// a failure returns whatever was built so far, never null.
        /// </summary>
        private WidgetFiltersStorage LoadFiltersInternal(object wb, int minStorageIndex, int maxStorageIndex, CustomResponseDeserializer customDeserializer = null)
        {
            var result = new WidgetFiltersStorage() { FilterStorageValues = new List<FiltersStorageValues>() };
            try
            {
                LogHelper.Info($"DataStorage->LoadFiltersInternal min={minStorageIndex} max={maxStorageIndex}");
                var widgetFilters = LoadFilters(wb.AsWorkbook(), minStorageIndex, maxStorageIndex, customDeserializer:customDeserializer);
                if (widgetFilters.IsNullOrEmpty())
                {
                    return result;
                }
                widgetFilters.ForEach(m =>
                {
                    result.Key = m.Key;
                    result.FilterStorageValues.AddRange(m.FilterStorageValues);
                });

                return result;
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(LoadFiltersInternal));
            }

            return result;
        }

        /// <summary>
        /// Custom deserializer handed to Load, which casts its result to the requested type. If
        /// CreateFromJson returns anything other than a WidgetFiltersStorages, the cast throws and
        /// Load falls back to an empty collection.
        /// </summary>
        private object ConvertOldJavaFilters(string content)
        {
            return WidgetFiltersStorageExt.CreateFromJson(content);
        }

        /// <summary>
        /// Global filters use the same merging and custom parsing as table filters, over rows 3 to
        /// 15.
        /// </summary>
        public WidgetFiltersStorage LoadGlobalFilters(object wb)
        {
			return LoadFiltersInternal(wb, _dr_global_filters_values_index_min, _dr_global_filters_values_index_max, ConvertOldJavaFilters);
		}
        
        /// <summary>
        /// With mergeWithExisting, the stored configs are loaded (or started empty) and the given
        /// ones are added or updated into them. Otherwise the given set replaces the stored one
        /// after WithMetricsFrom is applied with the stored configs. There is no try block here, so
        /// a null models throws to the caller at models.Count.
        /// </summary>
        public void SaveWidgetConfigs(object wb, WidgetConfigs models, bool mergeWithExisting)
        {
            LogHelper.Info($"SaveWidgetConfigs mergeWithExisting={mergeWithExisting} countToSave={models.Count}");
            WidgetConfigs toSave;
            if (mergeWithExisting)
            {
                toSave = LoadWidgetConfigs(wb) ?? new WidgetConfigs();
                toSave.AddOrUpdate(models);
                LogHelper.Info($"SaveWidgetConfigs after merge -> countToSave={toSave.Count}");
            }
            else
            {
                toSave = models.WithMetricsFrom(LoadWidgetConfigs(wb));
            }
            SaveValue(wb.AsWorkbook(), _dr_widgets_config_min, _dr_widgets_config_max, "dr_widgets_configs", toSave.Serialize());
        }
        
        /// <summary>
        /// Reads rows 81 to 90. Empty or unreadable data gives a new empty WidgetConfigs.
        /// </summary>
        public WidgetConfigs LoadWidgetConfigs(object wb)
        {
            return Load<WidgetConfigs>(wb.AsWorkbook(), _dr_widgets_config_min, _dr_widgets_config_max);
        }

        // Persisted set of FunctionDefinitionKeys for function variants the user has explicitly dismissed.
        public List<string> LoadUnusedFunctionKeys(object wb)
        {
            // The read bound is inclusive, so max covers the same rows the save writes.
            return Load<List<string>>(wb.AsWorkbook(), _dr_functions_unused_min, _dr_functions_unused_max);
        }

        // TrySave (not SaveValue): a false return on failure, so callers can avoid marking the set as
        // persisted when the write didn't land and would otherwise be lost on next load.
        public bool SaveUnusedFunctionKeys(object wb, IEnumerable<string> keys)
        {
            // Keys are copied to a list before serializing, so the sequence is enumerated once.
            // This uses the default five attempts, and busy exhaustion is logged as an error.
            return TrySaveValue(wb, _dr_functions_unused_min, _dr_functions_unused_max, "dr_functions_unused", keys.ToList().Serialize());
        }

        /// <summary>
        /// Shared reader that joins the stored chunks and deserializes them, or hands them to
        /// customDeserializer. It returns a new T when nothing is stored and when reading,
        /// deserializing or the cast fails, so callers get an empty model instead of an exception.
        /// </summary>
        private T Load<T>(Microsoft.Office.Interop.Excel.Workbook wb, int mixIndex, int? maxIndex, int? mixIndex2 = null, int? maxIndex2 = null, CustomResponseDeserializer customDeserializer = null) where T : new()
        {
            var file = "";
            var result = new T();
            try
            {
                file = wb.FullName;
                var value = GetSavedValue(wb, mixIndex, maxIndex, mixIndex2, maxIndex2);
                if (value.IsNullOrWhiteSpace())
                {
                    return result;
                }
                
                if (customDeserializer != null)
                {
                    result = (T) customDeserializer(value);
                }
                else
                {
                    result = value.Deserialize<T>();
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError($"DataStorage: mixIndex={mixIndex} maxIndex={maxIndex} Load file={file}");
            }

            return result;
        }

        /// <summary>
        /// Makes sure the very hidden storage sheet exists. Saves also create it on demand, so this
        /// call is not required before them.
        /// </summary>
        public void CreateStorage(object wb)
        {
            LogHelper.Info("CreateStorage");
            var sheet = wb.AsWorkbook().GetOrCreateVeryHiddenSheet(StorageContainerName);
            LogHelper.Info($@"Created sheet {sheet.Name}");
        }
        
        /// <summary>
        /// Tri-state: null when the row was never written.
        /// </summary>
        public bool? IsNewFunctionsMode(object wb)
        {
            return IsGenericBoolParam(wb, _dr_is_new_function_mode);
        }
        
        public void SetNewFunctionMode(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_is_new_function_mode, "dr_is_new_function_mode");
        }

        /// <summary>
        /// Loads the stored configs from the sheet, not from the cache, adds or updates the given
        /// entry, refreshes the cache and writes the whole set back to rows 202 to 252.
        /// </summary>
        public void AddOrUpdateConfigStorage(object wb, TableConfigStorage tableConfigStorage)
        {
            try
            {
                var existing = GetTableConfigStorages(wb);
                if (existing == null)
                {
                    existing = new TableConfigStorages();
                }

                existing.AddOrUpdate(tableConfigStorage);
                var wbFile = wb.AsWorkbook().FullName;
                _tableConfigStorages[wbFile] = existing;
                SaveValue(wb, _dr_widget_table_fields_min, _dr_widget_table_fields_max, "_dr_widget_table_fields", existing.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(GetTableConfigStorages));
            }
        }

        private TableConfigStorages GetTableConfigStorages(object wb)
        {
            return Load<TableConfigStorages>(wb.AsWorkbook(), _dr_widget_table_fields_min, _dr_widget_table_fields_max);
        }

        /// <summary>
        /// The first lookup for a workbook loads and caches its configs. Later lookups use the
        /// cache until ClearCache or a change made through this class. It returns null when the
        /// stored set is empty or on error; otherwise it returns whatever GetByKey gives for the
        /// key.
        /// </summary>
        public TableConfigStorage GetTableConfig(object wb, string key)
        {
            try
            {
                var wbFile = wb.AsWorkbook().FullName;
                TableConfigStorages existing = null;
                if (_tableConfigStorages.ContainsKey(wbFile))
                {
                    existing = _tableConfigStorages[wbFile];
                }
                else
                {
                    // The cache keeps whatever Load returned, even an empty set, so a workbook
                    // without configs is not reread on each call.
                    _tableConfigStorages[wbFile] = existing = GetTableConfigStorages(wb);
                }
                if (!existing.IsNullOrEmpty())
                {
                    return existing.GetByKey(key);
                }
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(GetTableConfig));
            }

            return null;
        }

        /// <summary>
        /// Removes every entry whose WidgetKey equals key, reading from the sheet rather than the
        /// cache. When nothing is stored, it returns before touching the cache or the sheet.
        /// </summary>
        public void DeleteTableConfigStorage(object wb, string key)
        {
            try
            {
                var wbFile = wb.AsWorkbook().FullName;
                var existing = GetTableConfigStorages(wb);
                if (existing.IsNullOrEmpty())
                {
                    return;
                }
                
                LogHelper.Info($"Removing table key={key}, count={existing.Count}");
                existing.RemoveAll(a => a.WidgetKey == key);
                LogHelper.Info($"After Removing table key={key}, count={existing.Count}");
                _tableConfigStorages[wbFile] = existing;
                SaveValue(wb, _dr_widget_table_fields_min, _dr_widget_table_fields_max, "_dr_widget_table_fields", existing.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError("DeleteConfigStorage");
            }
        }

        /// <summary>
        /// Reads a one-row boolean setting through the cache. The first call per row and workbook
        /// reads the sheet and caches the result, including null for an empty row. A null workbook
        /// or any exception gives false, not null.
        /// </summary>
        private bool? IsGenericBoolParam(object wb, int index)
        {
            try
            {
                if (wb == null)
                {
                    return false;
                }
                var wbFile = wb.AsWorkbook().FullName;

                if (!_boolSettingsStorage.ContainsKey(index))
                {
                    _boolSettingsStorage.Add(index, new Dictionary<string, bool?>());
                }

                var storage = _boolSettingsStorage[index];
                if (!storage.ContainsKey(wbFile))
                {
                    var value = GetSavedValue(wb.AsWorkbook(), index);
                    // ToBool is applied only to non-blank text. Blank text stays null, so each
                    // caller can pick its own fallback.
                    storage[wbFile] = value.IsNullOrWhiteSpace() ? null : value.ToBool() as bool?;
                }
                return storage[wbFile];
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(IsGenericBoolParam));
            }

            return false;
        }

        /// <summary>
        /// Updates the cache and then writes the value as bool.ToString text, which
        /// IsGenericBoolParam later reads back with ToBool. A null workbook does nothing.
        /// </summary>
        private void WriteBoolParam(object wb, bool val, int index, string indexstr)
        {
            try
            {
                if (wb == null)
                {
                    return;
                }
                LogHelper.Info($@"WriteBoolParam {index} {indexstr}");
                var wbFile = wb.AsWorkbook().FullName;
                if (!_boolSettingsStorage.ContainsKey(index))
                {
                    _boolSettingsStorage.Add(index, new Dictionary<string, bool?>());
                }

                // Because the cache is set before the write, readers see the new value even if
                // SaveValue fails quietly.
                _boolSettingsStorage[index][wbFile] = val;

                SaveValue(wb, index, null, indexstr, val.ToString());
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SetRefreshConnections));
            }
        }

        /// <summary>
        /// Applies a settings object only when it is an ExcelStorageProps; any other object,
        /// including null, is ignored. Each of the 19 setters writes its own row and skips
        /// unchanged values. Settings not called here are left as they are.
        /// </summary>
        public void SetStorageProps(object wb, object o)
        {
            if (o is ExcelStorageProps props)
            {
                SetRefreshCalculateMode(wb, props.RefreshCalculateMode);
                SetRefreshDataOnOpen(wb, props.IsRefreshDataOnOpen);
                SetRefreshConnections(wb, props.IsRefreshConnections);
                SetReapplySheetFilters(wb, props.IsReapplySheetFilters);
                SetNoDataOnSubmit(wb, props.IsNoDataOnSubmit);
                SetScanDuplicateRangesOnOpen(wb, props.ScanDuplicateRangesOnOpen);
                SetForecastModel(wb, props.IsForecastModel);
                SetEnableDataCache(wb, props.EnableDataCache);
                SetOldFunctionEndpoint(wb, props.EnableOldFunctionEndpoint);
                SetNewFunctionMode(wb, props.IsNewFunctionsMode);
                SetDateTagAsTableFilter(wb,props.DateTagTableFilter);
                SetRefreshTablesDisabled(wb,props.TablesRefreshDisabled);
                SetDisableSubmitWhenOthersAreWorking(wb, props.DisableSubmitWhenOthersAreWorking);
                SetShowErrorsPaneOnRefresh(wb, props.ShowErrorsPaneOnRefresh);
                SetEnableDynamicRangeAutoUpdate(wb, props.EnableDynamicRangeAutoUpdate);
                SetDynamicRangeForecastMode(wb, props.DynamicRangeForecastMode);
                SetSyncObjectsOnCopiedSheet(wb, props.SyncObjectsOnCopiedSheet);
                SetSaveDataPayload(wb, props.SaveDataPayload);
                SetIsHighlightDrObjects(wb, props.HighlightDrObjects);
            }
        }
        /// <summary>
        /// The bool getters below pass their own fallback to ToBoolOrDefault for a row that holds
        /// nothing. Several pass true, such as duplicate-range scanning, forecast model and
        /// empty-cell errors; this one passes false.
        /// </summary>
        public bool IsDateTagTableFilter(object wb)
        {
            return IsGenericBoolParam(wb, _dr_date_tag_table_filter).ToBoolOrDefault(false);
        }

        /// <summary>
        /// Returns the raw tri-state so the caller decides what an unset row means.
        /// </summary>
        public bool? IsRefreshConnections(object wb)
        {
            return IsGenericBoolParam(wb, _dr_is_refresh_connections);
        }
        public void SetRefreshConnections(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_is_refresh_connections, "dr_is_refresh_connections");
        }

        public void SetRefreshDataOnOpen(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_is_refresh_data_on_open, "dr_is_refresh_data_on_open");
        }

        public void SetDateTagAsTableFilter(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_date_tag_table_filter, "_dr_date_tag_table_filter");
        }

        public bool? IsRefreshDataOnOpen(object wb)
        {
            return IsGenericBoolParam(wb, _dr_is_refresh_data_on_open);
        }

        public bool IsReapplySheetFilters(object wb)
        {
            return IsGenericBoolParam(wb, _dr_is_reapply_sheet_filters).ToBoolOrDefault(false);
        }

        public void SetReapplySheetFilters(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_is_reapply_sheet_filters, "_dr_is_reapply_sheet_filters");
        }

        public bool IsNoDataOnSubmit(object wb)
        {
            return IsGenericBoolParam(wb, _dr_save_no_data_on_submit).ToBoolOrDefault(false);
        }

        public void SetNoDataOnSubmit(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_save_no_data_on_submit, "_dr_save_no_data_on_submit");
        }
        public void SetRefreshTablesDisabled(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_is_tables_refresh_disabled, "_dr_is_tables_refresh_disabled");
        }

        public bool IsScanDuplicateRangesOnOpen(object wb)
        {
            return IsGenericBoolParam(wb, _dr_scan_duplicate_named_ranges_open).ToBoolOrDefault(true);
        }

        public void SetScanDuplicateRangesOnOpen(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_scan_duplicate_named_ranges_open, "_dr_scan_duplicate_named_ranges_open");
        }

        /// <summary>
        /// The fallback here is true, so an unset row reads as a forecast model.
        /// </summary>
        public bool IsForecastModel(object wb)
        {
            var res = IsGenericBoolParam(wb, _dr_forecast_model).ToBoolOrDefault(true);
            return res;
        }

        public void SetForecastModel(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_forecast_model, "_dr_forecast_model");
        }

        public void SetEnableDataCache(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_enable_data_cache, "_dr_enable_data_cache");
        }
        public void SetOldFunctionEndpoint(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_old_function_endpoint, "_dr_old_function_endpoint");
        }

        public bool IsOldFunctionEndpoint(object wb)
        {
            return IsGenericBoolParam(wb, _dr_old_function_endpoint).ToBoolOrDefault(false);
        }

        /// <summary>
        /// Writes through TrySaveValue into rows 48 to 70. The success flag is discarded.
        /// </summary>
        public void SaveDataSelectors(object container, DataSelectors dataSelectors)
        {
            TrySaveValue(container, _dr_global_data_selectors_min, _dr_global_data_selectors_max, "_dr_global_data_selectors", dataSelectors.Serialize());
        }

        public void SaveSelectorActiveValues(object container, ValuesAxis activeValues)
        {
            // The active selector values take one row, so their JSON is limited to 32767
            // characters.
            TrySaveValue(container, _dr_global_active_selectors_index, null, "_dr_global_active_selectors", activeValues.Serialize());
        }

        /// <summary>
        /// A null upper bound makes Load read only row 71.
        /// </summary>
        public ValuesAxis LoadSelectorActiveValues(object container)
        {
            return Load<ValuesAxis>(container.AsWorkbook(), _dr_global_active_selectors_index, null);
        }

        public void SetIsWorkbookPasswordSet(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_is_wb_password_set, "_dr_is_wb_password_set");
        }

        public bool IsWorkbookPasswordSet(object wb)
        {
            return IsGenericBoolParam(wb, _dr_is_wb_password_set).ToBoolOrDefault(false);
        }

        public bool IsDrTablesRefreshDisabled(object wb)
        {
            return IsGenericBoolParam(wb, _dr_is_tables_refresh_disabled).ToBoolOrDefault(false);
        }

        public bool IsShowEmptyCellsErrors(object wb)
        {
            return IsGenericBoolParam(wb, _dr_show_empty_cells_errors).ToBoolOrDefault(true);
        }

        /// <summary>
        /// Checks the cache only, by file name, with no sheet access. It returns true unless the
        /// cache holds false for that exact FullName, compared case-sensitively. Example: a file
        /// never read through the workbook overload gives true.
        /// </summary>
        public bool IsShowEmptyCellsErrors(string fileName)
        {
            return !_boolSettingsStorage.ContainsKey(_dr_show_empty_cells_errors) || !_boolSettingsStorage[_dr_show_empty_cells_errors].ContainsKey(fileName) || _boolSettingsStorage[_dr_show_empty_cells_errors][fileName].ToBoolOrDefault(true);
        }

        public void SetShowEmptyCellsErrors(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_show_empty_cells_errors, "_dr_show_empty_cells_errors");
        }

        public  bool IsDisableSubmitWhenOthersAreWorking(object wb)
        {
            return IsGenericBoolParam(wb, _dr_disable_submit_when_others_working).ToBoolOrDefault(false);
        }
        
        /// <summary>
        /// Always false, and the matching setter stores nothing.
        /// </summary>
        public  bool IsPublishCompressImages(object container)
        {
            return false;
        }

        public void SetPublishCompressImages(object container, bool compressImages)
        {
            //Do nothing
        }
        public void SetDisableSubmitWhenOthersAreWorking(object wb, bool mode)
        {
            WriteBoolParam(wb, mode, _dr_disable_submit_when_others_working, "_dr_disable_submit_when_others_working");
        }

        public bool IsShowErrorsPaneOnRefresh(object wb)
        {
            return IsGenericBoolParam(wb, _dr_show_error_pane_on_refresh).ToBoolOrDefault(true);
        }

        public bool IsEnableDynamicRangeAutoUpdate(object wb)
        {
            return IsGenericBoolParam(wb, _dr_enable_dynamic_range_auto_update).ToBoolOrDefault(true);
        }
        public void SetEnableDynamicRangeAutoUpdate(object container, bool update)
        {
            WriteBoolParam(container, update, _dr_enable_dynamic_range_auto_update, "_dr_enable_dynamic_range_auto_update");
        }

        public bool IsDynamicRangeForecastMode(object wb)
        {
            return IsGenericBoolParam(wb, _dr_dynamic_range_forecast_mode).ToBoolOrDefault(false);
        }

        public void SetDynamicRangeForecastMode(object container, bool update)
        {
            WriteBoolParam(container, update, _dr_dynamic_range_forecast_mode, "_dr_dynamic_range_forecast_mode");
        }

        public bool IsEnableDynamicRangeRefresh(object wb)
        {
            return IsGenericBoolParam(wb, _dr_enable_refresh_dynamic_ranges).ToBoolOrDefault(true);
        }

        public void SetEnableDynamicRangeRefresh(object container, bool update)
        {
            WriteBoolParam(container, update, _dr_enable_refresh_dynamic_ranges, "_dr_enable_refresh_dynamic_ranges");
        }

        public void SetSyncObjectsOnCopiedSheet(object container, bool update)
        {
            WriteBoolParam(container, update, _dr_sync_objects_on_copied_sheet, "_dr_sync_objects_on_copied_sheet");
        }

        public bool IsSyncObjectsOnCopiedSheet(object wb)
        {
            return IsGenericBoolParam(wb, _dr_sync_objects_on_copied_sheet).ToBoolOrDefault(true);
        }

        public void SetShowErrorsPaneOnRefresh(object wb, bool show)
        {
            WriteBoolParam(wb, show, _dr_show_error_pane_on_refresh, "_dr_show_error_pane_on_refresh");
        }

        /// <summary>
        /// Stored as raw text in one row, not as JSON. GetSavingPlatform returns it unchanged, or
        /// null when the row is empty.
        /// </summary>
        public void SetSavingPlatform(object wb, string savingPlatform)
        {
            const string param_name = "_dr_saving_platform";
            SaveValue(wb, _dr_saving_platform, null, param_name, savingPlatform);
        }

        public string GetSavingPlatform(object wb)
        {
            return GetSavedValue(wb.AsWorkbook(), _dr_saving_platform);
        }

        /// <summary>
        /// The currency code uses the same raw one-row storage.
        /// </summary>
        public void SetReportingCurrency(object wb, string currencyCode)
        {
            const string param_name = "_dr_reporting_currency";
            SaveValue(wb, _dr_reporting_currency, null, param_name, currencyCode);
        }

        public string GetReportingCurrency(object wb)
        {
            return GetSavedValue(wb.AsWorkbook(), _dr_reporting_currency);
        }

        /// <summary>
        /// The culture is wrapped in CultureInfoParams and stored as JSON in row 262.
        /// </summary>
        public void SetLocalCulture(object wb, System.Globalization.CultureInfo culture)
        {
            var settings = new CultureInfoParams(culture);
            var settings_value = settings.Serialize();
            SaveValue(wb, _dr_culture_info, null, "_dr_culture_info", settings_value);
        }

        /// <summary>
        /// Reads the single row 302. Empty or bad data gives a new DatePickerSettings.
        /// </summary>
        public Talvezo.DotNet.Models.DatePickerSettings GetDatePickerSettings(object container)
        {
            return Load<Talvezo.DotNet.Models.DatePickerSettings>(container.AsWorkbook(), _date_picker_settings, null);
        }

        public void SetDatePickerSettings(object container, Talvezo.DotNet.Models.DatePickerSettings settings)
        {
            try
            {
                var settingsValue = settings.Serialize();
                SaveValue(container, _date_picker_settings, null, "_date_picker_settings", settingsValue);
            }
            catch (Exception e)
            {
                e.LogExceptionError("SetDatePickerFormat");
            }
        }

        /// <summary>
        /// Returns TrySaveValue's result, so false means the write failed after its attempts or
        /// something threw while serializing.
        /// </summary>
        public bool SaveDynamicRanges(object container, DynamicRangesStorage storage)
        {
            try
            {
                return TrySaveValue(container, _dr_dynamic_ranges_min, _dr_dynamic_ranges_max, "_dr_dynamic_ranges", storage.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveDynamicRanges));
            }

            return false;
        }

        public DynamicRangesStorage GetDynamicRanges(object wb)
        {
            return Load<DynamicRangesStorage>(wb.AsWorkbook(), _dr_dynamic_ranges_min, _dr_dynamic_ranges_max);
        }

        /// <summary>
        /// Reads the stored list, appends storage only if no entry has the same Id, and saves. An
        /// existing Id returns true with no write; only the Id is compared, not the content.
        /// </summary>
        public bool AddDynamicRangesIfNotExists(object container, DynamicRangeStorage storage)
        {
            var existingStorage = GetDynamicRanges(container);
            if (existingStorage.All(a => a.Id != storage.Id))
            {
               existingStorage.Add(storage);
               return SaveDynamicRanges(container, existingStorage);
            }

            return true;
        }

        /// <summary>
        /// Replaces by Id: every entry with that Id is dropped and the new one is appended, so an
        /// updated range moves to the end. Example: Ids [1,2,3] updated with Id 2 become [1,3,2].
        /// The save result is ignored.
        /// </summary>
        public void UpdateDynamicRange(object container, DynamicRangeStorage storage)
        {
            var existingStorage = GetDynamicRanges(container);
            existingStorage.RemoveAll(a => a.Id == storage.Id);
            existingStorage.Add(storage);
            SaveDynamicRanges(container, existingStorage);
        }

        /// <summary>
        /// Removes all entries with schemaId and rewrites the list even when none matched.
        /// </summary>
        public void RemoveDynamicRange(object container, int schemaId)
        {
            var existingStorage = GetDynamicRanges(container);
            existingStorage.RemoveAll(a => a.Id == schemaId);
            SaveDynamicRanges(container, existingStorage);
        }

        /// <summary>
        /// The null-conditional covers a null list, and the lookup itself is left to GetById.
        /// </summary>
        public DynamicRangeStorage GetDynamicRange(object container, int schemaId)
        {
            var existingStorage = GetDynamicRanges(container);
            return existingStorage?.GetById(schemaId);
        }

        public bool IsSaveDataPayload(object wb)
        {
            return IsGenericBoolParam(wb, _dr_save_data_payload).ToBoolOrDefault(false);
        }

        public void SetSaveDataPayload(object wb, bool set)
        {
            WriteBoolParam(wb, set, _dr_save_data_payload, "_dr_save_data_payload");
        }

        public void SetIsHighlightDrObjects(object wb, bool highlight)
        {
            WriteBoolParam(wb, highlight, _dr_highlight_dr_objects, "_dr_highlight_dr_objects");
        }

        public bool IsHighlightDrObjects(object wb)
        {
            return IsGenericBoolParam(wb, _dr_highlight_dr_objects).ToBoolOrDefault(false);
        }

        /// <summary>
        /// The whole reports list is written to rows 308 to 320. SaveValue already handles write
        /// failures, so the catch only sees serialization errors.
        /// </summary>
        public void SaveReportsMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata reports)
        {
            try
            {
                SaveValue(container, _dr_reports_min, _dr_reports_max, "_dr_reports", reports.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveReportsMetadata));
            }
        }

        public Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata GetReportsMetadata(object container)
        {
            return Load<Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata>(container.AsWorkbook(), _dr_reports_min, _dr_reports_max);
        }

        /// <summary>
        /// Same replace-by-Id pattern as UpdateDynamicRange, so the report moves to the end of the
        /// list. An empty store starts a new list.
        /// </summary>
        public void UpdateReportMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportMetadata report)
        {
            var reports = GetReportsMetadata(container);
            reports.RemoveAll(r => r.Id == report.Id);
            reports.Add(report);
            SaveReportsMetadata(container, reports);
        }

        public void RemoveReportMetadata(object container, int id)
        {
            var reports = GetReportsMetadata(container);
            reports.RemoveAll(r => r.Id == id);
            SaveReportsMetadata(container, reports);
        }

        public Talvezo.DotNet.Models.ReportBuilder.ReportMetadata GetReportMetadata(Object container, int id)
        {
            var reports = GetReportsMetadata(container);
            return reports?.GetById(id);
        }
        
        /// <summary>
        /// Budgets use the ReportsMetadata type but have their own window, 328 to 428, so they do
        /// not share rows with reports.
        /// </summary>
        public void SaveBudgetsMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata reports)
        {
            try
            {
                SaveValue(container, _dr_budgets_min, _dr_budgets_max, "_dr_budgets", reports.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(SaveBudgetsMetadata));
            }
        }

        public Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata GetBudgetsMetadata(object container)
        {
            return Load<Talvezo.DotNet.Models.ReportBuilder.ReportsMetadata>(container.AsWorkbook(), _dr_budgets_min, _dr_budgets_max);
        }

        /// <summary>
        /// Replace-by-Id in the budgets list; the updated budget ends up last.
        /// </summary>
        public void UpdateBudgetMetadata(object container, Talvezo.DotNet.Models.ReportBuilder.ReportMetadata report)
        {
            var budgets = GetBudgetsMetadata(container);
            budgets.RemoveAll(a => a.Id == report.Id);
            budgets.Add(report);
            SaveBudgetsMetadata(container, budgets);
        }

        public void RemoveBudgetMetadata(object container, int id)
        {
            var budgets = GetBudgetsMetadata(container);
            budgets.RemoveAll(a => a.Id == id);
            SaveBudgetsMetadata(container, budgets);
        }

        public Talvezo.DotNet.Models.ReportBuilder.ReportMetadata GetBudgetMetadata(Object container, int id)
        {
            var budgets = GetBudgetsMetadata(container);
            return budgets?.GetById(id);
        }
        
        /// <summary>
        /// Writes the given metadata as a whole over rows 430 to 440, with no merge with stored
        /// items.
        /// </summary>
        public void UpdatePublishItemsMetadata(object container, Talvezo.DotNet.Models.PublishItems.PublishItemsMetadata metadata)
        {
            try
            {
                SaveValue(container, _dr_publish_items_min, _dr_publish_items_max, "_dr_publish_items", metadata.Serialize());
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(UpdatePublishItemsMetadata));
            }
        }

        public Talvezo.DotNet.Models.PublishItems.PublishItemsMetadata GetPublishItemsMetadata(object container)
        {
            return Load<Talvezo.DotNet.Models.PublishItems.PublishItemsMetadata>(container.AsWorkbook(), _dr_publish_items_min, _dr_publish_items_max);
        }

        /// <summary>
        /// Checks the size before writing, so an oversized set is never half-stored.
        /// </summary>
        public void UpdatePublishFormatSnapshots(object container, PublishItemFormatSnapshots snapshots)
        {
            try
            {
                var json = snapshots.Serialize();
                // The limit is 31 rows × 32767 = 1,015,777 characters. Longer JSON is logged and
                // skipped, which leaves the earlier snapshots on the sheet.
                if (json.Length > 32767 * (_dr_publish_fmt_snapshots_max - _dr_publish_fmt_snapshots_min + 1))
                {
                    LogHelper.Error($"{nameof(UpdatePublishFormatSnapshots)} - snapshots exceed the dr_control window ({json.Length} chars), not saving");
                    return;
                }
                SaveValue(container, _dr_publish_fmt_snapshots_min, _dr_publish_fmt_snapshots_max, "_dr_publish_fmt_snapshots", json);
            }
            catch (Exception e)
            {
                e.LogExceptionError(nameof(UpdatePublishFormatSnapshots));
            }
        }

        /// <summary>
        /// Empty or unreadable data gives a new empty snapshots object.
        /// </summary>
        public PublishItemFormatSnapshots GetPublishFormatSnapshots(object container)
        {
            return Load<PublishItemFormatSnapshots>(container.AsWorkbook(), _dr_publish_fmt_snapshots_min, _dr_publish_fmt_snapshots_max);
        }
    }
}

/*
 * Persists add-in settings for a PowerPoint presentation as custom XML parts stored inside the
 * presentation. Ribbon filters, global filters and the publish image-compression flag each get
 * their own part, found by a root-element prefix passed to the injected
 * IPresentationCustomPartsHandler: saving deletes any existing part with that root and adds a new
 * one with its payload in a CDATA section, and loading gets the part from the handler and reads
 * the root node's text by XPath. Date-picker settings go through the handler's generic get and set
 * methods. The remaining IDataStorage members return fixed defaults or do nothing.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.Models;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;
using ExcelExtensions.Interfaces;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using PowerPointExtensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RenviVex
{
    public partial class DataStoragePowerPoint : IDataStorage
    {
        /// <summary>
        /// Opening-tag prefixes without the closing '&gt;': the handler matches parts by them, and
        /// the save methods complete the tag by appending '&gt;' before the CDATA payload. The
        /// matching closing tags are written as literals in those methods and must stay in step
        /// with these names.
        /// </summary>
        private const string CustomXmlGlobalFiltersStart = "<TalveZoGlobalFilters";
        private const string CustomXmlRibbonFiltersStart = "<TalveZoRibbonFilters";
        private const string CustomXmlPublishCompressImagesStart = "<PublishCompressImages";
        /// <summary>
        /// Unlike the prefixes above, this is a bare name without '&lt;', passed to the handler's
        /// generic get and set methods.
        /// </summary>
        private const string CustomXmlDatePickerSettings = "DatePickerSettings";

        public string StorageContainerName { get; }

        /// <summary>
        /// Performs all lookup, deletion and generic storage of parts for the settings this class
        /// keeps.
        /// </summary>
        private readonly IPresentationCustomPartsHandler _customPartsHandler;

        public DataStoragePowerPoint(IPresentationCustomPartsHandler customPartsHandler)
        {
            _customPartsHandler = customPartsHandler;
        }

        public bool SaveFavorites(object container, FavoriteDrillDowns favoritesDrillDowns)
        {
            return false;
        }

        public FavoriteDrillDowns LoadFavorites(object container)
        {
            return null;
        }

        public void SaveRibbonFilters(object container, RibbonFilters ribbonFilters)
        {
            string fileName = "";
            try
            {
                // FullName is captured before the risky steps so the catch block can log which
                // file failed.
                var presentation = container.AsPresentation();

                fileName = presentation.FullName;

                LogHelper.Info("SaveRibbonFilters -> " + fileName);

                // A blank FullName ends the save before anything is deleted or written.
                if (fileName.IsNullOrWhiteSpace())
                {
                    return;
                }

                var content = ribbonFilters.Serialize();

                // delete if exists 
                _customPartsHandler.TryDeleteCustomPart(presentation, CustomXmlRibbonFiltersStart);

                // save new 
                var xmlSb = new StringBuilder(1024);
                // Builds <TalveZoRibbonFilters><![CDATA[[...json...]]]></TalveZoRibbonFilters>;
                // the closing literal must match the prefix constant for the part to be
                // well-formed XML.
                xmlSb.Append($"{CustomXmlRibbonFiltersStart}><![CDATA[{content}]]></TalveZoRibbonFilters>");
                // The old part was removed just before, so only one ribbon-filter part remains;
                // without the delete each save would add another part with the same root.
                // System.Type.Missing leaves the optional schema argument out.
                presentation.CustomXMLParts.Add(xmlSb.ToString(), System.Type.Missing);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"SaveRibbonFilters file={fileName}");
            }
        }

        public long GetLastRefresh(object container)
        {
            return 0;
        }

        public void AddLastRefresh(object container, long time)
        {
        }

        public void SaveWidgetFilters(object container, Widgets widgets)
        {
        }

        public WidgetFiltersStorages LoadWidgetsFilters(object container)
        {
            return null;
        }

        public void SaveDataSelectors(object container, DataSelectors dataSelectors)
        {
        }

        public void SaveSelectorActiveValues(object container, ValuesAxis activeValues)
        {
        }

        public ValuesAxis LoadSelectorActiveValues(object container)
        {
            return null;
        }

        public string GetReportingCurrency(object document)
        {
            return null;
        }

        public bool IsSaveDataPayload(object wb)
        {
            return false;
        }

        public bool IsSyncObjectsOnCopiedSheet(object wb)
        {
            return false;
        }

        public bool IsEnableDynamicRangeRefresh(object wb)
        {
            return false;
        }

        public void SetEnableDynamicRangeRefresh(object container, bool update)
        {
        }

        public string GetSavingPlatform(object wb)
        {
            return null;
        }

        public void SetReportingCurrency(object wb, string currencyCode)
        {
        }

        public RibbonFilters LoadRibbonFilters(object container)
        {
            try
            {
                var rf = new RibbonFilters();
                var presentation = container.AsPresentation();
                // A missing part returns null, whereas a part holding no global-filter entries
                // returns an empty RibbonFilters.
                var customPart = _customPartsHandler.TryGetGlobalCustomPart(presentation, CustomXmlRibbonFiltersStart);
                if (customPart == null)
                {
                    return null;
                }

                // The stored text is the JSON array written by SaveRibbonFilters; a missing node
                // or invalid JSON throws, is logged, and yields null.
                var content = customPart.SelectSingleNode("//TalveZoRibbonFilters").Text;
                var jarr = JArray.Parse(content);

                foreach (var item in jarr)
                {
                    // Only entries whose RibbonObjectType parses to globalFilter are kept; entries
                    // without the field or with other types are skipped.
                    if (item["RibbonObjectType"] != null && Enum.TryParse(item["RibbonObjectType"].ToString(), out RibbonObjectType ribbonItemType) && ribbonItemType == RibbonObjectType.globalFilter)
                    {
                        // Each kept JSON token is turned back into text and deserialized as a
                        // RibbonGlobalFilter.
                        rf.Add(item.ToString().Deserialize<RibbonGlobalFilter>());
                    }
                }
                return rf;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(LoadRibbonFilters)}");
            }
            return null;
        }

        public void SaveGlobalFilters(object container, FilterValuesList globalFilters)
        {
            try
            {
                // A direct cast, unlike the AsPresentation calls elsewhere, so a container of
                // another type throws and is only logged. No FullName check is made here, so
                // unnamed presentations are written as well.
                var presentation = (Presentation)container;

                // Each filter becomes its own WidgetFiltersStorage keyed "global" holding one
                // FiltersStorageValues, so three filters give a list of three storages;
                // LoadGlobalFilters merges them back into one.
                var globalFiltersWidgetStorage =
                   globalFilters.Select(w => new WidgetFiltersStorage
                   {
                       Key = "global",
                       FilterStorageValues = new List<FiltersStorageValues>
                       {
                           new FiltersStorageValues
                           {
                               // An all-selected filter stores an empty Values list, so
                               // all-selected and an empty selection are stored alike; AllValues
                               // keeps only the first MAX_SELECTED_ITEMS cached values and is
                               // empty when none are cached.
                               Id = w.Filter.Id,
                               IncludeNullValues = w.IncludeNullValues,
                               Values = w.IsAllSelected ? new List<string>() : w.Values,
                               AllValues = w.AllCachedValues.IsNullOrEmpty() ? new List<string>() : w.AllCachedValues.Take(FilterValues.MAX_SELECTED_ITEMS).ToList()
                           }
                       }
                   }).ToList();

                // delete if exists 
                _customPartsHandler.TryDeleteCustomPart(presentation, CustomXmlGlobalFiltersStart);

                // save new 
                var xmlSb = new StringBuilder(1024);
                // Same layout as the ribbon-filter part: prefix, '>', the serialized list wrapped
                // in CDATA, and a literal closing tag that must match the constant.
                xmlSb.Append($"{CustomXmlGlobalFiltersStart}><![CDATA[{globalFiltersWidgetStorage.Serialize()}]]></TalveZoGlobalFilters>");
                presentation.CustomXMLParts.Add(xmlSb.ToString(), System.Type.Missing);

            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(SaveGlobalFilters)}");
            }
        }

        public WidgetFiltersStorage LoadGlobalFilters(object container)
        {
            // Starts as a non-null empty storage, so a missing part or an error still returns an
            // object with an empty FilterStorageValues list, unlike LoadRibbonFilters, which
            // returns null.
            var result = new WidgetFiltersStorage() { FilterStorageValues = new List<FiltersStorageValues>() };
            try
            {
                var presentation = container.AsPresentation();
                var customPart = _customPartsHandler.TryGetGlobalCustomPart(presentation, CustomXmlGlobalFiltersStart);
                if (customPart == null)
                {
                    return result;
                }

                // Reads back the list of storages written by SaveGlobalFilters.
                var globalFilters = customPart.SelectSingleNode("//TalveZoGlobalFilters").Text.Deserialize<WidgetFiltersStorages>();

                // Flattens all storages into one: their values are appended in order and Key ends
                // up as the last entry's key ("global" for data written by SaveGlobalFilters). An
                // exception part-way leaves the values added so far in the returned result.
                globalFilters.ForEach(m =>
                {
                    result.Key = m.Key;
                    result.FilterStorageValues.AddRange(m.FilterStorageValues);

                });

                return result;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(LoadGlobalFilters)}");
            }
            return result;
        }

        public CalculateMode GetDataCalculateMode(object wb)
        {
            return CalculateMode.Default();
        }

        public WidgetConfigs LoadWidgetConfigs(object wb)
        {
            return null;
        }

        public void SaveWidgetConfigs(object wb, WidgetConfigs models, bool merge)
        {
        }

        public void CreateStorage(object wb)
        {
        }

        public void ClearCache()
        {
        }

        public WidgetFiltersStorage LoadTableFilters(object container)
        {
            return null;
        }

        public void SaveTableFilters(object wb, FilterValuesList globalFilters)
        {
        }

        public bool? IsNewFunctionsMode(object wb)
        {
            return false;
        }

        public void AddOrUpdateConfigStorage(object wb, TableConfigStorage tableConfigStorage)
        {
        }

        public TableConfigStorage GetTableConfig(object wb, string key)
        {
            return null;
        }

        public bool? IsRefreshConnections(object wb)
        {
            return false;
        }

        public void DeleteTableConfigStorage(object wb, string key)
        {
        }

        public bool? IsRefreshDataOnOpen(object wb)
        {
            return null;
        }

        public bool IsReapplySheetFilters(object wb)
        {
            return false;
        }

        public bool IsNoDataOnSubmit(object wb)
        {
            return false;
        }

        public bool IsScanDuplicateRangesOnOpen(object wb)
        {
            return false;
        }

        public bool IsForecastModel(object wb)
        {
            return false;
        }

        public bool IsEnableDataCache(object wb)
        {
            return false;
        }

        public bool IsOldFunctionEndpoint(object wb)
        {
            return false;
        }

        public bool IsDrTablesRefreshDisabled(object wb)
        {
            return false;
        }

        public bool IsDateTagTableFilter(object wb)
        {
            return false;
        }

        public void SetStorageProps(object wb, object o)
        {
        }

        public void SetLocalCulture(object wb, CultureInfo culture)
        {
        }

        public void SetIsWorkbookPasswordSet(object wb, bool b)
        {
        }

        public bool IsWorkbookPasswordSet(object wb)
        {
            return false;
        }

        public void SetRefreshTablesDisabled(object wb, bool mode)
        {
        }

        public bool IsShowEmptyCellsErrors(string fileName)
        {
            return false;
        }

        public bool IsShowEmptyCellsErrors(object wb)
        {
            return false;
        }

        public void SetShowEmptyCellsErrors(object wb, bool mode)
        {
        }

        public InputObjects GetInputObjects(object wb)
        {
            return null;
        }

        public void SetInputObjects(object wb, InputObjects inputObjects)
        {
        }

        public bool IsDisableSubmitWhenOthersAreWorking(object wb)
        {
            return false;
        }

        public bool IsPublishCompressImages(object container)
        {
            try
            {
                var presentation = container.AsPresentation();
                // No part means the flag was never stored, so the answer defaults to false.
                var customPart = _customPartsHandler.TryGetGlobalCustomPart(presentation, CustomXmlPublishCompressImagesStart);
                if (customPart == null)
                {
                    return false;
                }

                string isPublishCompressImages = customPart.SelectSingleNode("//PublishCompressImages").Text;

                // The stored text is the bool's string form, True or False, written by
                // SetPublishCompressImages; ToBoolOrDefault turns it back into a bool.
                return isPublishCompressImages.ToBoolOrDefault();
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(IsPublishCompressImages)}");
            }
            return false;
        }

        public void SetPublishCompressImages(object container, bool compressImages)
        {
            string fileName = "";
            try
            {
                var presentation = container.AsPresentation();

                fileName = presentation.FullName;

                LogHelper.Info("SetPublishCompressImages -> " + fileName);

                // As in SaveRibbonFilters, a blank FullName stops the save before the old part is
                // deleted.
                if (fileName.IsNullOrWhiteSpace())
                {
                    return;
                }

                // delete if exists 
                _customPartsHandler.TryDeleteCustomPart(presentation, CustomXmlPublishCompressImagesStart);

                // save new 
                var xmlSb = new StringBuilder(1024);
                // Interpolating the bool writes True or False inside the CDATA section, the text
                // IsPublishCompressImages reads back.
                xmlSb.Append($"{CustomXmlPublishCompressImagesStart}><![CDATA[{compressImages}]]></PublishCompressImages>");
                presentation.CustomXMLParts.Add(xmlSb.ToString(), System.Type.Missing);
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"SetPublishCompressImages file={fileName}");
            }
        }

        public bool IsShowErrorsPaneOnRefresh(object wb)
        {
            // The only flag in this class that returns true; its setter stores nothing, so the
            // answer stays true.
            return true;
        }

        public bool IsEnableDynamicRangeAutoUpdate(object wb)
        {
            return false;
        }

        public void SetEnableDynamicRangeAutoUpdate(object container, bool update)
        {
        }

        public void SetShowErrorsPaneOnRefresh(object wb, bool show)
        {
        }

        public void SetSavingPlatform(object wb)
        {
        }

        public bool SaveDynamicRanges(object container, DynamicRangesStorage storage)
        {
            return false;
        }

        public bool AddDynamicRangesIfNotExists(object container, DynamicRangeStorage storage)
        {
            return false;
        }

        public DatePickerSettings GetDatePickerSettings(object container)
        {
            // No exception handling here, unlike the hand-built parts; reading and deserializing
            // are left to the handler's generic method.
            return _customPartsHandler.GetCustomPart<DatePickerSettings>(container.AsPresentation(), CustomXmlDatePickerSettings);
        }

        public void SetDatePickerSettings(object container, DatePickerSettings settings)
        {
            // Writing, including any existing part with this name, is left to the handler.
            _customPartsHandler.TrySetCustomPart(container.AsPresentation(), CustomXmlDatePickerSettings, settings);
        }

        public DynamicRangesStorage GetDynamicRanges(object wb)
        {
            return null;
        }

        public void RemoveDynamicRange(object container, int schemaId)
        {
        }

        public void UpdateDynamicRange(object container, DynamicRangeStorage storage)
        {
        }

        public DynamicRangeStorage GetDynamicRange(object container, int schemaId)
        {
            return null;
        }

        public void SetRefreshDataOnOpen(object wb, bool mode)
        {
        }
    }
}

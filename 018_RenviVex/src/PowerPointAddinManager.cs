/*
 * Adapts the shared add-in manager to PowerPoint. Init wires up presentation-backed storage,
 * PowerPoint events, global filters and named-range values. Opening a document loads its server
 * data and ribbon filters. Refreshing walks the tagged shapes on each slide. Chart-tagged shapes
 * and logos get their images right away. Value and named-range shapes are collected, prepared in
 * bulk through the publish objects API, then published one by one. After each await that uses
 * ConfigureAwait(false), the code awaits the UI synchronization context before touching the
 * presentation again. Many Excel-oriented members here are empty, return null or false, or throw
 * NotSupportedException.
 */
using AddinAPI;
using AddinAPI.API;
using AddinAPI.Filters;
using AddinAPI.RunningAppContexts;
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinManagers;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using Talvezo.DotNet.WinUtils;
using RenviVex.PublishObject;
using ExcelExtensions.Presentation;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using PowerPointExtensions;
using PowerPointExtensions.Common;
using SyncInterfaces.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using ExceptionUtils = DotNetUtils.ExceptionUtils;

namespace RenviVex
{
    public class PowerPointAddinManager : AddinManager
    {
        /// <summary>
        /// Cast from the constructor's untyped argument; every active-file and context lookup reads
        /// ActivePresentation from this object.
        /// </summary>
        protected PowerPointApp _app;
        private PublishObjectFactory _publishObjectFactory;
        /// <summary>
        /// One handler instance is given to both DataStoragePowerPoint and NameRangeManagerPpt in
        /// Init, so both work through the same custom-parts handler.
        /// </summary>
        private readonly PresentationCustomPartsHandler _customPartsHandler;

        public PowerPointAddinManager(IAppContext context, IUIContext uiContext, object app) : base(context,
            uiContext) {
            // A direct cast, so an argument that is not a PowerPoint Application throws
            // InvalidCastException here rather than later.
            _app = (PowerPointApp)app;
            _publishObjectFactory = new PublishObjectFactory();
            _customPartsHandler = new PresentationCustomPartsHandler();
        }

        public override void Init() {
            DataStorage = new DataStoragePowerPoint(_customPartsHandler);
            base.Init();
            LoadLanguageResources();
            // All four properties are assigned before Init is called on the events object; OnClose
            // later calls End on this same instance.
            _events = new PowerPointEvents()
            {
                AddinManager = this,
                GlobalEventsPublisher = GlobalEventsPublisher,
                UiContext = UiContext,
                Application = _app
            };
            _events.Init();
            var globalStorage = new GlobalFilterStoragePP()
            {
                ControlObjects = ControlObjects
            };
            globalStorage.Init();
            // The same storage instance becomes both ControlObjects.GlobalFilters and the
            // manager's GlobalFilterStorage. HandleDocumentOpen loads filters into one, and the
            // refresh paths read them back through GlobalFilters.For(filePath).
            ControlObjects.GlobalFilters = GlobalFilterStorage = globalStorage;
            ControlObjects.GlobalFiltersAPI = new GlobalFiltersAPI(ControlObjects.AppContext, ControlObjects);
            // The refresh paths below read the DR_DATE_PICKER value through this manager.
            ControlObjects.NameRangesManager = new NameRangeManagerPpt(_customPartsHandler);
            GlobalEvents.LoginStatusChanged += GlobalEvents_LoginStatusChanged;
        }

        protected override void CalculationModeSwitcherInit(ControlObjects controlObjects)
        {
            // do nothing
        }

        /// <summary>
        /// Only a logout (false) acts: it forgets the managed files and ends the current UI
        /// operation; a login is ignored.
        /// </summary>
        private void GlobalEvents_LoginStatusChanged(bool isLogged) {
            if (!isLogged) {
                _managedFiles.Clear();
                UiContext.EndOperation();
            }
        }

        public override void ChangeKeysForFile(string oldFileName, string newFileName) {
        }

        /// <summary>
        /// Returns false without touching any state when context is null or nobody is logged in.
        /// Otherwise widget and filter events are muted while the file loads. The finally block
        /// restores them, clears the loading flag and invalidates the ribbon, even when an
        /// exception is logged and false is returned.
        /// </summary>
        public override async Task<bool> HandleDocumentOpen(ICallContext context, AnalyticsData analytics) {
            if (context is null || !IsLoggedIn()) return false;
            try {
                SetFileLoading(context, true);
                WidgetEventsPublisher.EnableWidgetEvents = false;
                FilterEventsPublisher.EnableFilterEvents = false;
                // Cached data is cleared before the file's data is reloaded, so nothing from a
                // previous load survives into this one.
                ClearAllCacheAndData(context, false);
                LogHelper.Info("HandleDocumentOpen");
                InitProperties(context.RunningApp);
                LogHelper.Info($"HandleDocumentOpen -> {context.File.FilePath}");
                await LoadFileDataFromServer(context, analytics).ConfigureAwait(false);
                // LoadFileDataFromServer resumes off the UI thread because of
                // ConfigureAwait(false); awaiting the UI synchronization context returns to it
                // before the document and server data are used.
                await context.UI.SynchronizationContext;
                var ff = GetOrCreateServerData(context.File.FilePath);
                await GlobalFilterStorage.LoadFilters(context,
                    TemplatesAPI.GetSchemasFromCache()).ConfigureAwait(false);
                await context.UI.SynchronizationContext;
                // Ribbon filters saved in the presentation are added to the file's server data
                // only after the global filters have loaded.
                var filters = DataStorage.LoadRibbonFilters(context.RunningApp.Document);
                ff.AddRibbonFilters(context, filters);
                // Marks the file for a full refresh; the method returns true only when every step
                // above completed without throwing.
                AddFullRefresh(context.File.FilePath, true);
                return true;
            }
            catch (Exception e) {
                ExceptionUtils.LogExceptionError(e, "HandleDocumentOpen");
            }
            finally {
                SetFileLoading(context, false);
                WidgetEventsPublisher.EnableWidgetEvents = true;
                FilterEventsPublisher.EnableFilterEvents = true;
                UiContext.InvalidateRibbon();
            }
            return false;
        }

        public override Task<bool> HandleSheetActivated(ICallContext context, string sheetName,
            AnalyticsData analytics = null) {
            throw new NotSupportedException();
        }

        public override Task<bool> HandleSheetDeletion(ICallContext context, string sheetName,
            AnalyticsData analytics = null) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// When reading the active presentation throws, the exception is logged as a warning and
        /// null is returned instead of rethrowing.
        /// </summary>
        public override string ActiveFile {
            get {
                try {
                    return _app.ActivePresentation.FullName;
                }
                catch (Exception e) {
                    e.LogExceptionWarn("ActiveFile");
                }

                return null;
            }
        }

        public override object Application => _app;
        public override Microsoft.Office.Interop.Excel.Workbook ActiveWorkBook { get; }
        public override Microsoft.Office.Interop.Excel.Worksheet ActiveWorksheet { get; }
        public override Microsoft.Office.Interop.Excel.Range ActiveCell { get; }
        public override string ElectronRuntimeWindowText => "Live Chart";
        public override string ElectronEditWindowText => "Edit Live Chart";
        protected override string AnalyticsSource => AnalyticsConstants.POWERPOINT_SOURCE;
        protected override string FilterAnalyticName => AnalyticsConstants.PP_REPORT_FILTER;
        protected override string ListAnalyticName => AnalyticsConstants.PP_REPORT_FILTER_LIST_ONLY;

        protected override string ResourceBaseName {
            get => "RenviVex.Properties.Resources-";
        }

        protected override System.Reflection.Assembly ExecutingAssembly {
            get => System.Reflection.Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// Builds the context from the active presentation: its full name as File and the
        /// presentation object as Document. Returns null, after a logged warning, when that access
        /// throws.
        /// </summary>
        public override IRunningAppContextArgs CurrentContext() {
            try {
                var currentPresentation = _app.ActivePresentation;
                return new PowerPointRunningAppContextArgs()
                {
                    App = _app,
                    File = currentPresentation.FullName,
                    Document = currentPresentation
                };
            }
            catch (Exception e) {
                e.LogExceptionWarn("CurrentContext");
            }

            return null;
        }

        public override void BeginRefresh(ICallContext context) {
        }

        public override void FinalizeRefresh(ICallContext context) {
        }

        public override bool IsNewFunctionsMode(ICallContext context) {
            return false;
        }

        public override Task<Widget> TryAddMissingObject(ICallContext context, WidgetMissingItem item) {
            return null;
        }

        /// <summary>
        /// This overload and the three below ignore their arguments, including filePath, and always
        /// describe the active presentation.
        /// </summary>
        public override IRunningAppContextArgs CurrentContextFromRange(object obj, string filePath) {
            return CurrentContext();
        }

        public override IRunningAppContextArgs CurrentContext(object obj, object obj1, object obj2, string filePath) {
            return CurrentContext();
        }

        public override IRunningAppContextArgs CurrentContext(object obj, string filePath) {
            return CurrentContext();
        }

        public override IRunningAppContextArgs CurrentContextFromFile(string filePath) {
            return CurrentContext();
        }

        public override void AddLastRefreshNow(ICallContext c) {
        }

        /// <summary>
        /// The one-millisecond delay only gives the method an await; it always reports false.
        /// </summary>
        public override async Task<bool> RefreshSchemas(ICallContext context, AnalyticsData analytics = null) {
            await Task.Delay(1);
            return false;
        }

        public override async Task<bool> RefreshTablesAndFunctions(ICallContext context,
            AnalyticsData analytics = null) {
            await Task.Delay(1);
            return false;
        }

        /// <summary>
        /// Full refresh: clear the API cache, rerun document open, prepare images and insight text
        /// for every widget-linked shape, then refresh slide by slide. Value and named-range shapes
        /// are deferred to one batch at the end.
        /// </summary>
        public override async Task<bool> RefreshSchemasAndData(ICallContext context, AnalyticsData analytics = null) {
            var prepareObjects = new List<Tuple<Shape, ObjectMetaData>>();
            try {
                DotNetUtils.LogHelper.Info($"RefreshFull -> {context.File.FilePath}");
                API.DeleteAllCache();
                // The boolean result is not checked, so the refresh continues even when the open
                // step returned false.
                await HandleDocumentOpen(context, analytics);
                var presentation = context.RunningApp.Document.AsPresentation();
                var list = GetPrepareWidgetList(presentation.Slides);
                await PrepareImagesAndInsightText(context, list).ConfigureAwait(false);
                await context.UI.SynchronizationContext;
                // Each slide has its own try block, so a failure on one slide is logged and the
                // remaining slides are still refreshed.
                foreach (Slide s in presentation.Slides) {
                    try {
                        await WidgetDataProvider.UiContext.SynchronizationContext;
                        await RefreshSlide(context, s, prepareObjects)
                            .ConfigureAwait(false);
                        await WidgetDataProvider.UiContext.SynchronizationContext;
                    }
                    catch (Exception ex) {
                        ex.LogExceptionError("Enumerate slides");
                    }
                }
            }
            catch (Exception ex) {
                // Rethrows any failure from outside the per-slide handlers; in that case the
                // deferred batch below is never run.
                throw ex;
            }

            // The batch runs only when at least one slide produced a value or named-range shape.
            if (prepareObjects.Any())
            {
                await WidgetDataProvider.UiContext.SynchronizationContext;
                await PrepareAndCreateObjects(context, prepareObjects).ConfigureAwait(false);
                await WidgetDataProvider.UiContext.SynchronizationContext;
            }

            return true;
        }

        /// <summary>
        /// Concatenates the per-slide lists in slide order; shapes on different slides that share a
        /// widget id each add their own entry.
        /// </summary>
        private List<PrepareWidgetModel> GetPrepareWidgetList(Slides slides) {
            var result = new List<PrepareWidgetModel>();
            foreach (Slide slide in slides) {
                var widgetList = GetPrepareWidgetList(slide);
                result.AddRange(widgetList);
            }

            return result;
        }

        /// <summary>
        /// The widget id comes from the chart value of the shape's link tag. ToIntOrZero turns a
        /// missing or non-numeric value into 0, which is skipped. Every kept entry asks for an
        /// image; AI text is requested only when the shape carries the insight image tag.
        /// </summary>
        private List<PrepareWidgetModel> GetPrepareWidgetList(Slide slide) {
            var result = new List<PrepareWidgetModel>();
            foreach (Shape shape in slide.Shapes) {
                var generateAiText = shape.Tags.HasInsightImageTag();
                var widgetId = ValuesRefreshUtils.GetChartValue(shape.Tags.GetTagLinkValue()).ToIntOrZero();
                if (widgetId != 0) {
                    result.Add(new PrepareWidgetModel()
                        { Id = widgetId, GenerateAiText = generateAiText, GenerateImage = true });
                }
            }

            return result;
        }

        private async Task<bool> PrepareImagesAndInsightText(ICallContext context, List<PrepareWidgetModel> list) {
            var globalFilters = ControlObjects.GlobalFilters.For(context.FilePath);
            // The date picker value is read as a long from the DR_DATE_PICKER named range. The
            // null-conditionals leave Format null when there is no running app, document or date
            // picker settings.
            var datePickerDate = ControlObjects.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER");
            var datePickerControlDate = new DatePicker
            {
                Value = datePickerDate,
                Format = ControlObjects.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?.AsPresentation())
                    ?.Format
            };
            await ControlObjects.PublishObjectsAPI.PrepareImagesAndInsightText(context, list, globalFilters,
                datePickerControlDate).ConfigureAwait(false);
            await ControlObjects.UI.SynchronizationContext;

            return true;
        }

        /// <summary>
        /// Makes two bulk calls: PrepareImages receives the NamedRange entries and PrepareValues
        /// the Values entries. Each list is deduplicated by RawString before Params[0] is turned
        /// into an id. For example, three shapes with the same tag add one id, yet all three shapes
        /// are still published in the final loop.
        /// </summary>
        private async Task<bool> PrepareAndCreateObjects(ICallContext context, List<Tuple<Shape, ObjectMetaData>> prepareObjects) {
            var globalFilters = ControlObjects.GlobalFilters.For(context.FilePath);
            LogHelper.Info($"Running prepare images for {prepareObjects.Count} - global filters count = {globalFilters.Count}");
            var compressImages = DataStorage.IsPublishCompressImages(context.RunningApp.Document);
            // Null when the file carries no date tag; it is passed through unchanged to both
            // prepare models.
            var tagDateValue = context.File.GetDateTagValueAsNumberOrNull();
            var datePickerDate = ControlObjects.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER");
            var datePickerFormat = ControlObjects.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?.AsPresentation())
                ?.Format;
            var prepareImages = new PrepareModel()
            {
                CompressImages = compressImages,
                GlobalFilters = globalFilters,
                WidgetIds = prepareObjects.FindAll(a => a.Item2.Type == ObjectMetaValueType.NamedRange).DistinctBy(
                    a => a.Item2.RawString).Select(a => a.Item2.Params[0].ToIntOrZero()).ToList(),
                TagDateValue = tagDateValue,
                DatePicker = new DatePicker
                {
                    Value = datePickerDate,
                    Format = datePickerFormat
                }
            };
            await ControlObjects.PublishObjectsAPI.PrepareImages(context, prepareImages).ConfigureAwait(false);
            var prepareValues = new PrepareModel()
            {
                CompressImages = compressImages,
                GlobalFilters = globalFilters,
                WidgetIds = prepareObjects.FindAll(a => a.Item2.Type == ObjectMetaValueType.Values)
                    .DistinctBy(a => a.Item2.RawString)
                    .Select(a => a.Item2.Params[0].ToIntOrZero())
                    .ToList(),
                TagDateValue = tagDateValue,
                DatePicker = new DatePicker
                {
                    Value = datePickerDate,
                    Format = datePickerFormat
                }
            };
            await ControlObjects.PublishObjectsAPI.PrepareValues(context, prepareValues).ConfigureAwait(false);
            await context.UI.SynchronizationContext;
            // Publishing runs one shape at a time, returning to the UI context after each so the
            // next shape is edited on that thread.
            foreach (var o in prepareObjects) {
                await HandlePublishGenericObject(context, o.Item1, o.Item2);
                await context.UI.SynchronizationContext;
            }
            return true;
        }

        private async Task<bool> RefreshSlide(ICallContext context, Slide s, List<Tuple<Shape, ObjectMetaData>> prepareObjects) {
            // The COM Shapes collection is 1-based, so the index runs from 1 through Count
            // inclusive.
            for (int j = 1; j <= s.Shapes.Count; j++) {
                try {
                    var o = s.Shapes[j];
                    var tagLinkValue = o.Tags.GetTagLinkValue();
                    var logo = o.Tags.IsLogo();
                    // Shapes with no link tag are skipped unless they are tagged as a logo.
                    if (tagLinkValue.IsNullOrWhiteSpace() && !logo) {
                        continue;
                    }

                    // The meta type is parsed from the link tag; the picture flag and manual-size
                    // flag come from other tags on the same shape.
                    var meta =
                        new ObjectMetaData(tagLinkValue,
                            o.Tags.IsPicture()) { HasManualSize = o.Tags.HasManualSizeManage() };
                    // Chart is checked before logo, so a logo-tagged shape whose link parses as
                    // Chart gets the chart picture.
                    if (meta.Type == ObjectMetaValueType.Chart) {
                        await HandleChartPicture(context, o, meta);
                    }
                    else if (logo) {
                        await HandleLogo(context, o, meta);
                    }
                    else if (meta.Type == ObjectMetaValueType.Values ||
                             meta.Type == ObjectMetaValueType.NamedRange) {
                        // Not handled here; the caller publishes these after the bulk image and
                        // value preparation.
                        prepareObjects.Add(new Tuple<Shape, ObjectMetaData>(o, meta));
                    }
                    else {
                        LogHelper.Error($"Unrecognized type {meta.Type}");
                    }
                }
                catch (Exception ex) {
                    ex.LogExceptionError("RefreshPP");
                }
            }
            return true;
        }

        /// <summary>
        /// Single-slide version of the full refresh. It prepares images and insight text for the
        /// slide's widget shapes, refreshes the slide, then runs the deferred batch when it is
        /// non-empty; unlike the full refresh it does not clear the cache or reload the document.
        /// </summary>
        public override async Task<bool> RefreshObject(ICallContext context, object o, AnalyticsData analytics = null) {
            var list = GetPrepareWidgetList(o as Slide);
            await PrepareImagesAndInsightText(context, list);
            List<Tuple<Shape, ObjectMetaData>> prepareObjects = new List<Tuple<Shape, ObjectMetaData>>();
            await RefreshSlide(context, o as Slide, prepareObjects).ConfigureAwait(false);
            await context.UI.SynchronizationContext;
            if (prepareObjects.Any())
            {
                await PrepareAndCreateObjects(context, prepareObjects).ConfigureAwait(false);
                await context.UI.SynchronizationContext;
            }

            return true;
        }

        /// <summary>
        /// The factory chooses a publisher from the meta type. An unknown type logs and returns
        /// false, and any exception is logged and also yields false.
        /// </summary>
        private async Task<bool> HandlePublishGenericObject(ICallContext context, Shape shape, ObjectMetaData meta) {
            LogHelper.Info($"HandlePublishGenericObject-> {meta.RawString}");
            try {
                var publish = _publishObjectFactory.GetPublishObject(meta.Type);
                if (publish == null) {
                    LogHelper.Info($"HandlePublishGenericObject-> unknown type -> {meta.RawString}");
                    return false;
                }

                return await publish.HandlePublish(context, shape, meta, AppContext.AppStoragePath, ControlObjects);
            }
            catch (Exception ex) {
                ex.LogExceptionError("HandlePublishChart");
            }

            return false;
        }

        /// <summary>
        /// Fetches the widget's image for the current global filters and date picker, then puts it
        /// into the shape scaled according to meta. Returns false when the call reports failure or
        /// the image is invalid.
        /// </summary>
        private async Task<bool> HandleChartPicture(ICallContext context, Shape shape, ObjectMetaData meta) {
            LogHelper.Info($"HandleChartPicture -> {meta.RawString}");
            try {
                // The widget id comes from meta.Value; a non-numeric value becomes 0.
                var widgetId = meta.Value.ToIntOrZero();
                var globalFilters = ControlObjects.GlobalFilters.For(context.FilePath);
                var compressImages = ControlObjects.DataStorage.IsPublishCompressImages(context.RunningApp.Document);
                var datePickerDate = ControlObjects.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER");
                var datePicker = new DatePicker
                {
                    Value = datePickerDate,
                    Format = ControlObjects.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?.AsPresentation())
                        ?.Format
                };
                var data = await ControlObjects.PublishObjectsAPI.GetWidgetImageAndInsightText(context, widgetId,
                    globalFilters, datePicker, true, false);
                if (!data.Item2.Success || !data.Item1.IsValid()) {
                    DotNetUtils.LogHelper.Error("Error refreshing image.");
                    return false;
                }

                // The temporary image file is created with the presentation's compression setting
                // and disposed right after the shape takes the image.
                using (var tempFile =
                    ImageUtils.CreateTemp(data.Item1.Image, compressImages)) {
                    shape.AddImageWithScale(tempFile.FilePath, meta);
                }

                return true;
            }
            catch (Exception ex) {
                ex.LogExceptionError("HandleChartPicture");
            }

            return false;
        }

        /// <summary>
        /// Downloads the logo to a file, inserts it into the shape and deletes the file afterwards;
        /// returns false on an invalid result or an exception.
        /// </summary>
        private async Task<bool> HandleLogo(ICallContext context, Shape shape, ObjectMetaData meta) {
            LogHelper.Info($"HandleLogo-> {meta.RawString}");
            try {
                var id = meta.Value.ToIntOrZero();
                // CreateDirectory does nothing if the graphs folder already exists.
                var folder = Path.Combine(AppContext.AppStoragePath, "graphs");
                Directory.CreateDirectory(folder);
                // The GUID keeps file names unique, so two logo shapes with the same id do not
                // write to the same path.
                var temp = Path.Combine(folder, $"{id}_{Guid.NewGuid()}.jpg");
                var result = await ControlObjects.PublishObjectsAPI.GetLogo(context, temp);
                if (!result.Item1.IsValid()) {
                    LogHelper.Error("Error refreshing image.");
                    return false;
                }

                LogHelper.Info($"Graph saved at {temp}");
                shape.AddImageWithScale(temp, meta);
                FilesUtils.SafeDeleteFile(temp);
                return true;
            }
            catch (Exception ex) {
                ex.LogExceptionError("HandleChartPicture");
            }

            return false;
        }

        /// <summary>
        /// Any exception from ending the events is swallowed so that base.OnClose always runs.
        /// </summary>
        public override void OnClose() {
            try {
                _events.End();
            }
            catch {
            }

            base.OnClose();
        }

        public override void StartPolling() {
        }

        public override void StopPolling() {
        }

        public override void DeleteAllCache(ICallContext context)
        {
            //do nothing
        }

        public override object GetOrCreateTaskPane(ICallContext context, string name, string title, object control) {
            return null;
        }

        public override object ToggleShowHide(ICallContext context, string name) {
            return null;
        }

        public override object GetTaskPane(ICallContext context, string name) {
            return null;
        }

        public override object GetTaskPaneUserControl(ICallContext context, string name) {
            return null;
        }

        public override object ShowHideIfExist(ICallContext context, string name, bool show) {
            return null;
        }

        public override object ShowHideIfExist(string fileName, string name, bool show) {
            return null;
        }

        public override void CloseForFile(string fileName) {
        }
    }
}

/*
 * Keeps per-file server data, keyed by file path. It listens to filter and widget events and
 * writes the affected file's widget filters or ribbon filters into document storage. It also
 * merges server reports into the files: which opened files need reporting, who has each file open,
 * and which templates changed. Each merge returns whether anything changed. The provider, event
 * and storage properties must be assigned before Init subscribes the handlers.
 */
using System.Collections.Generic;
using System;
using AddinInterfaces.Interfaces;
using System.Linq;
using SyncInterfaces.Interfaces;
using SyncInterfaces;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using AddinInterfaces.Models.Refresh;
using System.Collections.Concurrent;
using AddinInterfaces.Models.Filters;

namespace AddinInterfaces.Models
{
    public class ManagedFileServerDatas : ConcurrentDictionary<string, ManagedFileServerData>
    {
        public IWidgetDataProvider WP { get; set; }
        public IWidgetEventsSubscriber WidgetEvents { get; set; }
        public IFilterEventsSubscriber FilterEvents { get; set; }
        public IDataStorage DataStorage { get; set; }
        public IFilters Filters { get; set; }

        /// <summary>
        /// Paths are compared with invariant culture and ignoring case, so "C:\A.xlsx" and
        /// "c:\a.xlsx" name the same entry.
        /// </summary>
        public ManagedFileServerDatas(): base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        /// <summary>
        /// Needs FilterEvents and WidgetEvents assigned; each call adds another set of
        /// subscriptions, so calling it twice runs every handler twice.
        /// </summary>
        public void Init()
        {
            FilterEvents.FilterValuesChanged += FilterEvents_FilterValuesChanged;
            FilterEvents.FilterRibbonAdded += FilterEvents_FilterRibbonAdded;
            FilterEvents.FilterRibbonRemoved += FilterEvents_FilterRibbonRemoved;
            FilterEvents.FilterDisplayNameChanged += FilterEvents_FilterDisplayNameChanged;
            FilterEvents.FilterCustomOrderChanged += FilterEvents_FilterCustomOrderChanged;
            WidgetEvents.BeforeWidgetDelete += WidgetEvents_BeforeWidgetDelete;

            FilterEvents.FilterAdded += FilterEvents_FilterAdded;
            FilterEvents.FilterRemoved += FilterEvents_FilterRemoved;
        }
        private void FilterEvents_FilterRemoved(ICallContext context, IFilter filter)
        {
            // The ribbon entry is dropped for any kind of filter, but widget filters are saved
            // again only for Filter and FunctionFilter.
            context.File.RemoveRibbonFilter(context, filter.KeyForRibbon);
            if (filter is Filter || filter is FunctionFilter)
            {
                WP.SaveFileWidgetFilters(context);
            }
        }
        private void FilterEvents_FilterAdded(ICallContext context, IFilter filter)
        {
            if (filter is Filter || filter is FunctionFilter)
            {
                WP.SaveFileWidgetFilters(context);
            }
        }
        public void SaveFileWidgetFilters(ICallContext context)
        {
            LogHelper.Info("SaveFileWidgetFilters " + context.FilePath);
            // Writes the filters of all widgets of the context's file into the running document.
            DataStorage.SaveWidgetFilters(context.RunningApp.Document, WP.Widgets.For(context));
        }

        private void FilterEvents_FilterCustomOrderChanged(ICallContext args, IRibbonObject filter, int? prev)
        {
            LogHelper.Info("FilterEvents_FilterCustomOrderChanged " + args.File.FilePath);
            RibbonAddedRemovedHandler(args, filter);
        }

        private void FilterEvents_FilterDisplayNameChanged(ICallContext args, IRibbonObject filter, string oldDisplayName)
        {
            LogHelper.Info("FilterEvents_FilterDisplayNameChanged " + args.File.FilePath);
            RibbonAddedRemovedHandler(args, filter);
        }

        private void WidgetEvents_BeforeWidgetDelete(ICallContext context, Widget widget)
        {
            // Widgets whose file has no entry here are skipped, since that file has no ribbon
            // filters to clear.
            if (ContainsKey(widget.FilePath))
            {
                LogHelper.Info("WidgetEvents_BeforeWidgetDelete " + context.FilePath + " " + widget.Key);
                this[widget.FilePath].RemoveRibbonFilters(context, widget.Key);
            }
        }

        private void FilterEvents_FilterRibbonRemoved(ICallContext args, IRibbonObject filter)
        {

            LogHelper.Info("FilterEvents_FilterRibbonRemoved "+ args.File.FilePath);            
            RibbonAddedRemovedHandler(args, filter);
        }

        private void FilterEvents_FilterRibbonAdded(ICallContext args, IRibbonObject filter)
        {
            LogHelper.Info("FilterEvents_FilterRibbonAdded " + args.File.FilePath);
            RibbonAddedRemovedHandler(args, filter);
        }

        /// <summary>
        /// All four ribbon events end here, and each saves the file's whole list of ribbon objects,
        /// not just the changed one; files not tracked here are ignored.
        /// </summary>
        private void RibbonAddedRemovedHandler(ICallContext args, IRibbonObject filter)
        {
            if (!ContainsKey(args.File.FilePath))
            {
                return;
            }
            DataStorage.SaveRibbonFilters(args.RunningApp.Document, this[args.File.FilePath].GetRibbonObjects());
        }

        private void FilterEvents_FilterValuesChanged(ICallContext context, FilterValues values)
        {
            // Global filters and table filters do not trigger a save; only other file filters
            // cause the widget filters to be written.
            if (values.Filter.IsGlobal) return;
            if (values.Filter is TableFilter)
            {
                return;
            }
            LogHelper.Info("FilterEvents_FilterValuesChanged " + context.FilePath);
            SaveFileWidgetFilters(context);
        }


        
        public List<int> GetAllOpenedFilesVersionIds()
        {
            // Only files that are opened and hold a valid document version are listed.
            return this.Where(a => a.Value.IsOpened && a.Value.IsValidDocumentVersion()).Select(a => a.Value.DocumentVersionId).ToList();
        }

        /// <summary>
        /// Hands each opened file the users the server reports for its document version (a file
        /// whose version is not in the answer keeps its list); true when any file's list changed.
        /// </summary>
        public bool ApplyOpenedBy(IReadOnlyDictionary<int, OpenedUsers> openedBy)
        {
            var changed = false;
            if (openedBy == null)
                return false;
            foreach (var file in Values.Where(f => f.IsOpened && f.IsValidDocumentVersion()))
            {
                // The |= still calls ApplyOpenedBy on every matching file after the first change,
                // so no file is skipped.
                if (openedBy.TryGetValue(file.DocumentVersionId, out var users))
                    changed |= file.ApplyOpenedBy(users);
            }
            return changed;        }

        /// <summary>
        /// Files without a matching response keep their state; the result is true if any file says
        /// a report is needed.
        /// </summary>
        public bool LoadFromOpenFilesReports(ReportOpenedFilesResponses responses)
        {
            bool reportRequried = false;
            foreach (ManagedFileServerData fileManager in this.Values)
            {
                ReportOpenedFilesResponse openFileReport = responses.GetByVersionId(fileManager.DocumentVersionId);
                if (openFileReport != null)
                {
                    if (fileManager.LoadFromOpenFilesReports(openFileReport))
                    {
                        reportRequried = true;
                    }
                }
            }
            return reportRequried;
        }

        /// <summary>
        /// For each file that has widgets, the result starts as no refresh, becomes "MissingValues"
        /// when data is missing, and becomes "RefreshTables" when a tracked response for a widget's
        /// schema is newer than that widget's last template refresh. Files without widgets keep
        /// their previous flag.
        /// </summary>
        public bool LoadChangedTemplates(TrackedReportResponses trackedReportResponses, Action<ManagedFileServerData, ShouldRefreshChangedEventArgs> onRefreshChangedAction)
        {
            bool reportRequried = false;

            foreach (ManagedFileServerData fileManager in this.Values)
            {
                ShouldRefreshChangedEventArgs shouldRefreshResult = new ShouldRefreshChangedEventArgs();

                string filePath = fileManager.FilePath;
                Widgets.Widgets widgets = WP.Widgets.For(filePath).GetWidgetsByFileName(filePath);

                if (!widgets.IsNullOrEmpty())
                {

                    if (widgets.HasMissingData)
                    {
                        shouldRefreshResult.ShouldRefresh = true;
                        shouldRefreshResult.RefreshReason = "MissingValues";
                    }

                    foreach (var widgetVpair in widgets)
                    {
                        foreach (TrackedReportResponse response in trackedReportResponses)
                        {
                            if (widgetVpair.Value.SchemaId == response.WidgetId)
                            {
                                var localTime = widgetVpair.Value.Config?.LastTemplateRefresh;
                                var reportTime = response.UpdateTime;
                                // Both times must be set; for example, a local refresh at 100 and
                                // a report at 150 ask for a refresh, while 150 against 150 does
                                // not.
                                if (localTime < reportTime && localTime != null && reportTime != null)
                                {                                    
                                    shouldRefreshResult.ShouldRefresh = true;
                                    shouldRefreshResult.RefreshReason = "RefreshTables";                                    
                                }
                            }
                        }
                    }
                    // A report is required when any file's refresh flag flips; the check stops
                    // being made once one flip has been found.
                    if (!reportRequried && fileManager.ShouldRefreshTemplate != shouldRefreshResult.ShouldRefresh)
                    {
                        reportRequried = true;
                    }
                    bool stateChanged = fileManager.ShouldRefreshTemplate != shouldRefreshResult.ShouldRefresh;
                    fileManager.ShouldRefreshTemplate = shouldRefreshResult.ShouldRefresh;
                    // The reason is stored even when the flag does not change, but the callback
                    // below runs only on a flip.
                    fileManager.RefreshReason = shouldRefreshResult.RefreshReason;
                    if (stateChanged && onRefreshChangedAction != null)
                    {
                        onRefreshChangedAction(fileManager, shouldRefreshResult);
                    }
                }
            }
            return reportRequried;
        }        
    }
}

/*
 * Drives highlighting of add-in objects in an Excel workbook by routing work to per-type handlers
 * that are registered at runtime. Handlers go into a dictionary keyed by the object type each one
 * reports. Every operation either loops over those handlers, which covers collecting objects and
 * clearing, or picks one handler per object, which covers highlighting, removing and refreshing.
 * Workbook events subscribed in the constructor clear highlights before save and submit and
 * rebuild them after open, save, upload and settings changes, and End detaches those
 * subscriptions. Whether highlights are applied or cleared depends on the workbook's stored
 * highlight setting, and applying also requires a feature flag.
 */
using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Highlight;
using AddinInterfaces.Models;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelteBex.Highlight
{
    public partial class HighlightObjectsManager : IHighlightObjectsManager
    {
        /// <summary>
        /// Shared helper built from the same control objects; it is passed unchanged into every
        /// handler call so handlers do not build their own.
        /// </summary>
        private readonly HighlightHelper _helper;
        public readonly ControlObjects _ctrl;
        /// <summary>
        /// Maps each object type to its single handler; RegisterHandler fills it and GetHandler
        /// resolves objects against it.
        /// </summary>
        readonly Dictionary<Type, IHighlightObjectsHandler> _handlersDictionary;
        /// <summary>
        /// Feature flag name checked through the add-in manager; when it is absent, highlight,
        /// remove and refresh calls do nothing and return false.
        /// </summary>
        public const string IsHighlightActiveFF = "highlight_addin_objects";

        /// <summary>
        /// Subscribes to six global file and settings events; End removes exactly these six, so any
        /// handler added here must also be removed there.
        /// </summary>
        public HighlightObjectsManager(ControlObjects ctrl)
        {
            _helper = new HighlightHelper(ctrl);
            _handlersDictionary = new Dictionary<Type, IHighlightObjectsHandler>();
            _ctrl = ctrl;
            _ctrl.GlobalEvents.FileAfterOpen += GlobalEvents_FileAfterOpen;
            _ctrl.GlobalEvents.SettingsChanged += GlobalEvents_SettingsChanged;
            _ctrl.GlobalEvents.FileBeforeSubmit += GlobalEvents_FileBeforeSubmit;
            _ctrl.GlobalEvents.FileAfterUpload += GlobalEvents_FileAfterUpload;
            _ctrl.GlobalEvents.FileBeforeSave += GlobalEvents_FileBeforeSave;
            _ctrl.GlobalEvents.FileAfterSave += GlobalEvents_FileAfterSave;
        }

        /// <summary>
        /// Checks only the feature flag, not login or the storage sheet. The work runs with
        /// ConfigureAwait(false), and the UI synchronization context is awaited afterwards.
        /// </summary>
        private async void GlobalEvents_FileAfterOpen(ICallContext context)
        {
            if (!IsHighlightObjectsFeatureEnabled(context))
                return;

            await AddOrRemoveHighlightAccordingToSettings(context).ConfigureAwait(false);
            await context.UI.SynchronizationContext;
        }

        public bool IsHighlightObjectsFeatureEnabled(ICallContext context)
        {
            return context.UI.AddinManager.HasFeatureFlag(IsHighlightActiveFF);
        }

        /// <summary>
        /// An event is acted on only when a context exists, the user is logged in, the workbook has
        /// the data storage sheet, and the stored setting asks for highlights. Any failed check
        /// returns false before the next one runs.
        /// </summary>
        private bool IsValidEvent(ICallContext context)
        {
            if (context == null || !_ctrl.AddinManager.IsLoggedIn())
                return false;

            Workbook workbook = context.RunningApp.Document.AsWorkbook();

            if (workbook.GetSheet(_ctrl.DataStorage.StorageContainerName) == null)
                return false;

            if (!_ctrl.DataStorage.IsHighlightDrObjects(workbook))
                return false;

            return true;
        }

        /// <summary>
        /// Highlights are removed before saving, and GlobalEvents_FileAfterSave restores them
        /// afterwards. Exceptions are logged here because an async void method cannot pass them to
        /// the event raiser.
        /// </summary>
        private async void GlobalEvents_FileBeforeSave(ICallContext context)
        {
            try
            {
                if (!IsValidEvent(context))
                    return;

                await ClearAllHighlights(context);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(GlobalEvents_FileBeforeSave));
            }
        }

        /// <summary>
        /// Has no guard or try block of its own; it relies on ClearAllHighlights catching and
        /// logging its own failures. The tag and cycle arguments are not used.
        /// </summary>
        private async void GlobalEvents_FileBeforeSubmit(ICallContext context, SyncInterfaces.Models.TagConfs tagConfs, SyncInterfaces.Models.TagsValues tagValues, SyncInterfaces.Models.CycleValues scenarioCycleValues)
        {
            await ClearAllHighlights(context);
        }

        private async void GlobalEvents_FileAfterUpload(ICallContext context)
        {
            await RefreshHighlights(context);
        }

        /// <summary>
        /// Not gated by IsValidEvent. Applying highlights still requires the feature flag inside
        /// HighlightObjects, but clearing does not.
        /// </summary>
        private async void GlobalEvents_SettingsChanged(ICallContext settings)
        {
            await AddOrRemoveHighlightAccordingToSettings(settings);
        }

        private async void GlobalEvents_FileAfterSave(ICallContext context)
        {
            try
            {
                if (!IsValidEvent(context))
                    return;
                await RefreshHighlights(context);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(GlobalEvents_FileAfterSave));
            }
        }

        /// <summary>
        /// A null type clears through every handler, and a given type clears through only the
        /// matching key. worksheetName is passed straight to each handler. The first exception
        /// stops the loop, so later handlers are skipped and the method returns false.
        /// </summary>
        async Task<bool> ClearAllHighlights(ICallContext context, Type highlightObjectType = null, string worksheetName = null)
        {
            try
            {
                foreach (KeyValuePair<Type, IHighlightObjectsHandler> kvp in _handlersDictionary)
                {
                    if (highlightObjectType != null)
                    {
                        if (kvp.Key != highlightObjectType)
                            continue;
                    }

                    await kvp.Value.ClearHighlights(context, _helper, worksheetName);
                }

                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(ClearAllHighlights)}");
                return false;
            }
        }

        /// <summary>
        /// Collects objects from each selected handler into one list. One handler's exception is
        /// logged and the loop moves on, so the result can be partial. On cancellation, whatever
        /// was collected so far is returned.
        /// </summary>
        public List<IHighlightObject> GetObjectsToHighlight(ICallContext context, Type highlightObjectType = null, string worksheet = null)
        {
            LogHelper.Info("GetObjectsToHighlight -> entered");

            List<IHighlightObject> result = new List<IHighlightObject>();

            foreach (KeyValuePair<Type, IHighlightObjectsHandler> kvp in _handlersDictionary)
            {
                try
                {
                    if (highlightObjectType != null)
                    {
                        if (kvp.Key != highlightObjectType)
                            continue;
                    }

                    // Cancellation is checked before each handler is queried. For example, with
                    // three handlers and cancellation after the first, only the first handler's
                    // objects are returned.
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("GetObjectsToHighlight, task is cancelled.");
                        return result;
                    }

                    var objectsToHighlight = kvp.Value.GetHighlightObjects(context, worksheet);
                    result.AddRange(objectsToHighlight.ToArray());
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "GetObjectsToHighlight");
                }            
            }

            LogHelper.Info($"{"GetObjectsToHighlight"} -> found {result.Count} objects to highlight");
            return result;
        }

        /// <summary>
        /// Returns false when the flag is off, the list is null, or cancellation is seen. Otherwise
        /// it returns true even if some objects had no handler or threw, because those are only
        /// skipped or logged.
        /// </summary>
        public async Task<bool> HighlightObjects(ICallContext context, List<IHighlightObject> objectsList)
        {
            if (!IsHighlightObjectsFeatureEnabled(context))
                return false;

            if (objectsList == null)
            {
                LogHelper.Warn($"HighlightObjects -> entered no objects to highlight");
                return false;
            }

            LogHelper.Info($"{"HighlightObjects"} -> entered, {objectsList.Count} items for highlight");

            foreach (IHighlightObject o in objectsList)
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("HighlightObjects, task is cancelled.");
                        return false;
                    }

                    // Objects whose type and base type both lack a registered handler are skipped
                    // silently here; GetHandler logs a warning only when no base type exists.
                    IHighlightObjectsHandler handler = GetHandler(o);
                    if (handler == null)
                        continue;

                    await handler.Highlight(context, o, _helper);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "HighlightObjects");
                }
            }

            LogHelper.Info("HighlightObjects -> ended");
            return true;
        }

        /// <summary>
        /// Mirrors HighlightObjects but calls RemoveHighlight on each object's handler, with the
        /// same flag, null, cancellation and per-object error rules.
        /// </summary>
        public async Task<bool> RemoveHighlightFromObjects(ICallContext context, List<IHighlightObject> objectsList)
        {
            if (!IsHighlightObjectsFeatureEnabled(context))
                return false;

            if (objectsList == null)
            {
                LogHelper.Warn($"RemoveHighlightFromObjects -> entered no objects to highlight");
                return false;
            }

            LogHelper.Info($"{"RemoveHighlightFromObjects"} -> entered, {objectsList.Count} items for highlight");

            foreach (IHighlightObject o in objectsList)
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("RemoveHighlightFromObjects, task is cancelled.");
                        return false;
                    }

                    IHighlightObjectsHandler handler = GetHandler(o);
                    if (handler == null)
                        continue;

                    await handler.RemoveHighlight(context, o, _helper);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "RemoveHighlightFromObjects");
                }
            }

            LogHelper.Info("RemoveHighlightFromObjects -> ended");
            return true;
        }

        /// <summary>
        /// Clears first, then reapplies according to the stored setting. When the setting is off,
        /// the second step clears the same scope again. The result comes from the second step only.
        /// </summary>
        public async Task<bool> RefreshHighlights(ICallContext context, Type highlightObjectType = null, string worksheet = null)
        {
            try
            {
                if (!IsHighlightObjectsFeatureEnabled(context))
                    return false;

                await ClearAllHighlights(context, highlightObjectType, worksheet);

                return await AddOrRemoveHighlightAccordingToSettings(context, highlightObjectType, worksheet);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + "." + nameof(RefreshHighlights));
                return false;
            }
        }

        /// <summary>
        /// Reads the workbook's stored highlight setting. When it is on, it gathers objects and
        /// highlights them. When it is off, it clears through the handlers within the given type
        /// and worksheet scope.
        /// </summary>
        async Task<bool> AddOrRemoveHighlightAccordingToSettings(ICallContext context, Type highlightObjectType = null, string worksheetName = null)
        {
            try
            {
                Workbook workbook = context.RunningApp.Document.AsWorkbook();
                if (_ctrl.DataStorage.IsHighlightDrObjects(workbook))
                {
                    List<IHighlightObject> objectsList = GetObjectsToHighlight(context, highlightObjectType, worksheetName);
                    return await HighlightObjects(context, objectsList);
                }
                else
                {
                    return await ClearAllHighlights(context, highlightObjectType, worksheetName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".AddOrRemoveHighlightAccordingToSettings");
                return false;
            }
        }

        /// <summary>
        /// Same loop as HighlightObjects but calls RefreshHighlight on each object's handler. Its
        /// result rules are the same.
        /// </summary>
        public async Task<bool> RefreshHighlightsOnObjects(ICallContext context, List<IHighlightObject> objectsList)
        {
            if (!IsHighlightObjectsFeatureEnabled(context))
                return false;

            if (objectsList == null)
            {
                LogHelper.Warn($"RefreshHighlightsOnObjects -> entered no objects to highlight");
                return false;
            }

            LogHelper.Info($"{"RefreshHighlightsOnObjects"} -> entered, {objectsList.Count} items for refresh highlight");

            foreach (IHighlightObject o in objectsList)
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("RefreshHighlightsOnObjects, task is cancelled.");
                        return false;
                    }

                    IHighlightObjectsHandler handler = GetHandler(o);
                    if (handler == null)
                        continue;

                    await handler.RefreshHighlight(context, o, _helper);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "RefreshHighlightsOnObjects");
                }
            }

            LogHelper.Info("RefreshHighlightsOnObjects -> ended");
            return true;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a handler for the same object type is already
        /// registered, so there is exactly one handler per type.
        /// </summary>
        public void RegisterHandler(IHighlightObjectsHandler handler)
        {
            _handlersDictionary.Add(handler.GetHighlightObjectType(), handler);
        }

        /// <summary>
        /// Lazy iterator that yields one prefix per registered handler, in dictionary enumeration
        /// order. Registering a handler while a caller is still enumerating makes the dictionary
        /// enumerator throw.
        /// </summary>
        public IEnumerable<string> GetAllHighlightNamesPrefixes()
        {
            foreach (IHighlightObjectsHandler h in _handlersDictionary.Values)
            {
                yield return h.GetHighlightNamePrefix();
            }
        }

        /// <summary>
        /// Detaches the six event subscriptions made in the constructor. Registered handlers stay
        /// in the dictionary, so the public methods keep working when called directly.
        /// </summary>
        public void End()
        {
            try
            {
                _ctrl.GlobalEvents.FileAfterOpen -= GlobalEvents_FileAfterOpen;
                _ctrl.GlobalEvents.SettingsChanged -= GlobalEvents_SettingsChanged;
                _ctrl.GlobalEvents.FileBeforeSubmit -= GlobalEvents_FileBeforeSubmit;
                _ctrl.GlobalEvents.FileAfterUpload -= GlobalEvents_FileAfterUpload;
                _ctrl.GlobalEvents.FileBeforeSave -= GlobalEvents_FileBeforeSave;
                _ctrl.GlobalEvents.FileAfterSave -= GlobalEvents_FileAfterSave;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, GetType().Name + ".End");
            }
        }

        /// <summary>
        /// Looks up the exact runtime type first, then falls back to its direct base type only.
        /// Deeper ancestors and interfaces are never searched. For example, if C derives from B and
        /// B from A, and only A is registered, an object of type C is looked up as B.
        /// </summary>
        IHighlightObjectsHandler GetHandler(IHighlightObject obj)
        {
            Type type = obj.GetType();

            if (!_handlersDictionary.ContainsKey(type))
            {
                type = type.BaseType;
            }

            if (type == null)
            {
                LogHelper.Warn(GetType().Name + ".GetHandler"+ " - Failed to find object handler");
                return null;
            }

            // Reached with the base type when the exact type is missing. The indexer throws if
            // that base type is also unregistered, and the calling loops catch and log the
            // exception for that object.
            return _handlersDictionary[type];
        }
    }
}

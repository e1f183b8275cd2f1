/*
 * Collects, repairs and removes detached objects through handlers that are registered one per
 * object type. RegisterHandler fills a type-keyed dictionary. GetDetachedObjects asks every
 * handler for its objects and merges them. RepairDetachedObjects and RemoveDetachedObjects send
 * each object back to the handler found for its runtime type. A failing handler or object is
 * logged and skipped so the others still run, and cancellation on the call context stops a loop
 * before the next item. ControlObjects must be assigned before repair or removal, since both send
 * analytics through it for every handled object.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Interfaces.Repair;
using AddinInterfaces.Models;
using DotNetUtils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelteBex.Repair
{
    /// <summary>
    /// Managers the collection and repair of Talvezo objects that are detached from their location in memory.
    /// Handlers are registered by type, the manager iterates through all handlers and collect/repair the objects
    /// </summary>
    internal class DetachedObjectsManager : IDetachedObjectsManager
    {
        /// <summary>
        /// Keyed by the type each handler returns from GetDetachObjectType; GetHandler looks
        /// objects up here by their runtime type or its direct base type.
        /// </summary>
        private readonly Dictionary<Type, IRepairObjectsHandler> _handlersDictionary;

        /// <summary>
        /// Assigned from outside; RepairDetachedObjects and RemoveDetachedObjects dereference its
        /// API for each object that has a handler, so it must be set before either is called.
        /// </summary>
        public ControlObjects ControlObjects { get; set; }

        public DetachedObjectsManager()
        {
            _handlersDictionary = new Dictionary<Type, IRepairObjectsHandler>();
        }

        /// <summary>
        /// Collects detached objects, per type in _handlersDictionary
        /// </summary>
        public List<IDetachedObject> GetDetachedObjects(ICallContext context, string worksheet = null)
        {
            LogHelper.Info("GetDetachedObjects -> entered");

            List<IDetachedObject> result = new List<IDetachedObject>();

            foreach (IRepairObjectsHandler handler in _handlersDictionary.Values)
            {
                try
                {
                    // Cancellation is checked only between handlers, so a handler already running
                    // is not interrupted here, and the objects gathered so far are returned rather
                    // than discarded.
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("GetDetachedObjects, task is cancelled.");
                        return result;
                    }

                    // A null worksheet is passed through unchanged; how it narrows the search is
                    // left to each handler.
                    List<IDetachedObject> detachedObjectsPerType = handler.GetDetachedObjects(context, worksheet);
                    result.AddRange(detachedObjectsPerType.ToArray());
                }
                catch (Exception ex)
                {
                    // An exception from one handler drops only that handler's objects, and the
                    // loop goes on with the next handler.
                    ExceptionUtils.LogExceptionError(ex, nameof(GetDetachedObjects));
                }
            }

            LogHelper.Info($"{nameof(GetDetachedObjects)} -> found {result.Count} detached objects");
            return result;
        }

        /// <summary>
        /// Iterates through input list of collected detached object and uses each for the correct manager for repairing
        /// </summary>
        public async Task<bool> RepairDetachedObjects(ICallContext context, List<IDetachedObject> detachedObjects)
        {
            if (detachedObjects == null)
            {
                LogHelper.Warn("RepairDetachedObjects -> entered no detached objects");
                return false;
            }

            LogHelper.Info($"{nameof(RepairDetachedObjects)} -> entered, {detachedObjects.Count} items for repair");

            // Counts objects whose handler returned false or threw. Objects without a handler are
            // skipped without being counted, so they are included in the repaired figure logged at
            // the end: with 5 objects, 1 unhandled and 1 failing, the log shows 4/5.
            int failed = 0;
            foreach (IDetachedObject detachedObject in detachedObjects)
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("RepairDetachedObjects, task is cancelled.");
                        // Cancellation returns false even if every object handled so far was
                        // repaired.
                        return false;
                    }

                    IRepairObjectsHandler handler = GetHandler(detachedObject);

                    if (handler == null)
                    {
                        continue;
                    }

                    // Analytics are sent before the repair is attempted, so they record attempts
                    // rather than successes.
                    ControlObjects.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.SYNC_OBJECTS_REPAIR_FOR_OBJECT + handler.AnalyticsStr, context), context.Cts.Token);

                    if (!await handler.Repair(context, detachedObject))
                    {
                        failed++;
                        LogHelper.Warn(nameof(RepairDetachedObjects) + " -> handler reported failure for " + detachedObject.Description);
                    }
                }
                catch (Exception ex)
                {
                    // This also catches a KeyNotFoundException thrown by GetHandler, which is
                    // counted as a failure.
                    failed++;
                    ExceptionUtils.LogExceptionError(ex, nameof(RepairDetachedObjects));
                }
            }

            LogHelper.Info($"{nameof(RepairDetachedObjects)} -> ended, {detachedObjects.Count - failed}/{detachedObjects.Count} repaired");
            // True only when no object failed, so an empty list also gives true.
            return failed == 0;
        }

        public async Task<bool> RemoveDetachedObjects(ICallContext context, List<IDetachedObject> detachedObjects)
        {
            if (detachedObjects == null)
            {
                LogHelper.Warn("RemoveDetachedObjects -> entered no detached objects");
                return false;
            }

            LogHelper.Info($"{nameof(RemoveDetachedObjects)} -> entered, {detachedObjects.Count} items for repair");

            foreach (IDetachedObject detachedObject in detachedObjects)
            {
                try
                {
                    if (context.Cts.IsCancellationRequested)
                    {
                        LogHelper.Warn("RemoveDetachedObjects, task is cancelled.");
                        return false;
                    }

                    IRepairObjectsHandler handler = GetHandler(detachedObject);

                    if (handler == null)
                    {
                        continue;
                    }

                    ControlObjects.API.SendTrackAnalytics(new AnalyticsDataExcel(AnalyticsConstants.SYNC_OBJECTS_REMOVE_FOR_OBJECT + handler.AnalyticsStr, context), context.Cts.Token);
                    // The awaited result of Remove is not inspected, and exceptions are only
                    // logged, so the method returns true whenever the loop finishes without
                    // cancellation.
                    await handler.Remove(context, detachedObject);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, nameof(RemoveDetachedObjects));
                }
            }

            LogHelper.Info($"{nameof(RemoveDetachedObjects)} -> ended");
            return true;
        }

        /// <summary>
        /// Returns the handler object according to the input detached object type
        /// </summary>
        private IRepairObjectsHandler GetHandler(IDetachedObject detachedObject)
        {
            // Tries the exact runtime type first and then one step up to its base type: an object
            // of type B that derives from a registered type A misses on B and uses A's handler.
            // Only one level is tried, and if the base type is not registered either, the indexer
            // below throws KeyNotFoundException, which the calling loops catch.
            Type detachedObjectType = detachedObject.GetType();

            if (!_handlersDictionary.ContainsKey(detachedObjectType))
            {
                detachedObjectType = detachedObjectType?.BaseType;
            }

            if (detachedObjectType == null)
            {
                // Reached only when the base type is null; the callers then skip the object.
                LogHelper.Warn(nameof(GetHandler) +" failed to find object handler");
                return null;
            }

            return _handlersDictionary[detachedObjectType];
        }

        /// <summary>
        /// Defines which classes to iterate. For expansion purposes only actual types 
        /// should be used (not interfaces) with no assumption about the type, each object type has a corresponding handler type
        /// </summary>
        public void RegisterHandler(IRepairObjectsHandler handler)
        {
            // Dictionary.Add throws ArgumentException if a handler for the same type is already
            // registered.
            _handlersDictionary.Add(handler.GetDetachObjectType(), handler);
        }
    }
}

/*
 * Keeps data errors per file in a two-level map, keyed by file and then by error key, behind a
 * single lock on that map, and raises events as errors come and go. Add stores an error only when
 * its key is new for the file, then reports it later on the UI synchronization context. Each
 * removal path raises its event synchronously under the lock, before the entries are deleted.
 * Readers get counts or a new DataErrors built from stored entries, never the map itself.
 */
using System;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Errors;
using DotNetUtils;
using ExcelExtensions.FeatureFlags;

namespace AddinAPI.API
{
    public class DataErrorsAPI : IDataErrorsAPI
    {
        /// <summary>
        /// Also serves as the lock object for every member, so all reads and writes of the nested
        /// collections are serialized.
        /// </summary>
        private readonly FileDataErrors _data = new FileDataErrors();
        /// <summary>
        /// Must be set before the first Add, whose notification is posted through its UI
        /// SynchronizationContext.
        /// </summary>
        public AddinInterfaces.Models.ControlObjects ControlObjects { get; set; }

        public event NotifyAddRemoveDataErrors OnRemoveError;
        public event NotifyAddRemoveDataErrors OnAddedError;
        public event NotifyClearAllErrors OnFileClearErrors;

        public void Add(DataError dataError)
        {
            lock (_data)
            {
                if (!_data.ContainsKey(dataError.File))
                    _data.Add(dataError.File, new DataErrors());

                // An existing key wins: a later error with the same key is dropped and no event is
                // posted.
                if (_data[dataError.File].ContainsKey(dataError.Key))
                    return;

                _data[dataError.File].Add(dataError.Key, dataError);

                // Posting rather than invoking means handlers run on the UI context after this
                // lock is released; the error travels as the post state.
                ControlObjects.UI.SynchronizationContext.Post(state =>
                {
                    try
                    {
                        if (state is DataError tError)
                        {
                            // Fire when either the error is still stored or Excel functions are disabled.
                            if (IsHeld(tError) || !MetricFeatureFlags.IsExcelFunctionsEnabled)
                            {
                                // Handlers receive a new DataErrors holding only this error, not
                                // the file's full set.
                                OnAddedError?.Invoke(tError.File, new DataErrors(tError));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Handler failures are logged here instead of propagating out of the
                        // posted callback.
                        ExceptionUtils.LogExceptionError(ex, "OnAddedError", null, true);
                    }
                }, dataError);
            }
        }

        /// <summary>
        /// Returns true when the exact error instance is stored for its file.
        /// </summary>
        private bool IsHeld(DataError dataError)
        {
            lock (_data)
            {
                // Matching by reference means a post is ignored if the file was cleared and
                // another error with the same key was added before it ran.
                return _data.TryGetValue(dataError.File, out DataErrors fileErrors)
                    && fileErrors.TryGetValue(dataError.Key, out DataError stored)
                    && ReferenceEquals(stored, dataError);
            }
        }

        public void ClearAll()
        {
            lock (_data)
            {
                // Every known file gets its event before the whole map is emptied.
                foreach (string file in _data.Keys)
                {
                    OnFileClearErrors?.Invoke(file);
                }
                _data.Clear();
            }
        }

        public void ClearAll(string file)
        {
            lock (_data)
            {
                if (_data.ContainsKey(file))
                {
                    OnFileClearErrors?.Invoke(file);
                    // The file's entry is emptied but kept, so later Adds reuse it and
                    // CountForFile returns 0.
                    _data[file].Clear();
                }
            }
        }

        public void ClearAllForType(string file, DataErrorType type)
        {
            lock (_data)
            {
                if (!_data.ContainsKey(file))
                    return;

                // Handlers get the matching errors before they are removed; an unknown file raises
                // nothing.
                OnRemoveError?.Invoke(file, _data[file].GetByType(type));
                _data[file].TryRemoveByType(type);
            }
        }

        public void ClearAllForSource(string file, DataErrorSource sourceType)
        {
            lock (_data)
            {
                if (!_data.ContainsKey(file))
                    return;

                OnRemoveError?.Invoke(file, _data[file].GetBySource(sourceType));
                _data[file].TryRemoveBySource(sourceType);
            }
        }

        public void ClearAllForSeverity(string file, DataErrorSeverity severity)
        {
            lock (_data)
            {
                if (!_data.ContainsKey(file))
                    return;

                OnRemoveError?.Invoke(file, _data[file].GetBySeverity(severity));
                _data[file].TryRemoveBySeverity(severity);
            }
        }

        public DataErrors Get(string file)
        {
            lock (_data)
            {
                DataErrors fileData = new DataErrors();
                if (_data.ContainsKey(file))
                {
                    fileData = new DataErrors(_data[file]);
                }

                return fileData;
            }
        }

        public int CountForFile(string file)
        {
            lock (_data)
            {
                return _data.ContainsKey(file) ? _data[file].Count : 0;
            }
        }

        public void ClearForId(string file, int ticket)
        {
            // Wraps the single id in a list so both paths share one lock and removal loop.
            ClearForIds(file, new System.Collections.Generic.List<int> {ticket});
        }
        
        public void ClearForIds(string file, System.Collections.Generic.List<int> tickets)
        {
            lock (_data)
            {
                if (!_data.ContainsKey(file))
                    return;

                foreach (int ticket in tickets)
                {
                    var dataError = _data[file].GetById(ticket);
                    // Ids with no stored error are skipped silently; each found error gets its own
                    // event holding just that error.
                    if (dataError != null)
                    {
                        OnRemoveError?.Invoke(file, new DataErrors(dataError));
                        _data[file].TryRemoveByTicketId(ticket);
                    }
                }
            }
        }

        public int CountForFileBySeverity(string file, DataErrorSeverity severity)
        {
            lock (_data)
            {
                return _data.ContainsKey(file) ? _data[file].GetBySeverity(severity).Count : 0;
            }
        }
    }
}

/*
 * Keeps in-memory error collections per file and tells listeners when errors are added or removed.
 * Every public method reads or writes the shared map while holding a lock on it, so calls from
 * several threads are serialized. The remove and clear methods raise their events synchronously
 * inside the lock, before removing anything, so handlers still see the errors. Add instead posts
 * its event to the UI synchronization context, so listeners run later on the UI thread.
 * ControlObjects must be set before Add is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using Talvezo.DotNet.Utils.Extensions;
using AddinAPI.Models.Config;
using Microsoft.Extensions.Logging;
using Talvezo.DotNet.Utils;
using AddinAPI.Repository;
using AddinAPI.Utils;
using Talvezo.DotNet.Models.UI;

namespace AddinAPI.API
{
    public class DataErrorsAPI : IDataErrorsAPI
    {
	    public ControlObjects ControlObjects { get; set; }
        
        public event NotifyAddRemoveDataErrors OnRemoveError;
        public event NotifyAddRemoveDataErrors OnAddedError;
        public event NotifyClearAllErrors OnFileClearErrors;
        
        /// <summary>
        /// Maps each file to its errors and also serves as the lock object for every method.
        /// </summary>
        private readonly FileDataErrors _data = new();

        public void Add(DataError dataError)
        {
            lock (_data)
            {
	            if (!_data.ContainsKey(dataError.File))
		            _data.Add(dataError.File, new ());
                _data[dataError.File].AddIfNotExists(dataError.Key, dataError);

                // The post happens whether or not the error was new, and the error travels as the
                // state argument.
                ControlObjects.UI.SynchronizationContext.Post(state => {
                    try {
                        if (state is DataError dataErrorReport) {
                            OnAddedError?.Invoke(dataErrorReport.File, new DataErrors(dataErrorReport));
                        }
                    } catch (Exception e) {
	                    e.LogExceptionError("OnAddedError");
                    }
                }, dataError);
            }
        }

        public void ClearAll()
        {
            lock (_data)
            {
	            // Listeners are told about each file before the whole map is emptied.
	            foreach (var file in _data.Keys)
                    OnFileClearErrors?.Invoke(file);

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
                    // The file's entry is emptied but kept, so later lookups still find it and
                    // counts return 0.
                    _data[file].Clear();
                }
            }
        }

        public void ClearAllForType(string file, DataErrorType type)
        {
            lock (_data)
            {
                if (!_data.ContainsKey(file)) return;
                // Handlers receive the matching errors while they are still stored.
                OnRemoveError?.Invoke(file, _data[file].GetByType(type));
                _data[file].TryRemoveByType(type);
            }
        }
        
        public void ClearAllForSource(string file, DataErrorSource sourceType) {   
            lock (_data)
            {
                if (!_data.ContainsKey(file)) return;
                OnRemoveError?.Invoke(file, _data[file].GetBySource(sourceType));
                _data[file].TryRemoveBySource(sourceType);
            }
        }

        public DataErrors Get(string file)
        {
            lock (_data)
            {
                // An unknown file yields an empty DataErrors rather than null.
                var fileErrors = new DataErrors();
                if (_data.ContainsKey(file))
                {
                    fileErrors = new DataErrors(_data[file]);
                }
                return fileErrors;
            }
        }

        public int CountForFile(string file) {
            lock (_data) {
                if (!_data.ContainsKey(file)) return 0;
                return _data[file].Count;
            }
        }
        
        public void ClearForId(string file, int ticket)
        {
	        // A single ticket is wrapped in a one-item list so it follows the same path as a
	        // batch.
	        ClearForIds(file, new List<int> {ticket});
        }
        
        public void ClearForIds(string file, List<int> tickets)
        {
	        lock (_data)
	        {
		        if (!_data.ContainsKey(file)) return;
		        foreach (var ticket in tickets)
		        {
			        var error = _data[file].GetById(ticket);
					// A ticket with no matching error is skipped and raises no event.
					if (error != null)
					{
						OnRemoveError?.Invoke(file, new DataErrors(error));
						_data[file].TryRemoveByTicketId(ticket);
					}
		        }
	        }
        }

        public int CountForFileBySeverity(string file, DataErrorSeverity severity) {
            lock (_data) {
                if (!_data.ContainsKey(file)) return 0;
                return _data[file].GetBySeverity(severity).Count;
            }
        }
    }
}

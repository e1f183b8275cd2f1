/*
 * Declares the per-file store of data errors. Errors are added singly and cleared by file,
 * severity, type, source, id or ids, then read back as DataErrors or counted. Events tell
 * listeners about additions, removals and a file being cleared.
 */
using AddinInterfaces.Models.Errors;
using System.Collections.Generic;

namespace AddinInterfaces.Interfaces
{
    public interface IDataErrorsAPI
    {

        /// <summary>
        /// Add data error - internal or not.
        /// </summary>
        void Add(DataError dataError);
        /// <summary>
        /// ClearAll comes without a file and with one.
        /// </summary>
        void ClearAll();
        void ClearAll(string file);

      
        void ClearAllForSeverity(string file, DataErrorSeverity severity);
        void ClearAllForType(string file, DataErrorType type);
        void ClearAllForSource(string file, DataErrorSource source);
        void ClearForId(string file, int id);
        void ClearForIds(string file, List<int> ids);
        DataErrors Get(string file);
        int CountForFile(string file);
        int CountForFileBySeverity(string file, DataErrorSeverity severity);

        /// <summary>
        /// Adding and removing share the NotifyAddRemoveDataErrors delegate; clearing a file uses
        /// NotifyClearAllErrors.
        /// </summary>
        event NotifyAddRemoveDataErrors OnAddedError;

        event NotifyAddRemoveDataErrors OnRemoveError;

        event NotifyClearAllErrors OnFileClearErrors;
    }
}

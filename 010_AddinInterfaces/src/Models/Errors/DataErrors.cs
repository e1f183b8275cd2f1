/*
 * A collection of DataError objects keyed by each error's Key, so errors with equal type, file,
 * id, sheet and address share one entry. Constructors add errors through AddIfNotExists. The
 * TryRemove methods delete matching entries in place, and the Get methods build new collections
 * that hold the same DataError instances.
 */
using System.Collections.Generic;
using System.Linq;
using DotNetUtils;

namespace AddinInterfaces.Models.Errors
{
    public partial class DataErrors : Dictionary<string, DataError>
    {
        public DataErrors() { }

        public DataErrors(DataError dataError)
        {
            this.AddIfNotExists(dataError.Key,dataError);
        }

        public DataErrors(IEnumerable<DataError> dataErrors)
        {
            foreach (var dataError in dataErrors)
            {
                this.AddIfNotExists(dataError.Key, dataError);
            }
        }

        /// <summary>
        /// Reuses the source's keys instead of recomputing Key, and holds the same DataError
        /// objects, so a change to an error shows in both collections.
        /// </summary>
        public DataErrors(DataErrors dataErrors)
        {
            foreach (var key in dataErrors.Keys)
            {
                this.AddIfNotExists(key, dataErrors[key]);
            }
        }

        public void TryRemoveByTicketId(int ticket)
        {
            // ToList takes a snapshot of the matches first, because removing from a Dictionary
            // while enumerating it throws InvalidOperationException. When nothing matches, nothing
            // happens.
            foreach (var kvp in this.Where(kvp => kvp.Value.TicketId == ticket).ToList())
            {
                Remove(kvp.Key);
            }
        }
        
        public void TryRemoveByType(DataErrorType type)
        {
            foreach (var kvp in this.Where(kvp => kvp.Value.DataErrorType == type).ToList())
            {
                Remove(kvp.Key);
            }
        }
        
        public void TryRemoveBySource(DataErrorSource type)
        {
            foreach (var kvp in this.Where(kvp => kvp.Value.ErrorSource == type).ToList())
            {
                Remove(kvp.Key);
            }
        }
        
        public void TryRemoveBySeverity(DataErrorSeverity severity)
        {
            foreach (var kvp in this.Where(kvp => kvp.Value.Severity == severity).ToList())
            {
                Remove(kvp.Key);
            }
        }

        /// <summary>
        /// Searches by TicketId rather than by key and returns null when no error has that ticket.
        /// </summary>
        public DataError GetById(int id)
        {
            return Values.FirstOrDefault(a => a.TicketId == id);
            
        }

        public DataErrors GetByType(DataErrorType type)
        {
            var errors = new DataErrors();
            foreach (var dataError in Values.Where(a => a.DataErrorType == type))
            {
                errors.AddIfNotExists(dataError.Key,dataError);
            }
            return errors;
        }

        public DataErrors GetByManyTypes(IEnumerable<DataErrorType> types)
        {
            var errors = new DataErrors();
            // An error is kept when its type appears anywhere in types, and types is enumerated
            // again for each error.
            foreach (var dataError in Values.Where(a => types.Contains(a.DataErrorType)))
            {
                errors.AddIfNotExists(dataError.Key,dataError);
            }
            return errors;
        }
        
        public DataErrors GetBySource(DataErrorSource type)
        {
            // Goes through the IEnumerable constructor, which keys each error by its current Key.
            return new DataErrors(Values.Where(a => a.ErrorSource == type).ToList());
        }
        
        public DataErrors GetBySeverity(DataErrorSeverity severity)
        {
            return new DataErrors(Values.Where(a => a.Severity == severity).ToList());
        }
    }
}

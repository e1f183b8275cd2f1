/*
 * Cleans the file for a call context with a string set as its summary, and reports the outcome as
 * a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AddinInterfaces.Interfaces
{
    public interface IFileCleaner
    {      
        Task<bool> Clean(ICallContext context, HashSet<string> summary);
    }
}

/*
 * Contract for one asynchronous unit of work run against a call context, reporting a boolean
 * outcome.
 */
using AddinInterfaces.Interfaces;
using System.Threading.Tasks;

namespace AddinAPI.CommonTasks
{
    public interface ICommonTask
    {
        Task<bool> Run(ICallContext context);
    }
}

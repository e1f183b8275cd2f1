using System.Collections.Generic;
using System.Threading.Tasks;
using AddinInterfaces.Models.Widgets;
using Talvezo.DotNet.ServerModels;

namespace AddinInterfaces.Interfaces.Reports
{
    /// <summary>
    /// Adds or updates the functions a report or budget answer refers to.
    /// </summary>
    public interface IReportFunctionsHandler
    {
        Task<Widgets> GetAndUpdateFunctionsData(ICallContext context, List<FunctionDataBase> functionDatas);
    }
}

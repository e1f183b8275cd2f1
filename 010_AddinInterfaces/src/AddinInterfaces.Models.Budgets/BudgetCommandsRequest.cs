using System.Runtime.Serialization;
using AddinInterfaces.Models.Reports;

namespace AddinInterfaces.Models.Budgets
{
    /// <summary>
    /// What the server is sent to build a budget's commands: the same request as a report's (the budget's stored
    /// metadata in its report_metadata).
    /// </summary>
    [DataContract]
    public class BudgetCommandsRequest : ReportsCommandsRequest
    {
    }
}

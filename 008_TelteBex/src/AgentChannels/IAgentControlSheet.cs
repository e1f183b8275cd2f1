/*
 * Declares how a workbook's agent control sheet is ensured, laid out and checked for existence.
 */
using Microsoft.Office.Interop.Excel;

namespace TelteBex.AgentChannels
{
    public interface IAgentControlSheet
    {
        void Ensure(Workbook wb);
        bool EnsureLayout(Workbook wb);
        bool? Exists(Workbook wb);
    }
}

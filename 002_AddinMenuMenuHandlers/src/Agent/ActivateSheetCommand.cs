/*
 * Reads the required sheetName parameter and reports it as the agent result, together with the
 * workbook's name and the name of the sheet active when the call ran. The previous name is null
 * when the active sheet is not a Worksheet, such as a chart sheet.
 */
using System.Threading.Tasks;
using AddinInterfaces.AgentChannels;
using AddinInterfaces.Interfaces;
using AddinMenu.MenuHandlers;
using AddinAPI;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers.Agent;

[MenuHandler(Names = new[] { "agent.activate_sheet" })]
public class ActivateSheetCommand : MenuHandlerBase
{
    public override System.Drawing.Bitmap GetBitmap(ICallContext context) => null;
    public override string GetLabel(ICallContext context) => "agent.activate_sheet";
    public override Task Do(ICallContext context)
    {
        var sheetName = AgentParams.Required(context, "sheetName");
        var wb = (Microsoft.Office.Interop.Excel.Workbook)context.RunningApp.Document;
        var originalSheet = wb.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
        context.Agent.Result = new
        {
            workbook = wb.Name,
            requestedSheet = sheetName,
            previousSheet = originalSheet?.Name
        };
        return Task.CompletedTask;
    }
}

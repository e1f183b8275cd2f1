namespace AddinInterfaces.AgentChannels.Models
{
    /// <summary>
    /// Where an agent request came in: the transport's name, the workbook the transport already
    /// knows the request is for (the control sheet's workbook), and the id that ties the answer to it.
    /// </summary>
    public class CommandOrigin
    {
        public string Transport { get; set; }
        public Microsoft.Office.Interop.Excel.Workbook PreResolvedWorkbook { get; set; }
        public string CorrelationId { get; set; }
    }
}

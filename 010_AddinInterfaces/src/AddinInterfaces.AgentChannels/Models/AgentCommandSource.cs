namespace AddinInterfaces.AgentChannels.Models
{
    /// <summary>What an agent command placed or used (a cell with a function or metric, a table, a filebox ...), listed in its result.</summary>
    public class AgentCommandSource
    {
        public string Type { get; set; }
        public string Sheet { get; set; }
        public string Address { get; set; }
        public int? FunctionId { get; set; }
        public int? MetricId { get; set; }
        public int? ExcelTableId { get; set; }
        public int? DynamicRangeId { get; set; }
        public int? FileboxId { get; set; }
        public string Label { get; set; }
    }
}

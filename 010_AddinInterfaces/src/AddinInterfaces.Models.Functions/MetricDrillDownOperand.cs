using Newtonsoft.Json.Linq;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>One operand of a metric drill-down answer: the operand metric, its rows (a header
    /// row then value rows) or why it has none.</summary>
    public class MetricDrillDownOperand
    {
        public int? OperandMetricId { get; set; }
        public string OperandName { get; set; }
        public JArray Body { get; set; }
        public MetricOperandError Error { get; set; }
        public string ErrorCode { get; set; }
        /// <summary>Why the entry could not be read, or null.</summary>
        public string Unusable { get; set; }
        public bool Truncated { get; set; }
    }

    public class MetricOperandError
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }
}

using AddinInterfaces.Models.Widgets;

namespace AddinInterfaces.Models.Functions
{
    /// <summary>
    /// Whether a metric can be drilled into: the drill needs its definition, and the table its
    /// data comes from (for a calculated metric, its operands).
    /// </summary>
    public static class MetricDrillGate
    {
        public class Verdict
        {
            public bool Drillable { get; set; }
            public string Reason { get; set; }
        }

        public static Verdict Evaluate(Widget metric)
        {
            var schema = metric?.Schema;
            if (schema == null)
                return No("its definition is not loaded");
            if (schema.IsCalculatedMetric)
            {
                if (schema.MetricOperandIds == null || schema.MetricOperandIds.Count == 0)
                    return No("it is calculated and its operand metrics are not known");
            }
            else if (schema.MetricSourceTemplateId.GetValueOrDefault() <= 0)
            {
                return No("it has no source table to drill into");
            }
            return new Verdict { Drillable = true };
        }

        private static Verdict No(string reason) => new Verdict { Drillable = false, Reason = reason };
    }
}

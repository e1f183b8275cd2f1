/*
 * Builds the outcome of a metric insert through two factories. Inserted sets Success with the
 * widget, token and number format, and Refused records the refusal with an optional token and
 * metric name. Message is worked out from those fields each time it is read: null on success,
 * otherwise the text MessageOf picks for the refusal.
 */
namespace AddinInterfaces.Models.Widgets
{
    /// <summary>
    /// The outcome of adding a metric to the workbook: the metric and the token its formula
    /// uses, or why it was refused, with a message for the user.
    /// </summary>
    public class MetricInsertResult
    {
        public bool Success { get; private set; }
        /// <summary>
        /// Stays None on a successful insert, since Inserted never sets it.
        /// </summary>
        public MetricInsertRefusal Refusal { get; private set; }
        public Widget Widget { get; private set; }
        public string Token { get; private set; }
        public string NumberFormat { get; private set; }
        public string MetricName { get; private set; }

        public string Message => Success ? null : MessageOf(Refusal, Token, MetricName);

        public static MetricInsertResult Inserted(Widget widget, string token, string numberFormat)
            => new MetricInsertResult { Success = true, Widget = widget, Token = token, NumberFormat = numberFormat };

        public static MetricInsertResult Refused(MetricInsertRefusal refusal, string token = null, string metricName = null)
            => new MetricInsertResult { Refusal = refusal, Token = token, MetricName = metricName };

        private static string MessageOf(MetricInsertRefusal refusal, string token, string metricName)
        {
            // Example: metricName "Revenue" gives "The metric 'Revenue'", while a null or empty
            // name gives "The metric".
            var what = string.IsNullOrEmpty(metricName) ? "The metric" : $"The metric '{metricName}'";
            switch (refusal)
            {
                case MetricInsertRefusal.FeatureDisabled:
                case MetricInsertRefusal.NotEnabled:
                    return "Metrics are not enabled for this account.";
                case MetricInsertRefusal.CatalogUnavailable:
                    return "The metrics list could not be loaded; try again.";
                case MetricInsertRefusal.NotFound:
                    return "The metric was not found.";
                case MetricInsertRefusal.InvalidName:
                    return $"{what} has a name that can't be used in a formula.";
                case MetricInsertRefusal.NameTaken:
                    // Token is the workbook name the metric would have taken; a null token prints
                    // as empty quotes.
                    return $"{what} can't be added: the name '{token}' is already used by another object in this workbook.";
                case MetricInsertRefusal.ControlNameWriteFailed:
                case MetricInsertRefusal.WriteFailed:
                    return $"{what} could not be written to the workbook.";
                // None, and any value not listed above, fall back to this generic text.
                default:
                    return $"{what} could not be added.";
            }
        }
    }
}

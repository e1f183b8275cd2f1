namespace AddinInterfaces.Models.Errors
{
    /// <summary>
    /// The texts of a metric's status cards (the errors pane) and of the alerts that go with
    /// them; subject is the metric's name, info the server's or the gate's detail.
    /// </summary>
    public static class MetricStatusCards
    {
        public static string NotDrillable(string subject, string info)
            => $"{Name(subject)} can't be drilled into{Detail(info)}.";

        public static string Processing(string subject, string info)
            => $"{Name(subject)} is being recalculated; its values will update when it is done{Detail(info)}.";

        public static string RefreshWarning(string subject, string info)
            => $"{Name(subject)} could not be refreshed; the values shown may be out of date{Detail(info)}.";

        private static string Name(string subject) => string.IsNullOrWhiteSpace(subject) ? "The metric" : $"The metric '{subject}'";

        private static string Detail(string info) => string.IsNullOrWhiteSpace(info) ? "" : $": {info.Trim().TrimEnd('.')}";
    }
}

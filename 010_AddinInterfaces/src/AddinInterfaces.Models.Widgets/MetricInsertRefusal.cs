namespace AddinInterfaces.Models.Widgets
{
    /// <summary>Why a metric was not put in the workbook.</summary>
    public enum MetricInsertRefusal
    {
        None,
        FeatureDisabled,
        NotEnabled,
        CatalogUnavailable,
        NotFound,
        InvalidName,
        NameTaken,
        ControlNameWriteFailed,
        WriteFailed
    }
}

namespace Talvezo.DotNetModels.Reports
{
    /// <summary>
    /// Resource keys of the filter list buttons; the handlers read their labels with
    /// RM.GetString(nameof(...)).
    /// </summary>
    public static class ListCommands
    {
        public const string FiltersButton = nameof(FiltersButton);
        public const string FiltersRootConnect = nameof(FiltersRootConnect);
        public const string GlobalFiltersButton = nameof(GlobalFiltersButton);
        public const string ClearGlobalFiltersButton = nameof(ClearGlobalFiltersButton);
    }
}

namespace AddinInterfaces.Models.Functions
{
    /// <summary>Who asks for a function's data: a tab refresh keeps the fetch-error state across
    /// responses, other callers (selectors, date picker) start it clean.</summary>
    public enum FunctionFetchScope
    {
        Tab,
        NonTab,
        Test,
        Partial,
        Full
    }
}

namespace Talvezo.DotNetModels.Reports
{
    /// <summary>
    /// Resource keys of the tooltips a button shows when the file is empty; the handlers read
    /// them with RM.GetString(nameof(...)).
    /// </summary>
    public static class EmptyFileTooltipText
    {
        public const string DisabledFilterButton = nameof(DisabledFilterButton);
    }
}

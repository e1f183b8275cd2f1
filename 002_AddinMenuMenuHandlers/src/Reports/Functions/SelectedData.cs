using AddinInterfaces.Models;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// What the filter dialogs hand back: the field filtered, the function it applies to (null for a
    /// table filter), and how the filter shows on the ribbon.
    /// </summary>
    public class SelectedData
    {
        public TemplateField SelectedTemplateField { get; set; }
        public WidgetSchema Function { get; set; }
        public string SelectedFilterDisplayName { get; set; }
        public int SelectedFilterOrder { get; set; }
        public bool ShowInRibbon { get; set; }
    }
}

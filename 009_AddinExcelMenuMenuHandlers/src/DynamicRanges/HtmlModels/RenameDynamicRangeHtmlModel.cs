/*
 * Holds the rename dialog's state: the name text box, plus Save and Cancel buttons whose Enabled
 * flags the form recalculates as the name changes.
 */
using AddinUI.WebFormModels.Controls;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges.HtmlModels
{
    public class RenameDynamicRangeHtmlModel
    {
        #region Properties

        public WebFormCtrlModelBase SaveBtn { get; set; } = new WebFormCtrlModelBase();
        public WebFormCtrlModelBase CancelBtn { get; set; } = new WebFormCtrlModelBase();
        public WebFormTextCtrlModel NameInput { get; set; } = new WebFormTextCtrlModel();
        
        #endregion
    }
}

/*
 * Model with a single text control that holds a range as the page shows it.
 */
using AddinUI.WebFormModels.Controls;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges.HtmlModels
{
    public class SelectRangeModel
    {
        #region Properties

        public WebFormTextCtrlModel RangeInput { get; set; } = new WebFormTextCtrlModel();

        #endregion
    }
}

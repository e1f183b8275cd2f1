/*
 * Data models for the dynamic-range web dialog. DynamicRangeHtmlModel holds one control model per
 * element of the dialog page. DynamicRangeItemsModel holds the dropdown list, and each
 * DynamicRangeCtrlItemModel wraps one DynamicRangeSchema. Every member starts with a non-null
 * instance, so a new page model is complete before anything is filled in.
 */
using AddinInterfaces.Models.DynamicRanges;
using AddinUI.WebFormModels.Controls;
using DotNetUtils;
using System.Collections.Generic;
using System.Security.Permissions;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges.HtmlModels
{
    public class DynamicRangeCtrlItemModel : WebFormCtrlItemBase
    {
        #region Properties

        public int SchemaId { get; set; }

        public string Id { get; set; }
        #endregion Properties

        #region Ctor
        /// <summary>
        /// SchemaId keeps the link to the schema, while Id is a separate string built from the
        /// schema name for the page control.
        /// </summary>
        public DynamicRangeCtrlItemModel(DynamicRangeSchema schema)
        {
            SchemaId = schema.Id;
            Name = schema.Name;
            Id = schema.Name.NewUniqueNameHashcodeBased();
        }

        /// <summary>
        /// Leaves every property at its default; the Default placeholder below is built this way.
        /// </summary>
        public DynamicRangeCtrlItemModel() { }

        #endregion Ctor
    }

    public class DynamicRangeItemsModel : WebFormCtrlModelBase
    {
        #region Properties

        public List<DynamicRangeCtrlItemModel> Items { get; set; } = new List<DynamicRangeCtrlItemModel>();

        /// <summary>
        /// Starts on the placeholder's Id, so a new model shows "Select a dynamic range" until a
        /// real item is chosen.
        /// </summary>
        public string SelectedId { get; set; } = Default.Id;

        #endregion Properties

        #region Ctor

        public DynamicRangeItemsModel() { }

        #endregion

        /// <summary>
        /// Placeholder entry: SchemaId -1 matches no schema, and Enabled is false so it cannot be
        /// picked. It is one shared static instance, so any change to it reaches every model that
        /// refers to it.
        /// </summary>
        public static DynamicRangeCtrlItemModel Default = new DynamicRangeCtrlItemModel() { Name = "Select a dynamic range", SchemaId = -1, Id = "***undefined***", Enabled = false };
    }

    public class DynamicRangeHtmlModel
    {
        #region Properties
        public DynamicRangeItemsModel DynamicRangeSelect { get; set; } = new DynamicRangeItemsModel();
        public WebFormTextCtrlModel DynamicRangeIdInput { get; set; } = new WebFormTextCtrlModel();
        public WebFormTextCtrlModel ListRangeInput { get; set; } = new WebFormTextCtrlModel();
        public WebFormCtrlModelBase ListRangeBtn { get; set; } = new  WebFormCtrlModelBase();
        public WebFormTextCtrlModel FormulaRangeInput { get; set; } = new WebFormTextCtrlModel();
        public WebFormCtrlModelBase FormulaRangeBtn { get; set; } = new WebFormCtrlModelBase();
        public WebFormTextCtrlModel FieldSelectorInput { get; set; } = new WebFormTextCtrlModel();
        public WebFormCtrlModelBase FieldSelectorBtn { get; set; } = new WebFormTextCtrlModel();
        public WebFormCtrlModelBase DeleteBtn { get; set; } = new WebFormCtrlModelBase();
        public WebFormCtrlModelBase AddNewBtn { get; set; } = new WebFormCtrlModelBase();
        public WebFormCtrlModelBase RenameBtn { get; set; } = new WebFormCtrlModelBase();
        public WebFormCtrlModelBase BtnDone { get; set; } = new WebFormCtrlModelBase();
        public WebFormCtrlModelBase RefreshBtn { get; set; } = new WebFormCtrlModelBase();
        public WebFormUserInfoCtrlModel UserInfo { get; set; } = new WebFormUserInfoCtrlModel();
        public WebFormCheckBoxModel ZeroSuppressionCheckBox = new WebFormCheckBoxModel();

        public WebFormCtrlModelBase BtnPlanningMode { get; set; } = new WebFormCtrlModelBase();
        public WebFormCheckBoxModel DisableCategoryUpdateCheckBox = new WebFormCheckBoxModel();
        public WebFormCheckBoxModel DisablePlanningModeCheckBox = new WebFormCheckBoxModel();
        public WebFormCheckBoxModel ForecastModeCheckBox = new WebFormCheckBoxModel();
        public bool IsManagedByOfficeJs { get; set; } = false;
        #endregion
    }
}

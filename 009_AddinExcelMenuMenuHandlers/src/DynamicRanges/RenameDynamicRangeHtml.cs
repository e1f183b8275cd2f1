/*
 * Runs a small web-page dialog for renaming a dynamic range. On load, the page model is built from
 * CurrentName, the Save state is computed, and the model is sent to the page. Each
 * nameInputTextChanged operation from the page stores the new text, recomputes Save and sends back
 * only the two buttons. Closing with OK copies the text into NewName for the caller.
 */
using AddinExcelMenu.Helpers;
using AddinExcelMenu.MenuHandlers.DynamicRanges.HtmlModels;
using AddinInterfaces.Models.DynamicRanges;
using AddinUI;
using AddinUI.WebFormModels.Controls;
using DotNetUtils;
using System;
using System.ComponentModel;
using System.Windows.Forms;


namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    public class RenameDynamicRangeHtml : AddinBaseHtmlForm<EmptyClass, EmptyClasses>
    {
        #region Fields
        private IContainer components;
        private AddinWebView2 addinWebView2;

        #endregion

        #region Properties

        public string CurrentName { get; set; }
        public string NewName { get; private set; }
        public RenameDynamicRangeHtmlModel Model { get; private set; }
        public DynamicRangesSchemas AllSchemas { get; set; }
        #endregion

        #region Ctor

        public RenameDynamicRangeHtml()
        {
            InitializeComponent();
            base.Init(null, null);
            // Assigned after InitializeComponent, which is what creates addinWebView2.
            base.WebView2 = addinWebView2;
        }

        #endregion Ctor


        #region Methods

        public override string GetSource()
        {
            return @"addin-dialogs\dynamic-range-dialog\dynamic-range-rename\index.html";
        }

        protected override void EnableDisable()
        {
            base.EnableDisable();

            // Only blocks blank names; InvalidateCanSave adds the duplicate-name check.
            Model.SaveBtn.Enabled = !Model.NameInput.Text.IsNullOrWhiteSpace();
        }

        protected override void CloseDialog(DialogResult dialogResult, string data)
        {
            // NewName is set before the base closes the dialog, so it is ready when the caller
            // regains control; on any other result it stays null.
            if (dialogResult == DialogResult.OK)
            {
                Save();
            }

            base.CloseDialog(dialogResult, data);
        }

        protected override void OnUserOperation(AddinUI.WebFormModels.WebToWindowsUserOperation data)
        {
            base.OnUserOperation(data);

            if (data.Action == "nameInputTextChanged" && data.ControlId == "nameInput")
            {
                OnNameInputTextChanged(data.Data);
            }
        }

        protected override void ContentLoaded()
        {
            base.ContentLoaded();

            // CurrentName and AllSchemas must be set before this runs, because the model and the
            // Save check read them.
            Model = new RenameDynamicRangeHtmlModel()
            {
                NameInput = new WebFormTextCtrlModel() {Text = CurrentName }
            };

            InvalidateCanSave();

            LoadData(Model);
        }
        #endregion Methods

        #region Events

        private async void RenameDynamicRange_Load(object sender, EventArgs e)
        {
            await InitializeAsync(true);
        }

        private void Save()
        {
            try
            {
                NewName = Model.NameInput.Text;
            }
            catch (Exception exception)
            {
                ControlObjects.Alerts.ErrorMessage(exception.LogExceptionError("Error in rename dynamic range"));
            }
            finally
            {
                Context.UI.EndOperation();
            }
        }

        #endregion Events


        #region Private Methods
        private bool InvalidateCanSave()
        {
            // Save is allowed when the name is non-blank and is either unchanged or not used by
            // another schema. With CurrentName "Sales", the text "Sales" enables it, "Costs"
            // disables it if a "Costs" schema exists, and "  " disables it.
            return Model.SaveBtn.Enabled = !Model.NameInput.Text.IsNullOrWhiteSpace() && ((Model.NameInput.Text == CurrentName) || AllSchemas.GetByName(Model.NameInput.Text) == null);
        }

        private void OnNameInputTextChanged(string text)
        {
            EnableDisable();
            Model.NameInput.Text = text;
            // Runs after the text is stored and overrides the Save state that EnableDisable set,
            // so the duplicate check decides the final value.
            InvalidateCanSave();

            // Only the two buttons are sent back, because the text box already holds what the user
            // typed.
            var saveAndCancel = new { Model.SaveBtn, Model.CancelBtn };
            Update(saveAndCancel);
        }

        #endregion






        #region Windows Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.addinWebView2 = new AddinUI.AddinWebView2();
            ((System.ComponentModel.ISupportInitialize)(this.addinWebView2)).BeginInit();
            this.SuspendLayout();
            // 
            // addinWebView2
            // 
            this.addinWebView2.CreationProperties = null;
            this.addinWebView2.DefaultBackgroundColor = System.Drawing.Color.White;
            this.addinWebView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addinWebView2.Location = new System.Drawing.Point(0, 0);
            this.addinWebView2.Name = "addinWebView2";
            this.addinWebView2.Size = new System.Drawing.Size(300, 120);
            this.addinWebView2.TabIndex = 0;
            this.addinWebView2.ZoomFactor = 1D;
            // 
            // RenameDynamicRangeHtml
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(300, 120);
            this.Controls.Add(this.addinWebView2);
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RenameDynamicRangeHtml";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.RenameDynamicRange_Load);
            ((System.ComponentModel.ISupportInitialize)(this.addinWebView2)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}

using AddinInterfaces.Models;
using AddinUI;
using AddinUI.WebFormModels;
using DotNetUtils;
using Talvezo.DotNet.Utils.Json;

namespace AddinMenu.Ribbon.Forms
{
    public partial class SettingsHtml : AddinBaseHtmlForm<EmptyClass, EmptyClasses>
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.webView2 = new AddinUI.AddinWebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView2)).BeginInit();
            this.SuspendLayout();
            // 
            // webView2
            // 
            this.webView2.CreationProperties = null;
            this.webView2.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView2.Location = new System.Drawing.Point(0, 0);
            this.webView2.Name = "webView2";
            this.webView2.Size = new System.Drawing.Size(500, 569);
            this.webView2.TabIndex = 0;
            this.webView2.ZoomFactor = 1D;
            // 
            // SettingsHtml
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(500, 569);
            this.Controls.Add(this.webView2);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "SettingsHtml";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.Settings_Load);
            ((System.ComponentModel.ISupportInitialize)(this.webView2)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        private AddinWebView2 webView2;
        public AddinLocalConfiguration AddinLocalConfiguration { get; set; }
        public SettingsModel Model { get; set; }

        public SettingsHtml() : base()
        {
            InitializeComponent();
            Init();
            WebView2 = webView2;
        }

        private async void Settings_Load(object sender, System.EventArgs eventArgs)
        {
            await InitializeAsync();
        }
        protected override void ContentLoaded()
        {
            LoadData(Model);
            EnableDisable();
        }
        protected override void CloseDialog(System.Windows.Forms.DialogResult dialogResult, string data)
        {
            if (dialogResult == System.Windows.Forms.DialogResult.OK && !data.IsNullOrWhiteSpace())
            {
                var settings = JsonUtils.Deserialize<SettingsModel>(data);
                if (settings != null)
                {
                    Model = settings;
                }
            }
            base.CloseDialog(dialogResult, data);
        }
        protected override void EnableDisable()
        {
            var enableDisableData = new WindowsToWebEnableDisableData {
                { "submitWithNoData", Model.EnableSubmitWithNoData }
            };
            EnableDisable(enableDisableData);
        }
        public override string GetSource()
        {
            return "addin-dialogs/settings-dialog/index.html";
        }
    }
}

/*
 * Lists each report's settings as a checkable row whose check mark starts as its IsDynamic flag,
 * and lets the user toggle the rows. OK rebuilds ReportsSettings as new models in list order,
 * taking each IsDynamic from its row's check state. Cancel closes through the button's
 * DialogResult without touching the property. ReportKind only picks the window title.
 */
using AddinInterfaces.Models.Reports;
using AddinUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AddinMenu.MenuHandlers.Reports.Functions
{
    /// <summary>
    /// The dynamic setting of each report (or budget) of the workbook: one row per report with its
    /// name and sheet, checked when the report is dynamic. OK hands back ReportsSettings with the
    /// user's choices; Cancel leaves them as they came.
    /// </summary>
    public class ReportDynamicSettingsDlg : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        /// <summary>
        /// CheckOnClick makes a single click toggle a row's check mark instead of first selecting
        /// the row.
        /// </summary>
        private readonly CheckedListBox listReports = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
        private readonly Button buttonOK = new Button { Text = "OK", AutoSize = true };
        private readonly Button buttonCancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

        public ReportDynamicSettingsDlg()
        {
            Width = 420;
            Height = 360;
            StartPosition = FormStartPosition.CenterParent;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
            buttons.Controls.Add(buttonCancel);
            buttons.Controls.Add(buttonOK);
            // The Fill list is added before the docked label and buttons, so WinForms docks those
            // first and the list takes the space left between them.
            Controls.Add(listReports);
            Controls.Add(new Label { Dock = DockStyle.Top, Height = 36, Text = "Checked reports are dynamic: they grow and shrink with their data on refresh." });
            Controls.Add(buttons);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            buttonOK.Click += ButtonOK_Click;
        }

        public List<ReportSettingsModel> ReportsSettings { get; set; }

        /// <summary>"report" or "budegt" (the kind names the callers use); shown in the title.</summary>
        public string ReportKind { get; set; }

        private sealed class Row
        {
            public ReportSettingsModel Settings;
            /// <summary>
            /// CheckedListBox shows this text for each row, for example "Sales (Sheet1)".
            /// </summary>
            public override string ToString() => $"{Settings.ReportName} ({Settings.Worksheet})";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // This is an exact, case-sensitive match on "budegt"; any other value, null included,
            // gives the reports title.
            Text = ReportKind == "budegt" ? "Budgets dynamic settings" : "Reports dynamic settings";
            // A null list shows no rows, and OK then sets ReportsSettings to an empty list.
            foreach (var settings in ReportsSettings ?? new List<ReportSettingsModel>())
            {
                listReports.Items.Add(new Row { Settings = settings }, settings.IsDynamic);
            }
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            var rows = listReports.Items.Cast<Row>().ToList();
            // Index i lines up with GetItemChecked(i) because the rows keep the list's item order;
            // only these four properties are carried into the new models.
            ReportsSettings = rows.Select((row, i) => new ReportSettingsModel
            {
                ReportId = row.Settings.ReportId,
                ReportName = row.Settings.ReportName,
                Worksheet = row.Settings.Worksheet,
                IsDynamic = listReports.GetItemChecked(i)
            }).ToList();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

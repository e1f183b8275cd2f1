/*
 * Shows a fixed-size dialog, built in code, that names a drill-down favorite and saves it. The
 * constructor lays out a name box, a list of saved favorites and OK/Cancel buttons. OnLoad fills
 * the list through the base class's LoadFavorites and puts NewFavorite's name in the box. Picking
 * a list entry copies its name into the box. OK then checks the name, replaces any favorite
 * holding it and stores NewFavorite in FavoriteDrillDowns, so NewFavorite must be set before OK is
 * clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AddinInterfaces.Models;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.DrillDown
{
    /// <summary>
    /// Names a new drill-down favorite: the name typed (NewFavorite's suggested name at first)
    /// must not be blank; a name an existing favorite holds replaces that favorite (its template
    /// sheet is deleted) once the user agrees. OK adds NewFavorite to FavoriteDrillDowns.
    /// </summary>
    public class FavoriteSaveAs : FavoritesBase
    {
        private readonly TextBox textBoxName = new TextBox { Location = new Point(12, 28), Size = new Size(274, 21), Name = "textBoxName" };
        private readonly ListBox listBoxFavorites = new ListBox { Location = new Point(12, 58), Size = new Size(274, 95), Name = "listBoxFavorites" };
        private readonly Button buttonOK = new Button { Location = new Point(130, 163), Size = new Size(75, 23), Text = "OK", Name = "buttonOK" };
        private readonly Button buttonCancel = new Button { Location = new Point(211, 163), Size = new Size(75, 23), Text = "Cancel", Name = "buttonCancel" };

        public FavoriteSaveAs()
        {
            Text = "Save as favorite";
            ClientSize = new Size(298, 198);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            Controls.Add(new Label { Location = new Point(12, 9), Size = new Size(274, 16), Text = "Name:" });
            Controls.Add(textBoxName);
            Controls.Add(listBoxFavorites);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            // Enter triggers OK and Escape triggers Cancel, so keyboard use goes through the same
            // handlers as the buttons.
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
            buttonOK.Click += buttonOK_Click;
            buttonCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            // Picking an existing favorite takes its name, to save over it.
            listBoxFavorites.SelectedIndexChanged += (s, e) =>
            {
                if (listBoxFavorites.SelectedItem is Talvezo.DotNet.WinUtils.WinForms.ControlItem<FavoriteDrillDown> item)
                {
                    textBoxName.Text = item.Value.DisplayName;
                }
            };
        }

        /// <summary>
        /// Set by the caller before the dialog is shown; its DisplayName fills the box, and OK
        /// overwrites that name and adds this same object.
        /// </summary>
        public FavoriteDrillDown NewFavorite { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LoadFavorites(listBoxFavorites);
            // Any selection change while the list fills would overwrite the box through the list
            // handler; setting the name afterwards keeps the suggested one.
            textBoxName.Text = NewFavorite?.DisplayName;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Trimming means "  Sales " is looked up and saved as "Sales".
            var name = textBoxName.Text?.Trim();
            if (name.IsNullOrWhiteSpace())
            {
                // A blank name returns without closing, so the dialog stays open for another try.
                return;
            }

            var existing = FavoriteDrillDowns.GetByDisplayName(name);
            if (existing != null)
            {
                if (!ControlObjects.Alerts.InfoMessage($"A favorite named '{name}' exists. Replace it?", true, "Replace", "Cancel"))
                {
                    // Declining keeps the dialog open and leaves the existing favorite and its
                    // sheet as they were.
                    return;
                }

                // The old favorite's template sheet is removed first, then its entry, so the Add
                // below does not sit beside the old one.
                TryDeleteSheet(existing.TemplateSheetName);
                FavoriteDrillDowns.DeleteByName(name);
            }

            NewFavorite.DisplayName = name;
            FavoriteDrillDowns.Add(NewFavorite);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

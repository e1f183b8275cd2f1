/*
 * Collects one name for a new input object. The Load handler puts Prefix into the box with the
 * caret after it, and Accept trims the typed text and runs it through NameError. Only a name that
 * passes leaves the dialog, with Result set and DialogResult.OK. A rejected name shows its reason
 * in red and keeps the dialog open, and Cancel leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;

namespace AddinMenu.MenuHandlers.Publish
{
    /// <summary>
    /// Names a new input field: the name starts with the prefix, and (with ValidateName) must be
    /// a valid workbook name not in use yet. OK gives the input object in Result.
    /// </summary>
    public class ConfigureInputObject : Form
    {
        /// <summary>
        /// The first character must be a letter, an underscore or a backslash, and the rest
        /// letters, digits, underscores, dots or backslashes. For example, "Sales.Q1" matches,
        /// while "1Sales" and "Sales Q1" do not.
        /// </summary>
        private static readonly Regex ValidName = new Regex(@"^[A-Za-z_\\][A-Za-z0-9_.\\]*$");

        private readonly TextBox _name;
        private readonly Label _error;

        public ConfigureInputObject()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(360, 120);
            var label = new Label { Text = "Name:", Location = new Point(8, 14), AutoSize = true };
            _name = new TextBox { Location = new Point(60, 10), Width = 290 };
            _error = new Label { Location = new Point(8, 44), Size = new Size(344, 36), ForeColor = Color.Red };
            var ok = new Button { Text = "OK", Width = 80, Location = new Point(184, 86) };
            var cancel = new Button { Text = "Cancel", Width = 80, Location = new Point(270, 86), DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => Accept();
            Controls.AddRange(new Control[] { label, _name, _error, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // Runs at Load rather than in the constructor because the caller sets NewTitle and
            // Prefix after constructing the form.
            Load += (s, e) =>
            {
                Text = NewTitle;
                _name.Text = Prefix;
                _name.SelectionStart = _name.Text.Length;
            };
        }

        public ICallContext Context { get; set; }
        public string Prefix { get; set; } = string.Empty;
        public bool ValidateName { get; set; }
        public string NewTitle { get; set; }
        public InputObjectType NewInputObjectType { get; set; }
        public HashSet<string> AllNames { get; set; } = new HashSet<string>();

        public InputObject Result { get; private set; }

        /// <summary>Why the name can't be taken, or null when it can.</summary>
        public string NameError(string name)
        {
            // Prefix is matched ignoring case, and something must follow it. With Prefix "in_",
            // "IN_total" passes, "in_" alone fails the length check, and "total" fails the prefix
            // check.
            if (string.IsNullOrWhiteSpace(name) || !name.StartsWith(Prefix ?? string.Empty, StringComparison.OrdinalIgnoreCase) || name.Length <= (Prefix ?? string.Empty).Length)
            {
                return $"The name must start with {Prefix} followed by a name.";
            }
            if (ValidateName && !ValidName.IsMatch(name))
            {
                return "The name may hold letters, digits, '_' and '.' only.";
            }
            // Reached only once the pattern has matched; the lookup uses whatever comparer
            // AllNames was built with.
            if (ValidateName && AllNames != null && AllNames.Contains(name))
            {
                return "This name is already in use in the workbook.";
            }
            return null;
        }

        private void Accept()
        {
            var name = _name.Text.Trim();
            var error = NameError(name);
            if (error != null)
            {
                _error.Text = error;
                return;
            }
            Result = new InputObject { Type = NewInputObjectType, Name = name };
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

/*
 * A modal picker whose public properties make a round trip. The caller fills them before showing
 * the form, and OnLoad copies them into the controls. LoadValues fetches the current filter's
 * values through ControlObjects.API and passes them, with the prior selection, to filterDataView.
 * The OK button writes the controls back into the same properties and closes with DialogResult.OK.
 * Choosing another filter in the combo box drops the prior selection and reloads, while Cancel
 * leaves every property as it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AddinInterfaces.Models.Filters;
using AddinUI;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.FilterSelectors
{
    /// <summary>
    /// Picks the values of one filter: the filter's values are read from the server into the grid,
    /// the user checks the ones to keep, and OK hands them back in CurrentFilterSelectionValues.
    /// ExtendedMode (the analysis buttons) lets the user switch between AllFilters and adds the
    /// save options; otherwise the ribbon options of the filter are shown.
    /// </summary>
    public partial class FilterSelector : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        /// <summary>
        /// The values last loaded for CurrentFilter. It stays null until a load succeeds, and while
        /// it is null the OK button does nothing, so the dialog cannot return a selection built
        /// from no data.
        /// </summary>
        private FilterValues _allValues;

        public FilterSelector()
        {
            InitializeComponent();
        }

        public bool ExtendedMode { get; set; }
        public List<FilterBase> AllFilters { get; set; }
        public FilterBase CurrentFilter { get; set; }
        public FilterValues CurrentFilterSelectionValues { get; set; }
        public FilterValuesList GlobalFilters { get; set; }

        public bool DisplayInRibbon { get; set; }
        public string FilterCustomName { get; set; }
        public int? FilterCustomOrder { get; set; }
        public bool ListOnly { get; set; }
        public bool HideListOnly { get; set; }
        public bool IncludeNullValues { get; set; }
        public bool? CreatedFromSplit { get; set; }

        public bool SaveAsValues { get; set; }
        public bool SaveToPdf { get; set; }
        public bool KeepDynamicRange { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            filterDataView.Init();
            // Keeps the label counting the checked rows against all rows whenever the grid reports
            // a change, which replaces the loading or error text once rows arrive.
            filterDataView.OnUpdateFilterSelection += (total, filtered, selected) =>
                labelSelection.Text = $"{selected} of {total} selected";

            comboBoxFilters.Visible = ExtendedMode;
            checkBoxSaveAsValues.Visible = ExtendedMode;
            checkBoxSaveToPdf.Visible = ExtendedMode;
            checkBoxKeepDynamicRange.Visible = ExtendedMode;
            checkBoxDisplayInRibbon.Visible = !ExtendedMode;
            textBoxCustomName.Visible = !ExtendedMode;
            checkBoxListOnly.Visible = !ExtendedMode && !HideListOnly;

            // Hidden checkboxes are still set from their properties, so OK writes the same values
            // back unchanged when they are not shown.
            checkBoxSaveAsValues.Checked = SaveAsValues;
            checkBoxSaveToPdf.Checked = SaveToPdf;
            checkBoxKeepDynamicRange.Checked = KeepDynamicRange;
            checkBoxDisplayInRibbon.Checked = DisplayInRibbon;
            textBoxCustomName.Text = FilterCustomName ?? string.Empty;
            checkBoxListOnly.Checked = ListOnly;
            checkBoxIncludeNull.Checked = IncludeNullValues;

            if (ExtendedMode && AllFilters != null)
            {
                foreach (var filter in AllFilters)
                {
                    comboBoxFilters.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<FilterBase>(filter.DisplayName, filter));
                }

                // IndexOf gives -1 for a filter missing from the list, so Math.Max falls back to
                // the first entry. The change handler is attached only after this line, so the
                // initial selection neither clears the given selection nor starts a second load.
                comboBoxFilters.SelectedIndex = Math.Max(0, AllFilters.IndexOf(CurrentFilter));
                comboBoxFilters.SelectedIndexChanged += (s, a) =>
                {
                    CurrentFilter = (comboBoxFilters.SelectedItem as Talvezo.DotNet.WinUtils.WinForms.ControlItem<FilterBase>)?.Value;
                    // A selection belongs to the filter it was made for.
                    CurrentFilterSelectionValues = null;
                    LoadValues();
                };
            }

            // Runs in both modes; with no CurrentFilter it returns at once and the grid stays
            // empty.
            LoadValues();
        }

        // Reads every value of the current filter and shows them checked as the current selection
        // says (all of them when there is none).
        private async void LoadValues()
        {
            if (CurrentFilter == null)
            {
                return;
            }

            Text = CurrentFilter.DisplayName;
            labelSelection.Text = ControlObjects?.RM?.GetString("LoadingData");
            try
            {
                var widget = CurrentFilterSelectionValues?.Widget;
                // The other global filters narrow the values, not this filter's own selection (table
                // and function filters are given none).
                var globalFilters = new FilterValuesList((GlobalFilters ?? new FilterValuesList()).Where(f => f.Filter?.Id != CurrentFilter.Id));
                var (values, result) = await ControlObjects.API.GetWidgetFilterValues(Context, widget, CurrentFilter, globalFilters, true);
                // The form can be closed while the request runs, and touching its controls after
                // disposal would throw, so the result is dropped.
                if (IsDisposed)
                {
                    return;
                }

                if (values == null)
                {
                    labelSelection.Text = result?.ErrorMsgHttp ?? ControlObjects.RM.GetString("DataRetrievalError");
                    return;
                }

                _allValues = values;
                filterDataView.LoadRows(values, CurrentFilterSelectionValues);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the label keeps the loading text and _allValues
                // keeps whatever was loaded before.
                ex.LogExceptionError("FilterSelector->LoadValues");
            }
        }

        private void textBoxSearch_TextChanged(object sender, EventArgs e)
        {
            filterDataView.Filter(textBoxSearch.Text);
        }

        private void checkBoxSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            filterDataView.SelectAll(checkBoxSelectAll.Checked);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (_allValues == null)
            {
                return;
            }

            var selected = filterDataView.GetSelectedValues();
            ListOnly = checkBoxListOnly.Checked;
            IncludeNullValues = checkBoxIncludeNull.Checked;
            // The widget of the selection passed in wins over the one the values came with, so a
            // reopened selection stays tied to its widget. The full value list is stored next to
            // the chosen values.
            CurrentFilterSelectionValues = new FilterValues(CurrentFilterSelectionValues?.Widget ?? _allValues.Widget, CurrentFilter,
                selected, _allValues, _allValues.Values, ListOnly, IncludeNullValues);

            DisplayInRibbon = checkBoxDisplayInRibbon.Checked;
            // A blank or whitespace name becomes null rather than an empty string, and any other
            // name is trimmed.
            FilterCustomName = textBoxCustomName.Text.IsNullOrWhiteSpace() ? null : textBoxCustomName.Text.Trim();
            SaveAsValues = checkBoxSaveAsValues.Checked;
            SaveToPdf = checkBoxSaveToPdf.Checked;
            KeepDynamicRange = checkBoxKeepDynamicRange.Checked;

            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}

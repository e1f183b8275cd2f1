using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AddinInterfaces;
using AddinInterfaces.Models;
using AddinUI;
using Talvezo.DotNet.WinUtils.WinForms;

namespace AddinMenu.MenuHandlers.DrillDown
{
    /// <summary>
    /// The pivot drill-down's target picker: the table to drill into (AllTemplates) or, for a
    /// metric, one of its picker entries (MetricEntries), and the field the pivot breaks the rows
    /// down by. OK writes the choice into DrillDownContext the way the agent parameters do.
    /// </summary>
    public partial class DrillDownSelector : AddinBaseForm<EmptyClass, EmptyClasses>
    {
        public DrillDownSelector()
        {
            InitializeComponent();
        }

        public DrillDownContext DrillDownContext { get; set; }
        public TemplateTables AllTemplates { get; set; }
        public IReadOnlyList<TemplatePickerEntry> MetricEntries { get; set; }
        public int MetricSelectedIndex { get; set; } = -1;

        private bool IsMetric => MetricEntries != null;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (IsMetric)
            {
                foreach (var entry in MetricEntries)
                {
                    comboBoxTable.Items.Add(new ControlItem<TemplatePickerEntry>(entry.DisplayName, entry));
                }
                comboBoxTable.SelectedIndex = Math.Min(Math.Max(0, MetricSelectedIndex), comboBoxTable.Items.Count - 1);
            }
            else if (AllTemplates != null)
            {
                var templates = AllTemplates.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var template in templates)
                {
                    comboBoxTable.Items.Add(new ControlItem<TemplateTable>(template.Name, template));
                }
                // The drilled table is offered first.
                comboBoxTable.SelectedIndex = Math.Max(0, templates.FindIndex(t => t.Id == DrillDownContext?.SelectedTemplateId));
            }
        }

        private TemplateTable SelectedTable => IsMetric
            ? (comboBoxTable.SelectedItem as ControlItem<TemplatePickerEntry>)?.Value?.Template
            : (comboBoxTable.SelectedItem as ControlItem<TemplateTable>)?.Value;

        private void comboBoxTable_SelectedIndexChanged(object sender, EventArgs e)
        {
            comboBoxRowField.Items.Clear();
            var fields = SelectedTable?.Fields?
                .Where(f => DrillDownByPivot.FindDrillableField(SelectedTable, f.Name, DrillDownContext?.NormalizedColumnNames) == f)
                .ToList() ?? new List<TemplateField>();
            foreach (var field in fields)
            {
                comboBoxRowField.Items.Add(new ControlItem<TemplateField>(field.Name, field));
            }

            // The row field the context already names stays chosen when the new table has it.
            var current = fields.FindIndex(f => string.Equals(f.Name, DrillDownContext?.RowName, StringComparison.OrdinalIgnoreCase));
            comboBoxRowField.SelectedIndex = comboBoxRowField.Items.Count == 0 ? -1 : Math.Max(0, current);
            buttonOK.Enabled = comboBoxRowField.Items.Count > 0;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            var field = (comboBoxRowField.SelectedItem as ControlItem<TemplateField>)?.Value;
            if (field == null || DrillDownContext == null)
            {
                return;
            }

            DrillDownContext.RowName = field.Name;
            // When every model carries the same value name, that name is the data field;
            // otherwise the pivot sums the generic drill value column.
            DrillDownContext.ValueName = DrillDownContext.AllModels.IsSameValueName
                ? DrillDownContext.AllModels.FirstValueNameOrNull
                : DataProcessingExtensions.Dr_Value;
            DrillDownContext.ValueAggregator = DrillDownContext.AllModels.FirstValueAggOrNull;

            if (IsMetric)
            {
                DrillDownContext.ApplyMetricEntry((comboBoxTable.SelectedItem as ControlItem<TemplatePickerEntry>).Value);
            }
            else
            {
                var target = SelectedTable;
                // Every table but the drilled source is a template drill-down.
                DrillDownContext.IsTemplateDrillDown = DrillDownContext.SelectedTemplateId != target.Id;
                DrillDownContext.SelectedTemplateId = target.Id;
                DrillDownContext.SelectedTemplateName = target.Name;
            }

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

/*
 * Lets the user pick a dashboard from a searchable list, name a widget and publish the current
 * Excel range or chart to that dashboard. On load a selection helper is attached that tracks the
 * Excel selection and writes its address into the read-only range box, and the dashboards are then
 * fetched asynchronously into the list. EnableDisable recomputes which buttons are enabled
 * whenever the list selection, search text, widget name or loading state changes. Closing the form
 * detaches the selection handler, and both publishing and cancelling close and dispose the form.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinUI;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using WinFormsUtils = Talvezo.DotNet.WinUtils.WinForms.WinFormsUtils;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace AddinMenu.MenuHandlers.Publish
{
    public partial class DashboardSelector : ManageObjectBase<Dashboard, Dashboards>
    {
        /// <summary>
        /// Dashboards from the last fetch; LoadItems shows an empty list while this is null.
        /// </summary>
        private Dashboards _dashboards;
        /// <summary>
        /// Set by UpdateLabelText and read by EnableDisable, which keeps both the new-dashboard and
        /// publish buttons disabled while a fetch is running.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Cast to IFileSubmitHandler when publishing, so a handler without that interface makes
        /// the publish throw, and the click handler shows that as an error.
        /// </summary>
        public MenuHandlerBase MenuHandler { get; set; }

        public DashboardSelector()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The selection handler is wired before the first address update so that no selection
        /// change is missed. Because the fetch uses ConfigureAwait(false), awaiting the UI
        /// synchronization context brings execution back to the UI thread before the name box is
        /// set.
        /// </summary>
        private async void PublishSelector_Load(object sender, EventArgs e)
        {
            _selectionHelper = new SelectionHelper(AppExtensions.AsExcelApp(Context.RunningApp.App), CellsSelectionValidator, AllowedSelectedObjects.RangeOrChart, null);
            _selectionHelper.OnSelectionChangeHandler += UpdateAddressText;
            UpdateAddressText(_selectionHelper.Address, _selectionHelper.SelectedObject is SelectedChart ? "Chart" : "Range", null, null);
            Init(listBoxDashboards, null);
            await LoadDashboards(Context).ConfigureAwait(false);
            await ControlObjects.UI.SynchronizationContext;
            textBoxWidgetName.Text = "New Widget";
        }

        /// <summary>
        /// Validator given to the selection helper: empty selections and single-area ranges pass,
        /// multi-area ones fail. For example, A1:B2 plus D4 has Areas.Count 2, so the result is
        /// false and the message is formatted with 2.
        /// </summary>
        private bool CellsSelectionValidator(Range range, ref string errMsg)
        {
            bool isValid = true;
            if (!range.IsNullOrEmpty())
            {
                if (range?.Areas != null && range.Areas.Count > 1)
                {
                    isValid = false;
                    errMsg = string.Format(ControlObjects.RM.GetString("SelectSingleAreaMessage"), range.Areas.Count);
                }
            }
            return isValid;
        }

        private void DashboardSelector_Closed(object sender, FormClosedEventArgs e)
        {
            _selectionHelper.OnSelectionChangeHandler -= UpdateAddressText;
            _selectionHelper.Clear();
        }

        /// <summary>
        /// Called on each selection change: it shows the helper's error if there is one and the
        /// default prompt otherwise, and typeName becomes the label prefix, such as "Chart:".
        /// </summary>
        private void UpdateAddressText(string address, string typeName, string errMsg, string filePath)
        {
            UpdateLabelText(false, !errMsg.IsNullOrWhiteSpace() ? errMsg : ControlObjects.RM.GetString("SelectDashboardWithWidget"));
            labelRange.Text = typeName + ":";
            textBoxAddress.Text = address;
        }

        /// <summary>
        /// The flag is set at once, but the label and button updates are queued with BeginInvoke,
        /// so this can be called off the UI thread as long as the form's handle exists.
        /// </summary>
        private void UpdateLabelText(bool isLoading, string str)
        {
            _isLoading = isLoading;
            BeginInvoke(new Action(() =>
            {
                labelStatus.Text = str;
                EnableDisable();
            }));
        }

        /// <summary>
        /// The fetched tuple's first item is stored, and the list is rebuilt in delegates queued
        /// with BeginInvoke, which run in order on the UI thread. Exceptions from the fetch are
        /// logged and not rethrown.
        /// </summary>
        private async Task LoadDashboards(ICallContext context)
        {
            UpdateLabelText(true, "Loading dashboards.");
            try
            {
                var dashboards = await ControlObjects.PublishObjectsAPI.GetDashboards(context, null);
                BeginInvoke(new Action(() =>
                {
                    _dashboards = dashboards.Item1;
                    if (_dashboards == null)
                    {
                        UpdateLabelText(false, "Failed to load dashboards.");
                    }
                }));
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        LoadItems(null);
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtils.LogExceptionError(ex, "LoadItems->Invoke", null, true);
                    }
                    finally
                    {
                        EnableDisable();
                        UpdateLabelText(false, ControlObjects.RM.GetString("SelectDashboardWithWidget"));
                    }
                }));
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "LoadDashboards", null, true);
            }
        }

        /// <summary>
        /// Case-insensitive substring filter on the dashboard name; null or whitespace text lists
        /// all dashboards. Clearing the items also drops the current selection.
        /// </summary>
        private void LoadItems(string text = null)
        {
            listBoxDashboards.Sorted = true;
            listBoxDashboards.Items.Clear();
            if (_dashboards == null)
            {
                return;
            }
            foreach (Dashboard dashboard in _dashboards)
            {
                if (text.IsNullOrWhiteSpace() || dashboard.Name.ContainsNoCase(text))
                {
                    listBoxDashboards.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<Dashboard>(dashboard.Name, dashboard));
                }
            }
        }

        /// <summary>
        /// Publishing needs all four: no fetch running, a selected dashboard, a non-blank widget
        /// name and a non-blank range address.
        /// </summary>
        protected override void EnableDisable()
        {
            base.EnableDisable();
            buttonNewDashboard.Enabled = !_isLoading;
            buttonCreateWidget.Enabled = !_isLoading && SelectedObject != null && !textBoxWidgetName.Text.IsNullOrWhiteSpace() && !textBoxAddress.Text.IsNullOrWhiteSpace();
        }

        private void listBoxPublishItems_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableDisable();
        }

        private void textBoxSearch_TextChanged(object sender, EventArgs e)
        {
            LoadItems(textBoxSearch.Text);
            EnableDisable();
        }

        /// <summary>
        /// The dialog gets a cloned context whose token source is disposed after the dialog closes.
        /// On OK the new dashboard is added to the list box and selected, but not to _dashboards,
        /// so a search rebuild leaves it out until the list is refreshed.
        /// </summary>
        private void buttonNewDashboard_Click(object sender, EventArgs e)
        {
            ICallContext context = CallContext.CloneWithNewToken(Context);
            using (context.Cts)
            {
                using (var newDashboard = new NewDashboard { ControlObjects = ControlObjects, Context = context })
                {
                    if (newDashboard.ShowDialog() == DialogResult.OK)
                    {
                        listBoxDashboards.SelectedIndex = listBoxDashboards.Items.Add(new Talvezo.DotNet.WinUtils.WinForms.ControlItem<Dashboard>(newDashboard.Result.Name, newDashboard.Result));
                    }
                }
            }
        }

        /// <summary>
        /// DialogResult is reset to None because the button's designer DialogResult is OK, which
        /// would otherwise close the form before the async publish finishes. Controls are read
        /// after returning to the UI context.
        /// </summary>
        private async void buttonCreateWidget_Click(object sender, EventArgs args)
        {
            DialogResult = DialogResult.None;
            try
            {
                ICallContext context = CallContext.CloneWithNewToken(Context);
                using (context.Cts)
                {
                    await Context.UI.SynchronizationContext;
                    await ControlObjects.PublishObjectData.PublishRangeAndSubmit(
                        context,
                        (IFileSubmitHandler)MenuHandler,
                        new PublishRangeParams
                        {
                            WidgetName = textBoxWidgetName.Text,
                            SelectedObject = _selectionHelper.SelectedObject,
                            SheetName = AppExtensions.AsWorksheet(Context.RunningApp.Sh).Name,
                            DashboardId = SelectedObject.Id,
                            ShowCopyMessage = checkBoxIsDataWidget.CheckState == CheckState.Checked,
                            ShowErrorsToTheUser = true
                        },
                        new AnalyticsDataExcel(AnalyticsConstants.ADD_PUBLISH_ITEM_WIDGET, context)).ConfigureAwait(false);
                    await Context.UI.SynchronizationContext;
                }
                // Reached only when the publish did not throw; either way, finally ends the UI
                // operation and closes the form.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                ControlObjects.Alerts.ErrorMessage(ExceptionUtils.LogExceptionError(ex, "Error creating widget.", null, true), false, null, null, null);
            }
            finally
            {
                Context.UI.EndOperation();
                WinFormsUtils.SafeCloseAndDispose(this);
            }
        }

        /// <summary>
        /// The list is emptied at once and refilled by LoadDashboards using a cloned context whose
        /// token source is disposed after the fetch.
        /// </summary>
        private async void buttonRefresh_Click(object sender, EventArgs e)
        {
            listBoxDashboards.Items.Clear();
            ICallContext context = CallContext.CloneWithNewToken(Context);
            using (context.Cts)
            {
                await LoadDashboards(context).ConfigureAwait(false);
                await ControlObjects.UI.SynchronizationContext;
            }
        }

        private void textBoxWidgetName_TextChanged(object sender, EventArgs e)
        {
            EnableDisable();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            WinFormsUtils.SafeCloseAndDispose(this);
        }
    }
}

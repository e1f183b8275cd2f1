/*
 * Hosts an HTML pane in a WebView2 control that lets the user pick, create, rename, delete and
 * configure the workbook's dynamic ranges. The page reports each click as an action plus control
 * id to OnUserOperation, which routes it to a handler. Handlers call the dynamic range data layer,
 * the drawing layer, workbook storage or the external app, then write results into the shared
 * Model and push it back with Update. The selected schema and the list and formula ranges are
 * fields that every handler reads and EnableDisable turns into enabled flags and validation
 * messages. OnLoad builds the Model before subscribing to the data layer's add, update and delete
 * events, and OnHandleDestroyed unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExcelMenu.MenuHandlers.DynamicRanges.HtmlModels;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.DynamicRanges;
using AddinInterfaces.Models.Electron.ForecastModule;
using AddinInterfaces.Models.ForecastModule;
using AddinInterfaces.Models.Refresh;
using AddinMenu.MenuHandlers;
using AddinUI;
using AddinUI.WebFormModels;
using AddinUI.WebFormModels.Controls;
using WELRAREX.FeatureFlags;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions;
using Excel = Microsoft.Office.Interop.Excel;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.Runtime.InteropServices;
using AddinInterfaces.Interfaces.Data;

namespace AddinExcelMenu.MenuHandlers.DynamicRanges
{
    /// <summary>
    /// Exposed to COM interop; everything else is a WinForms user control whose UI lives in the
    /// hosted web page.
    /// </summary>
    [ComVisible(true)]
    public class DynamicRangesHtmlControl : PaneHtmlBaseUserControl
    {
        // Member Variables
        protected DynamicRangeSchema _selectedSchema;

        /// <summary>
        /// Feature flag read once in LoadAsync; while false, GetCurrentDynamicRangeZeroSuppression
        /// returns null and Update hides the zero suppression checkbox.
        /// </summary>
        private bool _suppressZerosFfEnabled;

        /// <summary>
        /// Written inside EnableDisable from its argument; while true, IsDynamicRangeActive returns
        /// false and the schema-dependent inputs are disabled. Every call in this class passes
        /// false.
        /// </summary>
        private bool _isLoading;

        // Will be False in Callback to control the Selection change
        private bool _shouldUpdateSelectedItem = true;

        /// <summary>
        /// Modeless range picker. InitSelectorForControl closes and disposes the previous one
        /// before creating another, and while it is visible EnableDisable disables the dropdown and
        /// range inputs.
        /// </summary>
        private RangeSelectorForm _rangeSelectorDlg;

        /// <summary>
        /// List range of the selected schema. It is filled from the schema's stored info, from
        /// Ctrl.Draw.GetDynamicRangeInfo, or from the range picker callback, and it drives the
        /// column and row checks in IsValid.
        /// </summary>
        private SelectedRange _listRange;

        /// <summary>
        /// Formula range of the selected schema, filled the same way as _listRange.
        /// NormalizeFormulaRange turns a wrapper whose Range is null into null, so planning mode
        /// and IsForecastModuleActive can test this field alone.
        /// </summary>
        private SelectedRange _formulaRange;

        /// <summary>
        /// Selection helper that backs the range picker; ResetSelectionHelper closes it before most
        /// user operations so a stale picker does not keep tracking the sheet.
        /// </summary>
        private SelectionHelper _selectionHelper;

        private const string ForecastModuleIdFormat = "Forecast Module {0}";
        public DynamicRangesHtmlControl()
        {
            InitializeComponent();

            // Hands the designer-created controls to the base pane properties; the web view is
            // shown from the start, which is why the picture box is hidden next.
            WebView2 = webView;
            StaticPictureBox = staticPictureBox;

            // webView will load initailly - no need fot the static picture
            StaticPictureBox.Visible = false;
        }

        /// <summary>
        /// Will be passed to the HTML control of the UI to draw the control
        /// </summary>
        public DynamicRangeHtmlModel Model { get; set; }

        /// <summary>
        /// Returns the model that is sent to the page; it stays null until LoadModel runs with
        /// reload false.
        /// </summary>
        public override object GetModel()
        {
            return Model;
        }

        /// <summary>
        /// Relative path of the page loaded into the web view.
        /// </summary>
        public override string GetSource()
        {
            return "addin-dialogs/dynamic-range-dialog/index.html";
        }

        /// <summary>
        /// Creates a new schema after the user confirms a name in the rename dialog. A null schema
        /// is replaced by an empty one, and a blank name gets a unique default built from "Dynamic
        /// Range". Returns true when the data layer returns a non-null schema and false when the
        /// dialog is cancelled. Model must already exist, because predefined ranges are written
        /// into its inputs.
        /// </summary>
        public async Task<bool> AddNew(ICallContext context, DynamicRangeSchema dynamicRangeSchema)
        {
            // Disposed when the method exits, whichever branch returns.
            using var renameControl = new RenameDynamicRangeHtml();

            if (dynamicRangeSchema == null)
                dynamicRangeSchema = new DynamicRangeSchema();
            if (dynamicRangeSchema.Name.IsNullOrWhiteSpace())
                dynamicRangeSchema.Name = Ctrl.DynamicRangesData.For(context).NewUniqueName("Dynamic Range");

            renameControl.Context = context;
            renameControl.ControlObjects = Ctrl;
            renameControl.AllSchemas = Ctrl.DynamicRangesData.For(context);
            renameControl.CurrentName = dynamicRangeSchema.Name;

            if (renameControl.ShowDialog(context.RunningApp.ActiveWin32Window()) == DialogResult.OK)
            {
                dynamicRangeSchema.Name = renameControl.NewName;

                // Only the schema half of the result is used; the backend result is discarded, so
                // success is judged solely by a non-null schema.
                var (result, _) = await Ctrl.DynamicRangesData.Add(context, dynamicRangeSchema);
                // Resumes on the UI synchronization context before the model and Excel range
                // objects are touched.
                await Ctrl.UI.SynchronizationContext;

                // Seeds the inputs only when the schema arrived with a non-empty predefined range;
                // otherwise the fields keep their previous values.
                if (dynamicRangeSchema.ListRange != null && !dynamicRangeSchema.ListRange.Range.IsNullOrEmpty())
                {
                    _listRange = new SelectedRange(dynamicRangeSchema.ListRange.Range);
                    Model.ListRangeInput.Text = _listRange.Range.TryGetAddress();
                }
                if (dynamicRangeSchema.FormulaRange != null && !dynamicRangeSchema.FormulaRange.Range.IsNullOrEmpty())
                {
                    _formulaRange = new SelectedRange(dynamicRangeSchema.FormulaRange.Range);
                    Model.FormulaRangeInput.Text = _formulaRange.Range.TryGetAddress();
                }

                return result != null;
            }

            return false;
        }

        /// <summary>
        /// Handler for the Done button, which builds the range on the sheet from the current list
        /// and formula ranges. It marks the context as a creation refresh, creates the range, and
        /// re-reads the range info from the drawing layer by schema id. It then refreshes the
        /// forecast module name ranges, and the finally block restores every piece of state it
        /// changed even if creation throws.
        /// </summary>
        private async Task OnDoneBtnClicked()
        {
            LogHelper.Info($"DynamicRange UI -> Start creating range, id={_selectedSchema?.Id}");
            ICallContext currentContext = null;

            try
            {
                // While false, data-change events raised during creation still replace list items
                // but do not reselect the schema, which would otherwise overwrite the ranges being
                // read back below.
                _shouldUpdateSelectedItem = false;

                currentContext = CurrentContext();

                // A selected schema is required; if it is null the exception is logged by the
                // catch below and the finally block still ends the operation.
                await Ctrl.UI.BeginOperation(true, true, currentContext.Cts, $"Creating dynamic range {_selectedSchema.Name}").ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                // Tags the refresh as coming from creation; the finally block clears it so later
                // uses of the same context do not carry it.
                currentContext.Param = new RefreshContextParams()
                {
                    RefreshOrigin = "DynamicRangeCreation"
                };

                await CreateDynamicRange(currentContext, _selectedSchema).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                // Passes the fields by ref so the drawing layer can replace both ranges with the
                // ones that now exist on the sheet.
                Ctrl.Draw.GetDynamicRangeInfo(currentContext, _selectedSchema.Id, ref _listRange, ref _formulaRange);
                NormalizeFormulaRange();
                Ctrl.Draw.UpdateForecastModuleNameRanges(currentContext, _selectedSchema, _formulaRange?.Range);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{this.GetType().Name} -> OnDoneBtnClicked");
            }
            finally
            {
                // Runs whether creation succeeded or not: it closes the picker helper, ends the
                // busy state, re-renders the addresses and model, and re-enables selection updates
                // in that order.
                ResetSelectionHelper();
                Ctrl.UI.EndOperation();

                UpdateAddresses();
                Update(Model);

                _shouldUpdateSelectedItem = true;

                if (currentContext != null)
                    currentContext.Param = null;

                LogHelper.Info($"DynamicRange UI -> Done creating range, id={_selectedSchema?.Id}");
            }
        }

        /// <summary>
        /// Reloads the schema list from the server, keeping the current Model and clearing its
        /// items. Being async void, it catches its own exceptions because no caller can observe
        /// them.
        /// </summary>
        private async void OnRefreshClicked()
        {
            try
            {
                ResetSelectionHelper();
                LogHelper.Info("OnRefreshClicked");
                await LoadControl(reload: true).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;
                LogHelper.Info("End -> OnRefreshClicked");
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "OnRefreshClicked");
            }
        }

        /// <summary>
        /// Deletes the selected schema after a Yes/No confirmation; it is refused for
        /// office.js-managed schemas. This method does not touch the dropdown, and removing the
        /// item is left to the DynamicRangeDeleted subscription. A failed delete shows the
        /// backend's user message.
        /// </summary>
        private async void OnDeleteClicked()
        {
            LogHelper.Info($"DynamicRange UI -> User clicked delete, id={_selectedSchema?.Id}, name={_selectedSchema?.Name}");
            if (BlockIfManagedByOfficeJs("delete"))
                return;

            // Stays null until the user confirms, so the finally block skips EndOperation when no
            // operation was begun.
            CallContext context = null;

            try
            {
                ResetSelectionHelper();
                // Any answer other than Yes returns here; the finally block still runs and logs.
                if (MessageBox.Show($@"Are you sure you want to delete {_selectedSchema.Name}?", Ctrl.RM.GetString("TalveZo"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;


                context = CurrentContext();
                await Ctrl.UI.BeginOperation(true, true, context.Cts, $"Deleting {_selectedSchema.Name}").ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                using var cts = context.Cts;
                // ConfigureAwait(true) keeps the continuation on the captured context, where the
                // error alert is shown.
                var (success, backendMultiParamResultHttp) = await Ctrl.DynamicRangesData.Delete(context, _selectedSchema.Id).ConfigureAwait(true);
                if (!success)
                {
                    Ctrl.Alerts.ErrorMessage($"Failed to delete dynamic range. {backendMultiParamResultHttp.UserErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "deleteToolStripMenuItem_Click");
            }
            finally
            {
                context?.UI.EndOperation();
                LogHelper.Info($"DynamicRange UI -> Done deleting range, id={_selectedSchema?.Id}");
            }
        }
        /// <summary>
        /// Renames the selected schema through the rename dialog. The schema is captured in a local
        /// first so selection changes during the awaits cannot switch which schema is renamed. On
        /// success the dropdown item that is currently selected is replaced in place, which keeps
        /// its position.
        /// </summary>
        private async void OnRenameClicked()
        {
            DynamicRangeSchema schema = _selectedSchema;
            LogHelper.Info($"DynamicRange UI -> User clicked rename, id={schema?.Id}, name={schema?.Name}");
            if (BlockIfManagedByOfficeJs("rename"))
                return;

            ResetSelectionHelper();

            var context = CurrentContext();
            using var cts = context.Cts;

            using var renameControl = new RenameDynamicRangeHtml
            {
                Context = context,
                ControlObjects = Ctrl,
                AllSchemas = Ctrl.DynamicRangesData.For(context),
                CurrentName = schema.Name
            };

            // The whole try/finally is the single statement of this if, so BeginOperation,
            // EndOperation and the final log run only when the dialog returns OK.
            if (renameControl.ShowDialog(context.RunningApp.ActiveWin32Window()) == DialogResult.OK)

                try
                {
                    await Ctrl.UI.BeginOperation(true, true, context.Cts, $"Renaming from {schema.Name} to {renameControl.NewName}").ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;

                    var (newSchema, backendMultiParamResultHttp) = await Ctrl.DynamicRangesData.Rename(context, schema, renameControl.NewName).ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;

                    // A null schema means the rename failed; returning here still runs the finally
                    // block.
                    if (newSchema == null)
                    {
                        Ctrl.Alerts.ErrorMessage($"Error updating range. {backendMultiParamResultHttp.UserErrorMessage}");
                        return;
                    }
                    newSchema.DoDecode();
                    // Looks the item up by the dropdown's SelectedId, not by schema id, so the
                    // replaced entry is the one the user is looking at.
                    var item = Model.DynamicRangeSelect.Items.FirstOrDefault(item => item.Id == Model.DynamicRangeSelect.SelectedId);
                    if (item != null)
                    {
                        var i = Model.DynamicRangeSelect.Items.IndexOf(item);
                        Model.DynamicRangeSelect.Items[i] = new DynamicRangeCtrlItemModel(newSchema);
                    }
                }
                catch (Exception ex)
                {

                    ExceptionUtils.LogExceptionError(ex, "buttonRename_Click");
                }
                finally
                {
                    EnableDisable(false);
                    context.UI.EndOperation();
                    LogHelper.Info($"DynamicRange UI -> Done renaming range, id={schema?.Id}");
                }
        }

        /// <summary>
        /// Selects a known schema object; null is ignored. Setting _selectedSchema first makes the
        /// id overload see a matching name and skip the lookup.
        /// </summary>
        private void OnDynamicRangesSelectionChanged(DynamicRangeSchema schema)
        {
            if (schema == null)
                return;

            _selectedSchema = schema;
            OnDynamicRangesSelectionChanged(GetUniqueNameHashcodeBased(schema.Name), schema.Id);
        }
        /// <summary>
        /// Selects by dropdown id, which is the hash-based unique name of a schema. If the current
        /// schema does not hash to that id, it searches all schemas and takes the last whose name
        /// does. When none matches it returns early, leaving the ranges as they were and skipping
        /// EnableDisable. Otherwise it loads the ranges and forecast info, selects the list range
        /// on the sheet and fills the fields text.
        /// </summary>
        private void OnDynamicRangesSelectionChanged(string id, int schemaId = 0)
        {
            Model.DynamicRangeSelect.SelectedId = id;
            // GetUniqueNameHashcodeBased is memoized per name, so comparing ids across calls is
            // stable.
            if (_selectedSchema == null || GetUniqueNameHashcodeBased(_selectedSchema.Name) != id)
            {
                var schemas = GetAllSchemas();
                _selectedSchema = schemas.LastOrDefault(x => GetUniqueNameHashcodeBased(x.Name) == id);
            }

            if (_selectedSchema == null)
                return;

            var context = CurrentContext();
            // The context's token source is disposed when this method returns.
            using var cts = context.Cts;

            try
            {
                // If it has predefined info then init the info else get the info from the server
                if (_selectedSchema.ListRange != null)
                {
                    // Empty range strings become null rather than an empty wrapper.
                    var range = _selectedSchema.ListRange.Range;
                    _listRange = range.IsNullOrEmpty() ? null : new SelectedRange(range);
                    // The formula range is read from the schema only when the list range is
                    // predefined; without a predefined formula range it is cleared rather than
                    // fetched.
                    if (_selectedSchema.FormulaRange != null)
                    {
                        var formulaRangeSelected = _selectedSchema.FormulaRange.Range;
                        _formulaRange = formulaRangeSelected.IsNullOrEmpty() ? null : new SelectedRange(formulaRangeSelected);
                    }
                    else
                    {
                        _formulaRange = null;
                    }
                }
                else
                {
                    // Without predefined info, both ranges come from the drawing layer by id and
                    // the formula range is normalized as in OnDoneBtnClicked.
                    Ctrl.Draw.GetDynamicRangeInfo(context, _selectedSchema.Id, ref _listRange, ref _formulaRange);
                    NormalizeFormulaRange();
                }

                // Fetched only when the schema has no forecast module info yet, so repeated
                // selections reuse the first result.
                _selectedSchema.ForecastModuleSchema ??= Ctrl.Draw.GetForecastModuleInfo(context, _selectedSchema.Id);

                UpdateAddresses();
                // Selects the list range on the active sheet so the user sees which cells belong
                // to the schema.
                _listRange?.Select();
                Model.FieldSelectorInput.Text = _selectedSchema.FieldsList;
                // Once a real schema is selected, the placeholder entry is removed from the
                // dropdown.
                Model.DynamicRangeSelect.Items.Remove(DynamicRangeItemsModel.Default);

            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "OnDynamicRangesSelectionChanged");
            }
            finally
            {
                // Runs even after an exception so the button states match the new selection.
                EnableDisable(false);
            }
        }

        /// <summary>
        /// Opens the add flow with no schema, so AddNew generates the default name; the new
        /// dropdown item is added by the DynamicRangeAdded subscription.
        /// </summary>
        private async void OnAddNewClicked()
        {
            LogHelper.Info("DynamicRange UI -> User clicked add new range");
            var context = CurrentContext();
            using var cts = context.Cts;
            await AddNew(context, null);
            LogHelper.Info("DynamicRange UI -> Done adding new range");
        }


        /// <summary>
        /// Opens the range picker for the list range; a completed selection is stored through
        /// SetListRange.
        /// </summary>
        private void OnListRangeBtnClicked()
        {
            if (BlockIfManagedByOfficeJs("change list range"))
                return;

            InitSelectorForControl(Model.ListRangeInput, SetListRange, _listRange);
        }
        /// <summary>
        /// Opens the range picker for the formula range; a completed selection is stored through
        /// SetManagedRange.
        /// </summary>
        private void OnFormulaRangeBtnClicked()
        {
            if (BlockIfManagedByOfficeJs("change formula range"))
                return;

            InitSelectorForControl(Model.FormulaRangeInput, SetManagedRange, _formulaRange);
        }

        /// <summary>
        /// Opens the external field manager for the selected schema and saves what it returns. A
        /// null result or ContextId 0 is treated as cancel. Otherwise the returned id and current
        /// ranges are written into the schema and the schema is updated. If the backend reports
        /// failure, the id is rolled back to 0 and a storage-write error is shown. On success, a
        /// positive RecoveredId is deleted.
        /// </summary>
        private async Task OnSelectFieldsBtnClicked()
        {
            LogHelper.Info($"DynamicRange UI -> User clicked select fields, id={_selectedSchema?.Id}");
            if (BlockIfManagedByOfficeJs("select fields"))
                return;

            var schema = _selectedSchema;
            var context = CurrentContext();
            using var cts = context.Cts;

            // Column count comes from the list range when one exists, otherwise from the schema's
            // field count. For example a list range of A1:D20 gives 4.
            int numOfColumns = _listRange?.Range.Columns.Columns.Count ?? schema.Fields.Count;
            long? contextValue = null;
            // The date picker value, when present, is sent as a Unix timestamp; otherwise null is
            // passed.
            if (Ctrl.DatePickerManager.IsDatePickerValueExists(context))
            {
                contextValue = Ctrl.DatePickerManager.GetDatePickerValueAsUnixTimestampLong(context);
            }

            var result = await Ctrl.ExternalAppAPI.GetElectronManageDynamicRange(schema.Id, schema.TemplateId, numOfColumns, schema.Name, context.Cts.Token, contextValue).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;

            if (result == null || result.ContextId == 0)
            {
                LogHelper.Info("User hit cancel on external app.");
                return;
            }

            await Ctrl.UI.BeginOperation(true, true, context.Cts, "Updating range...").ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;

            // Ends up true exactly when the backend reports failure, and drives both the id
            // rollback and the error alert below.
            var wasCreated = false;
            try
            {
                // Captured before Id is overwritten, so analytics are sent here only for a schema
                // that already had a positive id.
                var isValidIdOnStart = schema.Id > 0;
                schema.Id = result.ContextId;
                // Fresh wrappers are stored even when no range is selected, in which case their
                // Range is null.
                schema.FormulaRange = new SelectedRange(_formulaRange?.Range);
                schema.ListRange = new SelectedRange(_listRange?.Range);
                var analyticsDataExcel = new AnalyticsDataExcel(AnalyticsConstants.DYNAMIC_RANGE_SCHEMA_UPDATE, context);
                if (isValidIdOnStart)
                    Ctrl.API.SendTrackAnalytics(analyticsDataExcel, context.Cts.Token);

                var (updatedSchema, backendMultiParamResultHttp) = await Ctrl.DynamicRangesData.Update(context, schema, analyticsDataExcel).ConfigureAwait(false);

                wasCreated = !backendMultiParamResultHttp.Success;

                if (wasCreated)
                {
                    // Resetting Id to 0 makes IsSchemaActive false, so the Done button stays
                    // disabled for a schema that was not stored.
                    schema.Id = 0;
                }

                // On success, the schema recorded in RecoveredId is deleted with the
                // creation-cleanup flag.
                if (!wasCreated && schema.RecoveredId > 0)
                {
                    await Ctrl.DynamicRangesData.Delete(context, schema.RecoveredId, isDeletedOnCreation: true).ConfigureAwait(false);
                }
                await Ctrl.UI.SynchronizationContext;
            }
            finally
            {
                Ctrl.UI.EndOperation();
                EnableDisable(false);
            }

            // Shown after EndOperation so the busy UI is gone before the alert appears.
            if (wasCreated)
            {
                Ctrl.Alerts.ErrorMessage(Ctrl.RM.GetString("DynamicRangeStorageWriteFailed"), title: Ctrl.RM.GetString("DynamicRangeStorageWriteFailedTitle"));
            }

        }

        // UI input was clicked. if there is a valid selection we will select it again so that the range will be selected in the active sheet
        private void OnFormulaRangeInputClicked()
        {
            // Read-only office.js-managed schemas ignore the click; otherwise the stored formula
            // range, if any, is reselected on the sheet.
            if (BlockIfManagedByOfficeJs("click formula range input"))
                return;

            _formulaRange?.Select();
        }
        private void OnListRangeInputClicked()
        {
            if (BlockIfManagedByOfficeJs("click list range input"))
                return;

            // Same as the formula input: the stored list range, if any, is reselected on the
            // sheet.
            _listRange?.Select();
        }

        /// <summary>
        /// The page sends the checkbox state as text. bool.TryParse accepts "true" or "false" in
        /// any casing, and anything else is ignored. The workbook storage record is written only
        /// when the parsed value differs from the stored one. A selected schema is required.
        /// </summary>
        private void OnZeroSuppressionCheckboxChecked(string isCheckString)
        {
            LogHelper.Info($"DynamicRange UI -> Zero suppression changed, id={_selectedSchema?.Id}, value={isCheckString}");
            if (BlockIfManagedByOfficeJs("zero suppression toggle"))
                return;

            // Reads the schema's storage record from the active workbook by id; if the workbook
            // has none, nothing is changed.
            var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            if (dynamicRange == null)
                return;

            if (bool.TryParse(isCheckString, out bool isChecked) && isChecked != dynamicRange.SuppressZeros)
            {
                dynamicRange.SuppressZeros = isChecked;
                Ctrl.DataStorage.UpdateDynamicRange(workbook, dynamicRange);
            }
        }

        /// <summary>
        /// Toggles DisablePlanningMode in workbook storage, following the same parse-and-compare
        /// rule as zero suppression, then refreshes the controls because the planning mode button's
        /// enabled state depends on this flag.
        /// </summary>
        private void OnDisablePlanningModeClick(string isCheckString)
        {
            LogHelper.Info($"DynamicRange UI -> Disable planning mode changed, id={_selectedSchema?.Id}, value={isCheckString}");
            if (BlockIfManagedByOfficeJs("disable planning mode toggle"))
                return;

            var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            if (dynamicRange == null)
                return;

            if (bool.TryParse(isCheckString, out bool isChecked) && isChecked != dynamicRange.DisablePlanningMode)
            {
                dynamicRange.DisablePlanningMode = isChecked;
                Ctrl.DataStorage.UpdateDynamicRange(workbook, dynamicRange);
            }

            EnableDisable(false);
        }

        /// <summary>
        /// Toggles PreserveStaticValues in workbook storage using the same parse-and-compare rule,
        /// then refreshes the controls.
        /// </summary>
        private void OnForecastModeClick(string isCheckString)
        {
            LogHelper.Info($"DynamicRange UI -> Forecast mode changed, id={_selectedSchema?.Id}, value={isCheckString}");
            if (BlockIfManagedByOfficeJs("forecast mode toggle"))
                return;

            var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            if (dynamicRange == null)
                return;

            if (bool.TryParse(isCheckString, out bool isChecked) && isChecked != dynamicRange.PreserveStaticValues)
            {
                dynamicRange.PreserveStaticValues = isChecked;
                Ctrl.DataStorage.UpdateDynamicRange(workbook, dynamicRange);
            }

            EnableDisable(false);
        }

        /// <summary>
        /// Toggles DisableCategoryUpdate in workbook storage using the same parse-and-compare rule.
        /// </summary>
        private void OnDisableCategoryClick(string isCheckString)
        {
            LogHelper.Info($"DynamicRange UI -> Disable category update changed, id={_selectedSchema?.Id}, value={isCheckString}");
            if (BlockIfManagedByOfficeJs("disable category update toggle"))
                return;

            var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            if (dynamicRange == null)
                return;

            if (bool.TryParse(isCheckString, out bool isChecked) && isChecked != dynamicRange.DisableCategoryUpdate)
            {
                dynamicRange.DisableCategoryUpdate = isChecked;
                Ctrl.DataStorage.UpdateDynamicRange(workbook, dynamicRange);
            }
        }

        /// <summary>
        /// Opens the external forecast module designer for the formula range and returns its
        /// result, or null when the range has no first or last cell. The planning mode button is
        /// disabled and pushed to the page first so it cannot be pressed again while the designer
        /// is open; the caller's EnableDisable restores it. Requires a non-null _formulaRange,
        /// which VerifyCallPlanningMode checks.
        /// </summary>
        private async Task<ForecastModuleElectronModelResult> ShowPlanningModeScreen()
        {
            CallContext currentContext = CurrentContext();
            Model.BtnPlanningMode.Enabled = false;
            Update(Model);

            // Column numbers of the range's corners; for a formula range C5:N40 these are 3 and
            // 14, which are then passed through ExcelUtils.GetExcelColumnName.
            int? startColumn = _formulaRange.Range.FirstCell()?.Column;
            int? endColumn = _formulaRange.Range.LastCell()?.Column;
            if (!startColumn.HasValue || !endColumn.HasValue)
            {
                LogHelper.Error($"{this.GetType().Name}.ShowPlanningModeScreen - Formula range is not valid!");
                return null;
            }
            ColumnsRange columnsRange = new ColumnsRange()
            {
                StartColumn = ExcelUtils.GetExcelColumnName(startColumn.Value),
                EndColumn = ExcelUtils.GetExcelColumnName(endColumn.Value)
            };

            // A new GUID is used for each opening. The schema's existing columns, formula and
            // apply-to values, when present, prefill the designer.
            var model = new ForecastModuleElectronModel(Guid.NewGuid().ToString(), currentContext.File)
            {
                ColumnsRange = columnsRange,
                Columns = _selectedSchema?.ForecastModuleSchema?.Columns,
                Formula = _selectedSchema?.ForecastModuleSchema?.Metadata?.RawFunction,
                ApplyTo = _selectedSchema?.ForecastModuleSchema?.Metadata?.ApplyTo,
            };

            var electronResult = await Ctrl.ExternalAppAPI.OpenForecastModuleDesign(model, currentContext.Cts.Token).ConfigureAwait(false);

            await Ctrl.UI.SynchronizationContext;


            return electronResult;
        }

        private IEnumerable<string> GetConsecutiveColumnsFromRange(Excel.Range range, int startColumn, int numOfColumns)
        {
            for (int i = startColumn; i < startColumn + numOfColumns; i++)
            {
                yield return ExcelUtils.GetExcelColumnName((range.Columns[i] as Excel.Range).Column);
            }
        }

        /// <summary>
        /// Planning mode flow: gate, precondition checks, designer, result validation, then store
        /// the result on the schema and send add or edit analytics. The finally block refreshes the
        /// controls, which re-enables the button disabled in ShowPlanningModeScreen.
        /// </summary>
        private async Task OnPlanningModeBtnClicked()
        {
            try
            {
                if (BlockIfManagedByOfficeJs("open planning mode dialog"))
                    return;

                if (!VerifyCallPlanningMode())
                    return;

                var electronResult = await ShowPlanningModeScreen().ConfigureAwait(false);

                await Ctrl.UI.SynchronizationContext;

                if (!ValidatePlanningModeElectron(electronResult))
                    return;

                // Must be read before UpdatePlanningModeSchema replaces the forecast module info,
                // otherwise every call would count as an edit.
                var isExistingStorage = _selectedSchema?.ForecastModuleSchema != null;

                UpdatePlanningModeSchema(electronResult);

                if (_selectedSchema != null)
                {
                    var context = CurrentContext();
                    Ctrl.API.SendTrackAnalytics(new AnalyticsDataExcel(isExistingStorage ? AnalyticsConstants.EDIT_PLANNING_MODE : AnalyticsConstants.ADD_PLANNING_MODE, context), context.Cts.Token);
                }

            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "OnPlanningModeBtnClicked");
            }
            finally
            {
                EnableDisable(false);
            }
        }

        /// <summary>
        /// Replaces the selected schema's forecast module info with the designer's apply-to,
        /// formula and a copied list of columns; it does nothing when no schema is selected.
        /// </summary>
        private void UpdatePlanningModeSchema(ForecastModuleElectronModelResult electronResult)
        {
            if (_selectedSchema == null)
                return;

            _selectedSchema.ForecastModuleSchema = new ForecastModuleSchema
            {
                Metadata = new Talvezo.DotNet.Models.ForecastModule.ForecastModuleMetadata
                {
                    ApplyTo = electronResult.ApplyTo,
                    RawFunction = electronResult.Formula
                },
                Columns = electronResult.Columns.ToList(),
            };
        }

        /// <summary>
        /// Accepts a designer result only if it is non-null, has columns, and every column
        /// intersects the formula range. A null result shows a failure alert, while empty columns
        /// return false without an alert. For a formula range C:N and columns "B" and "D", the
        /// alert lists "B".
        /// </summary>
        private bool ValidatePlanningModeElectron(ForecastModuleElectronModelResult electronResult)
        {
            if (electronResult == null)
            {
                Ctrl.Alerts.ErrorMessage("Planning mode failed!");
                return false;
            }

            var notMatchedColumns = new List<string>();
            if (electronResult.Columns.IsNullOrEmpty())
            {
                return false;
            }

            var context = CurrentContext();
            foreach (var column in electronResult.Columns)
            {
                if (_formulaRange.Range.ColumnIntersectionWithRange(context.RunningApp.App.AsExcelApp(), column) == null)
                    notMatchedColumns.Add(column);
            }

            if (notMatchedColumns.Any())
            {
                var message = new StringBuilder("The following columns are not part of formula range:");
                message.AppendLine();
                message.Append(string.Join(",", notMatchedColumns));
                Ctrl.Alerts.ErrorMessage(message.ToString());
                return false;
            }

            return true;
        }
        /// <summary>
        /// Checks run in this order and the first failure warns and stops: a formula range must
        /// exist, no reporting currency may be selected, and the formula range needs at least 12
        /// columns. For example C5:M40 has 11 columns and is refused.
        /// </summary>
        private bool VerifyCallPlanningMode()
        {

            if (_formulaRange?.Range == null)
            {
                Ctrl.Alerts.WarnMessage("Planning mode needs a Formula Range. Select a Formula Range first.");
                return false;
            }

            if (IsReportingCurrencyActive())
            {
                Ctrl.Alerts.WarnMessage("Planning mode is not available while a reporting currency is selected. Switch to No conversion first.");
                return false;
            }

            if (_formulaRange?.Range != null && _formulaRange.Range.Columns.Count < 12)
            {
                Ctrl.Alerts.WarnMessage("Cannot update planning mode. There should be at least 12 columns under formula range");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Any exception is logged as a warning and treated as no reporting currency, so it does
        /// not block planning mode.
        /// </summary>
        private bool IsReportingCurrencyActive()
        {
            try
            {
                return ReportingCurrencyBlocksPlanningMode(Ctrl.AddinManager?.GetReportingCurrencyOrNull(CurrentContext()));
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionWarn(ex, $"{GetType().Name}.IsReportingCurrencyActive");
                return false;
            }
        }

        /// <summary>
        /// Any non-blank currency blocks planning mode; null, an empty string or whitespace does
        /// not.
        /// </summary>
        public static bool ReportingCurrencyBlocksPlanningMode(string reportingCurrency) =>
            !string.IsNullOrWhiteSpace(reportingCurrency);

        /// <summary>
        /// Collapses a wrapper with a null Range to null so later checks need only test the field.
        /// </summary>
        private void NormalizeFormulaRange()
        {
            if (_formulaRange != null && _formulaRange.Range == null)
                _formulaRange = null;
        }


        /// <summary>
        /// Routes page events to handlers. Both the action name and the control id must match, and
        /// unmatched pairs are ignored. Refresh, add, rename and delete are async void and run
        /// without being awaited, while select fields, Done and planning mode are awaited here.
        /// </summary>
        protected override async Task OnUserOperation(WebToWindowsUserOperation data)
        {
            switch (data.Action)
            {
                case "refreshClicked":
                    if (data.ControlId == "refreshBtn")
                    {
                        OnRefreshClicked();
                    }
                    break;
                case "addNewClicked":
                    if (data.ControlId == "addNewBtn")
                    {
                        OnAddNewClicked();
                    }
                    break;
                case "renameClicked":
                    if (data.ControlId == "renameBtn")
                    {
                        OnRenameClicked();
                    }
                    break;
                case "deleteClicked":
                    if (data.ControlId == "deleteBtn")
                    {
                        OnDeleteClicked();
                    }
                    break;
                case "listRangeBtnClicked":
                    if (data.ControlId == "listRangeBtn")
                    {
                        OnListRangeBtnClicked();
                    }
                    break;
                case "formulaRangeBtnClicked":
                    if (data.ControlId == "formulaRangeBtn")
                    {
                        OnFormulaRangeBtnClicked();
                    }
                    break;
                case "selectBtnClicked":
                    if (data.ControlId == "fieldSelectorBtn")
                    {
                        await OnSelectFieldsBtnClicked();
                    }
                    break;
                case "doneBtnClicked":
                    if (data.ControlId == "doneBtn")
                    {
                        await OnDoneBtnClicked();
                    }
                    break;
                case "selectionChanged":
                    if (data.ControlId == "dynamicRangeSelect")
                    {
                        // The page sends the selected item's id as a string, so the id overload of
                        // the selection handler runs.
                        OnDynamicRangesSelectionChanged(data.Data);
                    }
                    break;
                case "formulaRangeInputClicked":
                    if (data.ControlId == "formulaRangeInput")
                    {
                        OnFormulaRangeInputClicked();
                    }
                    break;
                case "listRangeInputClicked":
                    if (data.ControlId == "listRangeInput")
                    {
                        OnListRangeInputClicked();
                    }
                    break;
                case "zeroSuppressionClicked":
                    if (data.ControlId == "zeroSuppressionCheckbox")
                    {
                        OnZeroSuppressionCheckboxChecked(data.Data);
                    }
                    break;
                case "planningModeBtnClicked":
                    if (data.ControlId == "btnPlanningMode")
                    {
                        await OnPlanningModeBtnClicked();
                    }
                    break;
                case "disableCategoryUpdateClicked":
                    if (data.ControlId == "disableCategoryUpdateCheckbox")
                        OnDisableCategoryClick(data.Data);
                    break;
                case "disablePlanningModeClicked":
                    if (data.ControlId == "disablePlanningModeCheckBox")
                        OnDisablePlanningModeClick(data.Data);
                    break;
                case "forecastModeClicked":
                    if (data.ControlId == "forecastModeCheckBox")
                        OnForecastModeClick(data.Data);
                    break;
            }
        }

        /// <summary>
        /// Starts a range picker for one input. It replaces any previous helper and dialog, seeds
        /// the new helper with the current range and selects that range on the sheet. It then shows
        /// the dialog modelessly, centered on screen. Completion writes the address into the given
        /// text model and hands the range to the setter. Closing the dialog closes the helper and
        /// refreshes the controls.
        /// </summary>
        private void InitSelectorForControl(WebFormTextCtrlModel textBoxModel, Action<SelectedRange> setRange, SelectedRange selectedRange)
        {
            try
            {
                SelectionHelpers.SafeClose(_selectionHelper);
                _selectionHelper = new SelectionHelper(CurrentRunningApp.App.AsExcelApp(), null,
                    AllowedSelectedObjects.Range, selectedRange);

                Talvezo.DotNet.WinUtils.WinForms.WinFormsUtils.SafeCloseAndDispose(_rangeSelectorDlg);
                selectedRange?.Select();

                _rangeSelectorDlg = new RangeSelectorForm(_selectionHelper)
                {
                    Context = CurrentContext(),
                    ControlObjects = Ctrl,
                };

                // Runs when the picker closes, however it closes, so the controls disabled while
                // it was visible are re-enabled.
                EventHandler eventHanlder = (object sender, EventArgs args) =>
                {
                    ResetSelectionHelper();
                    EnableDisable(false);
                };

                // If the helper's selected object is not a SelectedRange, the setter receives
                // null.
                _rangeSelectorDlg.OnSelectionCompletedEvent += () =>
                {
                    textBoxModel.Text = _selectionHelper.Address;
                    setRange((_selectionHelper.SelectedObject as SelectedRange));
                };

                _rangeSelectorDlg.Closed += eventHanlder;
                _rangeSelectorDlg.StartPosition = FormStartPosition.CenterScreen;
                // Shown as an owned, non-modal window so the user can keep selecting cells in
                // Excel.
                _rangeSelectorDlg.Show(this);

                // Called right after showing so the dropdown and range inputs are disabled while
                // the picker is visible.
                EnableDisable(false);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, nameof(InitSelectorForControl));
            }
        }


        /// <summary>
        /// Callback target for the list range picker.
        /// </summary>
        private void SetListRange(SelectedRange selectedRange)
        {
            _listRange = selectedRange;
        }

        /// <summary>
        /// Callback target for the formula range picker.
        /// </summary>
        private void SetManagedRange(SelectedRange selectedRange)
        {
            _formulaRange = selectedRange;
        }
        /// <summary>
        /// Runs base loading first, then LoadAsync, which builds the model and subscribes to data
        /// events.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            LogHelper.Info("DynamicRangesHtmlControl_Load");
            base.OnLoad(e);
            await LoadAsync().ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;
            LogHelper.Info("End -> DynamicRangesHtmlControl_Load");
        }

        /// <summary>
        /// Loads the pane: reads the zero suppression flag, initializes the base with
        /// connectControl, and builds a fresh Model from the server. Events are registered last so
        /// their handlers find a Model. Any exception is logged and returns false, in which case no
        /// events are registered.
        /// </summary>
        public async Task<bool> LoadAsync(bool connectControl = true)
        {
            try
            {
                _suppressZerosFfEnabled = Ctrl.AddinManager.HasFeatureFlag("dynamic_range_suppress_zeros");
                await InitializeAsync(connectControl);

                await LoadControl(false).ConfigureAwait(false);
                await Ctrl.UI.SynchronizationContext;

                RegisterEvents();
                return true;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{this.GetType().Name}.{nameof(LoadAsync)} {nameof(connectControl)} = {connectControl}");
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes so data-layer events stop reaching a control whose window is gone;
        /// exceptions are swallowed.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            try
            {
                base.OnHandleDestroyed(e);

                UnregisterEvents();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Recomputes the id box and every checkbox from workbook storage each time it is called,
        /// then hands the model to the base. Objects of any other type are ignored. A null from a
        /// getter hides its checkbox and leaves it unchecked. The forecast mode checkbox also needs
        /// the planning mode v2 flag to be visible.
        /// </summary>
        public override void Update(object data)
        {
            if (!(data is DynamicRangeHtmlModel model))
                return;

            model.DynamicRangeIdInput.Text = GetCurrentDynamicRangeId();

            var zeroSuppression = GetCurrentDynamicRangeZeroSuppression();
            model.ZeroSuppressionCheckBox.Visible = zeroSuppression.HasValue;
            model.ZeroSuppressionCheckBox.Checked = zeroSuppression.HasValue && zeroSuppression.Value;

            var IsFreezeMode = GetIsFreezeMode();
            model.DisableCategoryUpdateCheckBox.Visible = IsFreezeMode != null;
            model.DisableCategoryUpdateCheckBox.Checked = IsFreezeMode != null && IsFreezeMode.Value;
            var disablePlanningMode = GetDisablePlanningMode();
            model.DisablePlanningModeCheckBox.Visible = disablePlanningMode != null;
            model.DisablePlanningModeCheckBox.Checked = disablePlanningMode != null && disablePlanningMode.Value;

            var isPlanningModeV2Enabled = IsPlanningModeV2Enabled();
            var forecastMode = GetForecastMode();
            model.ForecastModeCheckBox.Visible = isPlanningModeV2Enabled && forecastMode.HasValue;
            model.ForecastModeCheckBox.Checked = forecastMode ?? false;
            // The page receives whether the schema is office.js-managed; this is true only when
            // the v2 flag is on and the storage record says so.
            model.IsManagedByOfficeJs = isPlanningModeV2Enabled && IsSelectedSchemaManagedByOfficeJs();

            base.Update(model);
        }

        // True if selected dynamic range storage is marked IsManagedByOfficeJs=true. Default false.
        private bool IsSelectedSchemaManagedByOfficeJs()
        {
            if (_selectedSchema == null) return false;
            var context = CurrentContext();
            if (context == null || context.RunningApp?.Document == null) return false;
            var storage = Ctrl.DataStorage.GetDynamicRange(context.RunningApp.Document.AsWorkbook(), _selectedSchema.Id);
            return storage?.IsManagedByOfficeJs ?? false;
        }

        // Read-only gate: the selected range is managed by office.js and planning mode v2 is enabled
        private bool IsCurrentSchemaReadOnly()
        {
            return IsPlanningModeV2Enabled() && IsSelectedSchemaManagedByOfficeJs();
        }

        // Blocks a mutating operation on a schema managed by office.js
        private bool BlockIfManagedByOfficeJs(string operation)
        {
            // Returns true, after logging the operation, when the caller must abort; handlers
            // check it before making any change.
            if (!IsCurrentSchemaReadOnly())
                return false;
            LogHelper.Info($"DynamicRange UI -> blocked '{operation}' on office.js-managed schema id={_selectedSchema?.Id}");
            return true;
        }

        // Reads the dynamic_range__planning_mode_v2 feature flag
        private bool IsPlanningModeV2Enabled()
        {
            // Builds a feature flag context from the organization id, user id and environment,
            // using 0 and an empty string when settings are missing. The flag is evaluated on
            // every call rather than cached.
            try
            {
                var cfg = Ctrl?.AppContext?.ConfigSettings;
                var ctx = new FeatureFlagsContext(cfg?.OrganizationId ?? 0, cfg?.UserId ?? 0, cfg?.GetEnvironment() ?? string.Empty);
                return UnleashFeatureFlagsProvider.IsEnabled("dynamic_range__planning_mode_v2", ctx);
            }
            catch (Exception ex)
            {
                // Fail-closed: if FF infrastructure unavailable, assume V2 OFF (no special restrictions)
                ExceptionUtils.LogExceptionWarn(ex, "DynamicRangesHtmlControl.IsPlanningModeV2Enabled — fail-closed to false");
                return false;
            }
        }

        /// <summary>
        /// Text for the id box: for example Id 42 gives "42", while no schema or an id of 0 or less
        /// gives an empty string.
        /// </summary>
        private string GetCurrentDynamicRangeId()
        {
            var selectedId = string.Empty;
            if (_selectedSchema != null)
            {
                var id = _selectedSchema.Id;
                if (id > 0)
                {
                    selectedId = id.ToString();
                }
            }

            return selectedId;
        }

        /// <summary>
        /// Null when no schema, an unsaved schema or the flag is off, which hides the checkbox; a
        /// missing storage record gives false, which shows it unchecked.
        /// </summary>
        private bool? GetCurrentDynamicRangeZeroSuppression()
        {
            if (_selectedSchema == null || _selectedSchema.Id <= 0 || !_suppressZerosFfEnabled)
                return null;

            var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            return dynamicRange != null && dynamicRange.SuppressZeros;
        }

        /// <summary>
        /// Returns null, hiding the checkbox, unless the forecast_cycle_management flag is on, a
        /// forecast module is active and a saved schema is selected; it then returns the stored
        /// DisableCategoryUpdate, or false without a record.
        /// </summary>
        private bool? GetIsFreezeMode()
        {

            if (!Ctrl.AddinManager.HasFeatureFlag("forecast_cycle_management") || !IsForecastModuleActive())
                return null;


            if (_selectedSchema == null || _selectedSchema.Id <= 0)
                return null;

            var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            return dynamicRange != null && dynamicRange.DisableCategoryUpdate;
        }

        /// <summary>
        /// Same gating as GetIsFreezeMode; a null stored DisablePlanningMode counts as false.
        /// </summary>
        private bool? GetDisablePlanningMode()
        {

            if (!Ctrl.AddinManager.HasFeatureFlag("forecast_cycle_management") || !IsForecastModuleActive())
                return null;


            if (_selectedSchema == null || _selectedSchema.Id <= 0)
                return null;

            var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            return dynamicRange != null && (dynamicRange.DisablePlanningMode ?? false);
        }

        /// <summary>
        /// Null without a saved schema, context or document, and also null when the workbook has no
        /// storage record, which hides the forecast mode checkbox.
        /// </summary>
        private bool? GetForecastMode()
        {
            if (_selectedSchema == null || _selectedSchema.Id <= 0)
                return null;

            // Deliberately not gated on the forecast cycle management flag or an active forecast module.
            var context = CurrentContext();
            if (context == null || context.RunningApp?.Document == null)
                return null;

            var workbook = context.RunningApp.Document.AsWorkbook();
            var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
            return dynamicRange?.PreserveStaticValues;
        }

        /// <summary>
        /// Must mirror RegisterEvents handler for handler, or a destroyed control keeps receiving
        /// events.
        /// </summary>
        private void UnregisterEvents()
        {
            Ctrl.DynamicRangesData.DynamicRangeDeleted -= DynamicRangesData_DynamicRangeDeleted;
            Ctrl.DynamicRangesData.DynamicRangeAdded -= DynamicRangesData_DynamicRangeAdded;
            Ctrl.DynamicRangesData.DynamicRangeUpdated -= DynamicRangesData_DynamicRangeUpdated;
            Ctrl.DynamicRangeEventsSubscriber.AfterDataChange -= DynamicRangeEventsSubscriberOnAfterDataChange;
            Ctrl.DetachedObjectsEventsSubscriber.RepairCompleted -= DetachedObjectsEventsSubscriberOnRepairCompleted;
        }

        /// <summary>
        /// Subscribed only after the Model exists; see LoadAsync.
        /// </summary>
        private void RegisterEvents()
        {
            Ctrl.DynamicRangesData.DynamicRangeDeleted += DynamicRangesData_DynamicRangeDeleted;
            Ctrl.DynamicRangesData.DynamicRangeAdded += DynamicRangesData_DynamicRangeAdded;
            Ctrl.DynamicRangesData.DynamicRangeUpdated += DynamicRangesData_DynamicRangeUpdated;
            Ctrl.DynamicRangeEventsSubscriber.AfterDataChange += DynamicRangeEventsSubscriberOnAfterDataChange;
            Ctrl.DetachedObjectsEventsSubscriber.RepairCompleted += DetachedObjectsEventsSubscriberOnRepairCompleted;
        }

        /// <summary>
        /// After a repair, the list is rebuilt from the local data without a server call, keeping
        /// the current Model.
        /// </summary>
        private async Task DetachedObjectsEventsSubscriberOnRepairCompleted(ICallContext context)
        {
            await LoadControl(true, getFromServer: false);
        }

        /// <summary>
        /// Data changes reported for sheet ranges update the matching dropdown entries.
        /// </summary>
        private void DynamicRangeEventsSubscriberOnAfterDataChange(ICallContext context, List<DynamicRangeSchema> schemas)
        {
            UpdateSchemaInList(schemas);
        }

        /// <summary>
        /// Replaces dropdown entries in place for each changed schema, matching items by the
        /// hash-based id of the name. On a rename the old name is used, since the item still
        /// carries the old name's id. When selection updates are allowed, each matched schema is
        /// reselected, so with several matches the last one ends up selected.
        /// </summary>
        private void UpdateSchemaInList(List<DynamicRangeSchema> schemas, DynamicRangeSchemaUpdatedArgs args = null)
        {
            foreach (var schema in schemas)
            {
                schema?.DoDecode();

                bool renamed = args != null && !string.IsNullOrWhiteSpace(args.OldName);
                var name = renamed ? args.OldName : schema.Name;
                // Pairs each item with its position so the replacement keeps the item's place in
                // the list.
                var itemIndex = Model.DynamicRangeSelect.Items.Select((Item, Index) => new { Item, Index })
                        .FirstOrDefault(tuple => tuple.Item.Id == GetUniqueNameHashcodeBased(name));

                if (itemIndex != null)
                {
                    Model.DynamicRangeSelect.Items[itemIndex.Index] = new DynamicRangeCtrlItemModel(schema);
                    if (_shouldUpdateSelectedItem)
                    {
                        OnDynamicRangesSelectionChanged(schema);
                    }
                }
            }
        }
        private void DynamicRangesData_DynamicRangeUpdated(ICallContext context, DynamicRangeSchema schema, DynamicRangeSchemaUpdatedArgs args)
        {
            UpdateSchemaInList(new List<DynamicRangeSchema>() { schema }, args);
        }

        /// <summary>
        /// Appends the new schema's item, selects it, removes the placeholder if present, and then
        /// loads its ranges through the selection handler.
        /// </summary>
        private void DynamicRangesData_DynamicRangeAdded(ICallContext context, DynamicRangeSchema schema)
        {
            var newItem = new DynamicRangeCtrlItemModel(schema);
            Model.DynamicRangeSelect.Items.Add(newItem);
            Model.DynamicRangeSelect.SelectedId = newItem.Id;
            var defaultItem = Model.DynamicRangeSelect.Items.FirstOrDefault(item => item.Id == DynamicRangeItemsModel.Default.Id);
            if (defaultItem != null)
            {
                Model.DynamicRangeSelect.Items.Remove(defaultItem);
            }
            OnDynamicRangesSelectionChanged(schema);
        }

        private void DynamicRangesData_DynamicRangeDeleted(ICallContext context, DynamicRangeSchema schema)
        {
            // First try by name, then fall back to the last item with the schema ID
            var item = Model.DynamicRangeSelect.Items.FirstOrDefault(a => a.Id == GetUniqueNameHashcodeBased(schema?.Name));
            if (item == null)
            {
                item = Model.DynamicRangeSelect.Items.LastOrDefault(a => a.SchemaId == schema?.Id);
            }

            var selected = false;
            if (item != null)
            {
                // Records whether the removed item was the selected one before it is removed.
                selected = Model.DynamicRangeSelect.Items.FirstOrDefault(i => i.Id == Model.DynamicRangeSelect.SelectedId)?.Id == item.Id;
                Model.DynamicRangeSelect.Items.Remove(item);
                // An empty list gets the placeholder back and selects it. Otherwise, if the
                // removed item was selected, the last remaining item is selected; for example
                // deleting selected C from A, B, C selects B.
                if (!Model.DynamicRangeSelect.Items.Any())
                {
                    Model.DynamicRangeSelect.Items.Add(DynamicRangeItemsModel.Default);
                    OnDynamicRangesSelectionChanged(DynamicRangeItemsModel.Default.Id);
                }
                else if (selected)
                {
                    var newItem = Model.DynamicRangeSelect.Items.Last();
                    var itemId = Model.DynamicRangeSelect.SelectedId = newItem.Id;
                    OnDynamicRangesSelectionChanged(itemId);
                }
            }

            // Runs even when no matching item was found, so the button states follow the current
            // selection.
            EnableDisable(false);
        }


        /// <summary>
        /// Fetches schemas from the server, showing a busy message, or from local data when
        /// getFromServer is false, then fills the model. A null result, which GetSchemasFromServer
        /// returns after an error, leaves the model untouched and skips EnableDisable.
        /// </summary>
        private async Task LoadControl(bool reload, bool getFromServer = true)
        {
            DynamicRangesSchemas schemas;
            if (getFromServer)
            {
                schemas = await GetSchemasFromServer(CurrentContext(), "Loading dynamic ranges...").ConfigureAwait(false);
            }
            else
            {
                schemas = await GetSchemas(CurrentContext(), false);
            }

            if (schemas != null)
            {
                try
                {
                    LoadModel(schemas, reload);
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "Invoke->Update schemas");
                }
                finally
                {
                    EnableDisable(false);
                }

            }
        }

        /// <summary>
        /// Begins and ends the busy operation only when a message is given, so the two stay paired.
        /// Exceptions are logged and return null. The context's token source is disposed when the
        /// try block exits.
        /// </summary>
        private async Task<DynamicRangesSchemas> GetSchemasFromServer(CallContext callContext, string userMessage = null)
        {
            bool hasUserMessage = !string.IsNullOrWhiteSpace(userMessage);
            try
            {
                using var cts = callContext.Cts;
                LogHelper.Info("GetSchemasFromServer");
                if (hasUserMessage)
                {
                    await Ctrl.UI.BeginOperation(true, true, callContext.Cts, userMessage ?? "").ConfigureAwait(false);
                    await Ctrl.UI.SynchronizationContext;
                }

                return await GetSchemas(callContext, true);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, nameof(GetSchemasFromServer));
                return null;
            }
            finally
            {
                if (hasUserMessage)
                    callContext.UI.EndOperation();
            }
        }

        /// <summary>
        /// Thin wrapper that asks the data layer for schemas, from the server when goToServer is
        /// true, and then resumes on the UI context.
        /// </summary>
        private async Task<DynamicRangesSchemas> GetSchemas(CallContext callContext, bool goToServer)
        {
            var result = await Ctrl.DynamicRangesData.GetSchemas(callContext, false, goToServer).ConfigureAwait(false);
            await Ctrl.UI.SynchronizationContext;
            return result;
        }

        /// <summary>
        /// With reload false, builds a new Model with the Done and planning buttons disabled and
        /// the placeholder item first. With reload true, it keeps the Model, clears its items and
        /// adds no placeholder. Items are sorted by name. SelectedId becomes the current schema's
        /// hashed name, or the placeholder id when no schema is selected.
        /// </summary>
        private void LoadModel(DynamicRangesSchemas schemas, bool reload)
        {
            if (!reload)
            {
                Model = new DynamicRangeHtmlModel
                {
                    DynamicRangeSelect = new DynamicRangeItemsModel(),
                    UserInfo = new WebFormUserInfoCtrlModel
                    {
                        Level = "error",
                        Visible = false
                    },
                };
                Model.BtnDone.Enabled = false;
                Model.BtnPlanningMode.Enabled = false;
            }
            else
            {
                Model.DynamicRangeSelect.Items.Clear();
            }

            var ordered = schemas.Select((DynamicRangeSchema dt) => new DynamicRangeCtrlItemModel(dt)).OrderBy(item => item.Name);
            if (!reload)
            {
                Model.DynamicRangeSelect.Items.Add(DynamicRangeItemsModel.Default);
            }
            if (ordered.Any())
            {
                Model.DynamicRangeSelect.Items.AddRange(ordered);
            }

            Model.DynamicRangeSelect.SelectedId = GetUniqueNameHashcodeBased(_selectedSchema?.Name) ?? DynamicRangeItemsModel.Default.Id;
            LogHelper.Info($"LoadModel: schemasIn={schemas.Count} reload={reload} Items.Count={Model.DynamicRangeSelect.Items.Count}");
        }

        /// <summary>
        /// Hands the current list and formula range fields to the data layer together with the
        /// schema.
        /// </summary>
        private async Task CreateDynamicRange(ICallContext context, DynamicRangeSchema dynamicRangeSchema)
        {
            await Ctrl.DynamicRangesData.CreateDynamicRange(context, dynamicRangeSchema, _listRange, _formulaRange);
        }

        /// <summary>
        /// Recomputes all enabled flags, the validation message and the planning button state, then
        /// pushes the model. The work is handed to SafeBeginInvoke as a lambda, and exceptions
        /// inside it are logged.
        /// </summary>
        protected void EnableDisable(bool isLoading)
        {
            SafeBeginInvoke(()=> 
            {
                try
                {
                _isLoading = isLoading;
                bool isRangeSelectionActive = _rangeSelectorDlg?.Visible ?? false;
                // With no schema selected, the range and field texts are blanked.
                if (_selectedSchema == null)
                {
                    Model.ListRangeInput.Text = string.Empty;
                    Model.FormulaRangeInput.Text = string.Empty;
                    Model.FieldSelectorInput.Text = string.Empty;
                }
                // Schema-dependent controls need all three conditions: not loading, a schema
                // selected and no picker visible.
                Model.RenameBtn.Enabled = Model.ListRangeBtn.Enabled =  Model.FormulaRangeInput.Enabled = !_isLoading && _selectedSchema != null && !isRangeSelectionActive;
                Model.ListRangeInput.Enabled = Model.ListRangeInput.Enabled = Model.FormulaRangeInput.Enabled = !_isLoading && _selectedSchema != null && !isRangeSelectionActive;

                Model.DeleteBtn.Enabled = Model.FormulaRangeInput.Enabled = !_isLoading && _selectedSchema != null && !isRangeSelectionActive;
                Model.ListRangeInput.Enabled = !_isLoading && _selectedSchema != null && !isRangeSelectionActive;

                Model.ListRangeBtn.Enabled = Model.FormulaRangeInput.Enabled = !_isLoading && _selectedSchema != null && !isRangeSelectionActive;
                Model.ListRangeInput.Enabled = !_isLoading && _selectedSchema != null && !isRangeSelectionActive;

                // The dropdown needs only the absence of loading and of a visible picker, so
                // another schema can be chosen when none is selected.
                Model.DynamicRangeSelect.Enabled = !_isLoading && !isRangeSelectionActive;
                Model.FieldSelectorBtn.Enabled = !_isLoading && _selectedSchema != null && !isRangeSelectionActive;

                // The first validation error is shown in the info banner; success hides it.
                var isValidModel = IsValid(Model);
                if (isValidModel == ValidationResult.Success)
                {
                    Model.UserInfo.Text = string.Empty;
                    Model.UserInfo.Visible = false;
                }
                else
                {
                    Model.UserInfo.Text = isValidModel.ErrorMessage;
                    Model.UserInfo.Visible = true;
                }

                var dynamicRangeActive = IsDynamicRangeActive();
                Model.BtnDone.Enabled = dynamicRangeActive && isValidModel == ValidationResult.Success;
                // Enabled only with an active forecast module, planning mode not disabled in
                // storage, and no reporting currency; visibility depends only on the feature flag.
                Model.BtnPlanningMode.Enabled = IsForecastModuleActive() && !IsDisabledPlanningMode() && !IsReportingCurrencyActive();
                Model.BtnPlanningMode.Visible = Ctrl.AddinManager.HasFeatureFlag("forecast_cycle_management");

                Update(Model);
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, "EnableDisable->Invoke");
            }
            });
        }

        /// <summary>
        /// Runs the column, row and overlap checks in that order and returns the first failure; the
        /// model argument is not read.
        /// </summary>
        public ValidationResult IsValid(DynamicRangeHtmlModel model)
        {

            // Step 1: Validate columns in list range against DynamicRange fields.
            var validateColumns = ValidateColumns();
            if (validateColumns != ValidationResult.Success)
            {
                return validateColumns;
            }

            // Step 2: Validate rows count in list range matches the formula range.
            var validateRows = ValidateRows();
            if (validateRows != ValidationResult.Success)
            {
                return validateRows;
            }

            // Step 3: Validate list range and formula range do not overlap.
            var validateOverlappingColumns = ValidateOverlappingColumns();
            if (validateOverlappingColumns != ValidationResult.Success)
            {
                return validateOverlappingColumns;
            }

            return ValidationResult.Success;
        }

        /// <summary>
        /// Passes when there is no formula range or the row counts match; for example a 20-row list
        /// range with a 19-row formula range fails.
        /// </summary>
        private ValidationResult ValidateRows()
        {
            int formulaCount = _formulaRange?.Range.Rows?.Count ?? 0;
            int listRangeCount = _listRange?.Range?.Rows?.Count ?? 0;
            if (formulaCount == listRangeCount || formulaCount == 0)
                return ValidationResult.Success;
            return new ValidationResult(Ctrl.RM.GetString("ValidateRowsMessage"));
        }
        /// <summary>
        /// Passes when either range is missing or has no columns. Otherwise Excel's Intersect
        /// decides: list A1:D20 with formula E1:P20 passes, while formula D1:P20 shares D1:D20 and
        /// fails.
        /// </summary>
        private ValidationResult ValidateOverlappingColumns()
        {
            if (_formulaRange?.Range == null || _listRange?.Range == null)
                return ValidationResult.Success;
            int formulaCount = _formulaRange.Range.Columns?.Count ?? 0;
            int listRangeCount = _listRange.Range.Columns?.Count ?? 0;
            if (formulaCount == 0 || listRangeCount == 0)
                return ValidationResult.Success;
            var app = (Excel._Application)_formulaRange.Range.Application;
            var intersection = app.Intersect(_formulaRange.Range, _listRange.Range);
            if (intersection != null)
                return new ValidationResult(Ctrl.RM.GetString("ValidateOverlappingColumnsMessage"));
            return ValidationResult.Success;
        }

        /// <summary>
        /// Passes when the schema has no fields or the list range width equals the field count; for
        /// example 5 fields against a 4-column list range fails.
        /// </summary>
        private ValidationResult ValidateColumns()
        {
            int fieldListCount = _selectedSchema?.Fields?.Count ?? 0;
            int listRangeCount = _listRange?.Range?.Columns?.Count ?? 0;
            if (fieldListCount == listRangeCount || fieldListCount == 0)
                return ValidationResult.Success;
            return new ValidationResult(Ctrl.RM.GetString("ValidateColumnsMessage"));
        }

        /// <summary>
        /// False while loading or while the range picker is visible; otherwise depends on the
        /// selected schema.
        /// </summary>
        public bool IsDynamicRangeActive()
        {
            if (_isLoading)
                return false;

            bool isRangeSelectionActive = _rangeSelectorDlg?.Visible ?? false;
            if (isRangeSelectionActive)
                return false;

            return IsSchemaActive();
        }

        /// <summary>
        /// A schema counts as active only if it is saved, meaning its Id is positive, and has at
        /// least one field.
        /// </summary>
        private bool IsSchemaActive()
        {
            if (_selectedSchema == null)
                return false;

            if (_selectedSchema.Id <= 0)
                return false;

            return _selectedSchema.Fields.IsNullOrEmpty() == false;
        }

        /// <summary>
        /// True when a formula range exists and the file's scenario is exactly "Forecast" or
        /// "Budget" using case-sensitive comparison; exceptions give false.
        /// </summary>
        private bool IsForecastModuleActive()
        {
            try
            {
                CallContext currentContext = CurrentContext();
                string scenario = currentContext.File.GetScenario();
                var isActive = _formulaRange is not null
                       && (scenario == "Forecast" || scenario == "Budget");
                return isActive;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(IsForecastModuleActive)}");
                return false;
            }
        }

        /// <summary>
        /// Reads DisablePlanningMode from workbook storage; a missing record, a null value or an
        /// exception such as having no selected schema gives false.
        /// </summary>
        private bool IsDisabledPlanningMode()
        {
            try
            {
                var workbook = CurrentContext().RunningApp.Document.AsWorkbook();
                var dynamicRange = Ctrl.DataStorage.GetDynamicRange(workbook, _selectedSchema.Id);
                return dynamicRange?.DisablePlanningMode ?? false;
            }
            catch (Exception ex)
            {
                ExceptionUtils.LogExceptionError(ex, $"{GetType().Name}.{nameof(IsDisabledPlanningMode)}");
                return false;
            }
        }


        private bool IsForecastModuleValid()
        {
            if (_selectedSchema?.ForecastModuleSchema == null)
                return false;

            return IsForecastModuleActive();
        }



        /// <summary>
        /// Resets the selection Helper
        /// </summary>
        /// <param name="resetSelection">true will reset the selection also (list & formula)</param>
        private void ResetSelectionHelper(bool resetSelection = false)
        {
            // The helper field is closed but not cleared; the next InitSelectorForControl replaces
            // it. Every call in this class uses the default, so the ranges are kept.
            SelectionHelpers.SafeClose(_selectionHelper);
            if (resetSelection)
            {
                _listRange = null;
                _formulaRange = null;
            }
        }

        /// <summary>
        /// Memoizes the hash-based unique name for each schema name so the same name yields the
        /// same dropdown id on every call; entries are never removed.
        /// </summary>
        private readonly Dictionary<string, string> _nameToUniqueNameMap = new Dictionary<string, string>();

        /// <summary>
        /// Null or whitespace names are returned unchanged and are not stored.
        /// </summary>
        private string GetUniqueNameHashcodeBased(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return name;

            if (!_nameToUniqueNameMap.ContainsKey(name))
                _nameToUniqueNameMap[name] = StringUtils.NewUniqueNameHashcodeBased(name);

            return _nameToUniqueNameMap[name];
        }

        /// <summary>
        /// Schemas the data layer holds for the current file; no server call is made here.
        /// </summary>
        private DynamicRangesSchemas GetAllSchemas()
        {
            return Ctrl.DynamicRangesData.For(File);
        }

        /// <summary>
        /// Shows the stored addresses, or empty text when a range is not set.
        /// </summary>
        private void UpdateAddresses()
        {
            Model.ListRangeInput.Text = _listRange?.Address ?? string.Empty;
            Model.FormulaRangeInput.Text = _formulaRange?.Address ?? string.Empty;
        }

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.staticPictureBox = new System.Windows.Forms.PictureBox();
            this.webView = new AddinUI.AddinWebView2();
            ((System.ComponentModel.ISupportInitialize)(this.staticPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).BeginInit();
            this.SuspendLayout();
            // 
            // staticPictureBox
            // 
            this.staticPictureBox.Location = new System.Drawing.Point(0, 0);
            this.staticPictureBox.Name = "staticPictureBox";
            this.staticPictureBox.Size = new System.Drawing.Size(100, 50);
            this.staticPictureBox.TabIndex = 0;
            this.staticPictureBox.TabStop = false;
            // 
            // webView
            // 
            this.webView.AllowExternalDrop = true;
            this.webView.CreationProperties = null;
            this.webView.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView.Location = new System.Drawing.Point(0, 0);
            this.webView.Name = "webView";
            this.webView.Size = new System.Drawing.Size(305, 322);
            this.webView.TabIndex = 1;
            this.webView.ZoomFactor = 1D;
            // 
            // DynamicRangesHtmlControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.staticPictureBox);
            this.Controls.Add(this.webView);
            this.Name = "DynamicRangesHtmlControl";
            this.Size = new System.Drawing.Size(288, 322);
            ((System.ComponentModel.ISupportInitialize)(this.staticPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.webView)).EndInit();
            this.ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.PictureBox staticPictureBox;
        private AddinUI.AddinWebView2 webView;

        #endregion
    }
}

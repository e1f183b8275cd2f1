/*
 * Errors pane that mirrors the DataErrorsAPI store for its own file. Once loaded, it subscribes to
 * the store's add, remove and clear events and rebuilds the whole list on each one. A double-click
 * can jump to the error's cell and then run the errors handler, after which the list is rebuilt.
 */
using AddinExcelMenu.MenuHandlers.Errors.Abstracts;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models.Errors;
using AddinMenu.MenuHandlers;
using DotNetUtils;
using ExcelExtensions;
using System;
using System.Linq;
using System.Windows.Forms;

namespace AddinExcelMenu.MenuHandlers.Errors
{
    /// <summary>
    /// Content of the errors pane: lists the errors stored for its file with the selected one's help text;
    /// a double-click selects the error's cell when its handler is selectable, and runs its resolver when it can resolve.
    /// </summary>
    public class ErrorsUserControl : PaneBaseUserControl
    {
        private readonly IErrorsHandler _errorsHandler;
        private readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        private readonly Label _help = new Label { Dock = DockStyle.Bottom, Height = 60 };
        /// <summary>
        /// Guards against subscribing twice and lets unregistering run only after a successful
        /// register.
        /// </summary>
        private bool _registered;

        public ErrorsUserControl(IErrorsHandler errorsHandler)
        {
            _errorsHandler = errorsHandler;
            _list.Columns.Add("Error", 160);
            _list.Columns.Add("Location", 120);
            _list.Columns.Add("Info", 240);
            _list.DoubleClick += List_DoubleClick;
            // The help line comes from the selected error's resolver; no selection or no resolver
            // leaves it empty.
            _list.SelectedIndexChanged += (s, e) => _help.Text = Selected is DataError err ? err.Resolver?.HelpString(err) : "";
            Controls.Add(_list);
            Controls.Add(_help);
            Load += (s, e) => { RegisterToErrorsChanges(); ShowErrors(); };
        }

        public void OnAfterRefresh(ICallContext context)
        {
            ShowErrors();
        }

        public void RegisterToErrorsChanges()
        {
            // Without the API nothing is subscribed and _registered stays false, so a later call
            // can still register.
            if (_registered || Ctrl?.DataErrorsAPI == null)
                return;
            Ctrl.DataErrorsAPI.OnAddedError += DataErrors_Changed;
            Ctrl.DataErrorsAPI.OnRemoveError += DataErrors_Changed;
            Ctrl.DataErrorsAPI.OnFileClearErrors += DataErrors_Cleared;
            _registered = true;
        }

        public void UnregisterFromErrorChanges()
        {
            if (!_registered)
                return;
            Ctrl.DataErrorsAPI.OnAddedError -= DataErrors_Changed;
            Ctrl.DataErrorsAPI.OnRemoveError -= DataErrors_Changed;
            Ctrl.DataErrorsAPI.OnFileClearErrors -= DataErrors_Cleared;
            _registered = false;
        }

        /// <summary>
        /// On an add or a remove, the changed set is ignored and the file's list is rebuilt from
        /// the store.
        /// </summary>
        private void DataErrors_Changed(string file, DataErrors errors) => DataErrors_Cleared(file);

        private void DataErrors_Cleared(string file)
        {
            // Events for other files are ignored.
            if (file != File)
                return;
            // Events raised off the UI thread are posted to it with BeginInvoke; otherwise the
            // list is rebuilt at once.
            if (InvokeRequired && IsHandleCreated)
                BeginInvoke((Action)ShowErrors);
            else
                ShowErrors();
        }

        private void ShowErrors()
        {
            var errors = Ctrl?.DataErrorsAPI?.Get(File);
            _list.BeginUpdate();
            _list.Items.Clear();
            // A missing store, or no errors for the file, yields an empty list.
            foreach (var err in errors?.Values ?? Enumerable.Empty<DataError>())
            {
                _list.Items.Add(new ListViewItem(new[] { err.DataErrorType.ToString(), err.Location, err.ErrorInfo }) { Tag = err });
            }
            _list.EndUpdate();
            // Rebuilding drops the selection, so the old selection's help text is cleared.
            _help.Text = "";
        }

        /// <summary>
        /// MultiSelect is off, so this is the one selected error, or null.
        /// </summary>
        private DataError Selected => _list.SelectedItems.Cast<ListViewItem>().FirstOrDefault()?.Tag as DataError;

        private async void List_DoubleClick(object sender, EventArgs e)
        {
            if (!(Selected is DataError err) || err.Resolver == null)
                return;
            // Jumping to the cell needs a selectable resolver, a non-blank address and a sheet
            // found by name; the resolving step below does not depend on it.
            if (err.Resolver.IsSelectable && !err.Address.IsNullOrWhiteSpace() && CurrentRunningApp.Document.AsWorkbook().GetSheet(err.Sheet) is Microsoft.Office.Interop.Excel.Worksheet sheet)
            {
                sheet.Activate();
                sheet.Range[err.Address].Select();
            }
            if (!err.Resolver.CanTryResolve(err))
                return;
            await _errorsHandler.DoMissingFunctionsOperation(CurrentContext(), err);
            // Reloads the list once the handler finishes.
            ShowErrors();
        }
    }
}

/*
 * Adapts a running PowerPoint instance to IRunningAppContextArgs: App and Document are kept as
 * plain objects and cast to the PowerPoint Application and Presentation on each call. Custom
 * document properties are read, written and deleted on the application's active presentation
 * through DocumentExtensions, while Save and SaveAs act on Document, so the two can reach
 * different presentations if Document is not the active one. Saving, window lookup and the save-as
 * dialog log failures and return false or null; the property methods let cast and COM errors reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Talvezo.DotNet.WinUtils.WinForms;
using ExcelExtensions.Facade;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;
using AddinInterfaces.Interfaces;
using DotNetUtils;

using WindowWrapper = Talvezo.DotNet.WinUtils.WinForms.WindowWrapper;

namespace AddinAPI.RunningAppContexts
{
    public class PowerPointRunningAppContextArgs : IRunningAppContextArgs
    {
        public void UpdateFileName(string file)
        {
            File = file;
        }

        public void SetCustomProperties(Dictionary<string, string> propVal)
        {
            // App must hold a PowerPoint Application with an active presentation; otherwise the
            // cast or the property access throws to the caller.
            var app = (Application)App;
            DocumentExtensions.WriteDocumentProperty(app.ActivePresentation.CustomDocumentProperties, propVal);
        }

        public void RemoveCustomProperties(List<string> propVal)
        {
            var app = (Application)App;
            DocumentExtensions.DeleteDocumentProperties(app.ActivePresentation.CustomDocumentProperties, propVal);
        }

        public bool SaveToPdf(string fullPath)
        {
            return false;
        }

        public object Slide { get; set; }

        public void EnableEvents(bool enable)
        {
        }

        public void EnableScreenUpdating(bool enable)
        {
        }

        public object GetSaveAsFilename(string fileName)
        {
            // Show returns -1 when the user confirms the Office save-as dialog, and SelectedItems
            // is 1-based, so Item(1) is the single chosen path; cancelling gives null. The
            // fileName argument is not used to prefill the dialog.
            FileDialog saveDialog = ((Application)App).FileDialog[MsoFileDialogType.msoFileDialogSaveAs];
            saveDialog.Title = "Save as...";
            saveDialog.AllowMultiSelect = false;

            if (saveDialog.Show() == -1)
            {
                return (saveDialog.SelectedItems.Item(1));
            }
            return null;
        }

        public WindowWrapper ActiveWin32Window()
        {
            try
            {
                var app = (Application)App;
                // HWND is the PowerPoint window handle; a missing or non-PowerPoint App ends in
                // the catch, is logged as a warning and yields null.
                return new WindowWrapper(new IntPtr(app.HWND));
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"{nameof(ActiveWin32Window)}");
            }
            return null;
        }

        public IExcelAppFacade GetExcelAppFacade()
        {
            return null;
        }

        public bool Save()
        {
            try
            {
                var presentation = Document.AsPresentation();
                // Saved is cleared first so the presentation is flagged as changed before Save
                // runs; any failure is logged and reported as false.
                presentation.Saved = MsoTriState.msoFalse;
                presentation.Save();
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(Save)}");
            }

            return false;
        }

        public bool SaveAs(string fullPath)
        {
            try
            {
                var presentation = Document.AsPresentation();
                presentation.Saved = MsoTriState.msoFalse;
                presentation.SaveAs(fullPath, PpSaveAsFileType.ppSaveAsDefault);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionError($"{nameof(SaveAs)}");
            }

            return false;
        }

        public string GetPropertyValue(string name)
        {
            var app = (Application)App;
            var customDocProps = app.ActivePresentation.CustomDocumentProperties;
            string val = DocumentExtensions.ReadDocumentProperty(customDocProps, name);
            return val;
        }

        public object App { get; set; }
        public object Document { get; set; }
        public string File { get; set; }
        public object Sh { get; set; }
        public object Cell { get; set; }
    }
}

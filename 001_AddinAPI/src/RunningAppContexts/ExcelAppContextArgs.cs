/*
 * Wraps an Excel application and workbook for a running-app context. App returns the object passed
 * to the constructor, or Excel-DNA's current Application when none was passed. Document methods
 * convert Document to a workbook before they act. Save, SaveAs and SaveToPdf log any error and
 * return false. The event and screen-updating toggles log a warning and never throw.
 */
using System;
using System.Collections.Generic;
using ExcelExtensions;
using ExcelExtensions.Facade;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils.WinForms;
using Microsoft.Office.Interop.Excel;
using System.IO;
using ExcelDna.Integration;

using WindowWrapper = Talvezo.DotNet.WinUtils.WinForms.WindowWrapper;

namespace AddinAPI.RunningAppContexts
{
    public class ExcelAppContextArgs : IRunningAppContextArgs
    {
        /// <summary>
        /// When this is non-null, App returns it and never reads ExcelDnaUtil.Application.
        /// </summary>
        object _appOverride;
        public ExcelAppContextArgs(object appObjectOverride) { 
            _appOverride = appObjectOverride;
        }
        public object Cell { get; set; }
        public object App
        {
            get
            {
                // Any exception while getting the application is swallowed, so App yields null
                // instead of throwing.
                try
                {
                    if (_appOverride != null)
                    {
                        return _appOverride;
                    }

                    return ExcelDnaUtil.Application;
                }
                catch (Exception)
                {

                }
                return null;
            }
        }
        public object Document { get; set; }
        /// <summary>
        /// A new facade is built on every call from whatever App currently returns.
        /// </summary>
        public IExcelAppFacade GetExcelAppFacade() => new ExcelAppFacade(App.AsExcelApp());
        public object Sh { get; set; }
        public object Presentation { get; set; }
        public object Slide { get; set; }

        public string File { get; set; }
        /// <summary>
        /// Only records the new path; nothing on disk or in the workbook changes.
        /// </summary>
        public void UpdateFileName(string file)
        {
            this.File = file;
        }

        public void SetCustomProperties(Dictionary<string, string> propVal)
        {
            // Writes every key/value pair from the dictionary into the workbook's custom document
            // properties.
            DocumentExtensions.WriteDocumentProperty(Document.AsWorkbook().CustomDocumentProperties, propVal);
        }

        public void RemoveCustomProperties(List<string> propVal)
        {
            DocumentExtensions.DeleteDocumentProperties(Document.AsWorkbook().CustomDocumentProperties, propVal);
        }

        public void EnableEvents(bool enable)
        {
            try
            {
                App.AsExcelApp().SafeEnableEventsAndParams(enable);
            }
            catch (Exception ex) { ex.LogExceptionWarn($"EnableEventsAndScreenUpdating -> param={enable}"); }
        }
        public void EnableScreenUpdating(bool enable)
        {
            try
            {
                App.AsExcelApp().SafeEnableScreenUpdating(enable);
            }
            catch (Exception ex) { ex.LogExceptionWarn($"EnableScreenUpdating -> param={enable}"); }
        }
        public object GetSaveAsFilename(string fileName)
        {
            var xlApp = (Microsoft.Office.Interop.Excel.Application)App;
            // The filter string pairs each description with its pattern, offering .xlsx and .xlsm.
            // Excel returns the chosen path, or False if the dialog is cancelled.
            return xlApp.GetSaveAsFilename(fileName, "Excel Workbook (*.xlsx), *.xlsx,Excel Macro-Enabled Workbook (*.xlsm), *.xlsm", System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
        }       

        public WindowWrapper ActiveWin32Window()
        {
            try
            {
                var xlApp = (Microsoft.Office.Interop.Excel.Application)App;
                // Hwnd is Excel's main window handle. Any failure, including a null App, returns
                // null.
                return new WindowWrapper(new IntPtr(xlApp.Hwnd));
            }
            catch (Exception)
            {

            }
            return null;
        }

        public bool Save()
        {
            try
            {
                Document.AsWorkbook().Save();
                return true;
            }
            catch (Exception ex) { ex.LogExceptionError(); }
            return false;
        }

        public bool SaveToPdf(string target)
        {
            try
            {
                // The eighth argument, false, is OpenAfterPublish, so the PDF is not opened after
                // export; the other options keep Excel's defaults.
                Document.AsWorkbook().ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, target, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, Type.Missing);
                return true;
            }
            catch (Exception ex) { ex.LogExceptionError(); }
            return false;
        }
        public bool SaveAs(string fullPath)
        {
            try
            {
                // xlNoChange keeps the workbook's access mode; every other SaveAs option is left
                // missing.
                Document.AsWorkbook().SaveAs(fullPath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                return true;
            }
            catch (Exception ex) { ex.LogExceptionError(); }
            return false;
        }
        /// <summary>
        /// Reads a single custom document property by name from the workbook.
        /// </summary>
        public string GetPropertyValue(string name)  => DocumentExtensions.ReadDocumentProperty(Document.AsWorkbook().CustomDocumentProperties, name);        
    }
}

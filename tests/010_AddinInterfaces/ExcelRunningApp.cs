using System.Collections.Generic;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using ExcelExtensions.Facade;
using Microsoft.Office.Interop.Excel;
using Talvezo.DotNet.WinUtils.WinForms;

namespace Tests.AddinInterfaces
{
    /// <summary>
    /// The host objects of a call on the Office stand-in's Excel: a new workbook and its first sheet.
    /// </summary>
    internal class ExcelRunningApp : IRunningAppContextArgs
    {
        public ExcelRunningApp()
        {
            var app = new ApplicationClass();
            App = app;
            var wb = app.Workbooks.Add();
            Document = wb;
            Sh = wb.Worksheets[1];
            File = "a.xlsx";
        }

        public Worksheet Sheet => (Worksheet)Sh;
        public ICallContext Context() => new CallContext(new ManagedFileServerData(null), null) { RunningApp = this };

        public object Cell { get; set; }
        public object App { get; }
        public object Document { get; set; }
        public object Sh { get; set; }
        public object Slide { get; set; }
        public string File { get; set; }
        public void UpdateFileName(string file) => File = file;
        public void SetCustomProperties(Dictionary<string, string> propVal) { }
        public void RemoveCustomProperties(List<string> propVal) { }
        public void EnableEvents(bool enable) { }
        public void EnableScreenUpdating(bool enable) { }
        public object GetSaveAsFilename(string fileName) => fileName;
        public WindowWrapper ActiveWin32Window() => null;
        public bool Save() => true;
        public bool SaveToPdf(string target) => false;
        public bool SaveAs(string fullPath) => true;
        public string GetPropertyValue(string name) => null;
        public IExcelAppFacade GetExcelAppFacade() => null;
    }
}

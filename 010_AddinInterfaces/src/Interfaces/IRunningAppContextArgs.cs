using System.Collections.Generic;
using ExcelExtensions.Facade;
using Talvezo.DotNet.WinUtils.WinForms;

namespace AddinInterfaces.Interfaces
{
    /// <summary>
    /// The host objects of one call (application, document, sheet, cell) and the host actions
    /// the add-in needs on them.
    /// </summary>
    public interface IRunningAppContextArgs
    {
        object Cell { get; set; }
        object App { get; }
        object Document { get; set; }
        object Sh { get; set; }
        object Slide { get; set; }
        string File { get; set; }
        void UpdateFileName(string file);
        void SetCustomProperties(Dictionary<string, string> propVal);
        void RemoveCustomProperties(List<string> propVal);
        void EnableEvents(bool enable);
        void EnableScreenUpdating(bool enable);
        object GetSaveAsFilename(string fileName);
        WindowWrapper ActiveWin32Window();
        bool Save();
        bool SaveToPdf(string target);
        bool SaveAs(string fullPath);
        string GetPropertyValue(string name);
        IExcelAppFacade GetExcelAppFacade();
    }
}

using AddinInterfaces.Models.Connect;
using ExcelExtensions;

namespace AddinInterfaces.Models
{
    /// <summary>
    /// What a publish of a range or chart to a dashboard needs: the object and its sheet, the
    /// widget name and dashboard, the filebox to create for an unconnected file, the texts of
    /// the progress dialog and whether errors and the copy message reach the user.
    /// </summary>
    public class PublishRangeParams
    {
        public string WidgetName { get; set; }
        public ISelectedObject SelectedObject { get; set; }
        public string SheetName { get; set; }
        public int? DashboardId { get; set; }
        public FileBoxParams NewFileBoxParams { get; set; }
        public string BeginOperationText { get; set; }
        public string UploadingFileText { get; set; }
        public string GenerateLinkText { get; set; }
        public bool ShowCopyMessage { get; set; }
        public bool ShowErrorsToTheUser { get; set; } = true;
        public bool UploadBeforeWidget { get; set; }
        public bool UploadAlreadySucceeded { get; set; }
        /// <summary>The range is a drawn table widget's data; it is published as a <see cref="Talvezo.DotNet.Models.PublishItems.TableDataRange"/>.</summary>
        public bool IsTableWidget { get; set; }
    }
}

namespace AddinInterfaces.Models.Connect
{
    /// <summary>The filebox to create when a publish connects a file that has none: its name and parent.</summary>
    public class FileBoxParams
    {
        public string FileBoxName { get; set; }
        public int? FileBoxParent { get; set; }
    }
}

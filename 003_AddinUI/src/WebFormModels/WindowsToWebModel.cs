using System.Collections.Generic;

namespace AddinUI.WebFormModels
{
    /// <summary>
    /// Message the add-in sends to the page's fromWindows; MessageType is one of WindowsToWebTypes.
    /// </summary>
    public class WindowsToWebModel
    {
        public string MessageType { get; set; }
        public object Data { get; set; }
    }

    public static class WindowsToWebTypes
    {
        public const string LOAD = "load";
        public const string UPDATE = "update";
        public const string ENABLE_DISABLE = "enable_disable";
    }

    /// <summary>
    /// Page part name to its enabled state.
    /// </summary>
    public class WindowsToWebEnableDisableData : Dictionary<string, object>
    {
    }
}

using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the embedded ranges reminder.</summary>
    public class ReminderEmbeddedRangeResultModel : WidgetExternalInfo
    {
        /// <summary>The user keeps the reminder for the next files.</summary>
        [DataMember(Name = "showAgain")]
        public bool ShowAgain { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;
using AddinInterfaces.Models;

namespace AddinInterfaces.Models.Electron.EmbeddedRange
{
    /// <summary>The desktop app's reply from the embedded ranges management.</summary>
    public class EmbeddedItemsManagementResultModel : WidgetExternalInfo
    {
        [DataMember(Name = "commands")]
        public List<EmbeddedItemCommand> Commands { get; set; }
    }
}

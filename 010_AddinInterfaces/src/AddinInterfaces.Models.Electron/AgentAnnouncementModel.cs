using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The command asking the desktop app to show the agent announcement; it carries only the command id.</summary>
    [DataContract]
    public class AgentAnnouncementModel : ElectronModel
    {
        public AgentAnnouncementModel(string guid) : base(guid) { }
    }
}

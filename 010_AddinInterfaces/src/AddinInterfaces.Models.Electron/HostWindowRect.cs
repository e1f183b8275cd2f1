using System.Runtime.Serialization;

namespace AddinInterfaces.Models.Electron
{
    /// <summary>The host window's on-screen bounds, handed to a desktop-app window so it opens over the host.</summary>
    [DataContract]
    public class HostWindowRect
    {
        [DataMember(Name = "left")]
        public int Left { get; set; }

        [DataMember(Name = "top")]
        public int Top { get; set; }

        [DataMember(Name = "width")]
        public int Width { get; set; }

        [DataMember(Name = "height")]
        public int Height { get; set; }
    }
}

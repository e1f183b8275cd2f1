using System.Drawing;

namespace AddinAPI.Properties
{
    /// <summary>
    /// The images of the function error dialog. The images are missing: each is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Error_128x128 => new Bitmap(1, 1);
    }
}

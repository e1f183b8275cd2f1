using System.Drawing;

namespace AddinUI.Properties
{
    /// <summary>
    /// Button backgrounds of the styled dialogs. The images are missing: each is a blank placeholder.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap button_normal => Blank();
        internal static Bitmap button_over => Blank();
        internal static Bitmap button_clicked => Blank();
        internal static Bitmap button_disabled => Blank();

        private static Bitmap Blank() => new Bitmap(1, 1);
    }
}

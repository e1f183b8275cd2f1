/*
 * Holds two message-name strings, tagsChanged and updateState, as static fields.
 */
namespace AddinInterfaces.Models.Electron
{
    public static class ElectronAppCloseRead
    {
        public static string TAGS_CHANGED = "tagsChanged";
        public static string UPDATE_STATE = "updateState";
    }
}

/*
 * Tells whether a user action from an external app names a context: the action must not be null
 * and its ContextId must be above zero.
 */
using DotNetUtils;
using Newtonsoft.Json;
using SyncInterfaces.Interfaces;
using SyncInterfaces.Models;

namespace AddinInterfaces.Models
{
    public static class ExternalAppUserActionExtension
    {
        public static bool IsValidContext(this WidgetExternalInfo userAction)
        {
            return userAction != null && userAction.ContextId > 0;
        }
    }
}

/*
 * Abstract base for HTML publish handlers that are always enabled.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using DotNetUtils;

namespace AddinMenu.MenuHandlers.Publish
{
    public abstract class HtmlPublishBase : MenuHandlerBase
    {
        /// <summary>
        /// Calls GetPublishItems with false and blocks on its Result.
        /// </summary>
        protected PublishItems GetObjects(ICallContext context) => Ctrl.PublishObjectData.GetPublishItems(context, false).Result;

        public override bool IsEnabled(ICallContext context) => true;
    }
}

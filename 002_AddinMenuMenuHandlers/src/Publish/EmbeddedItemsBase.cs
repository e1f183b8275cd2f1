using AddinInterfaces.Interfaces;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Publish
{
    public abstract class EmbeddedItemsBase : MenuHandlerBase
    {
        /// <summary>
        /// Action performed is handled by the various classes that inherit from EmbeddedItemsBase
        /// </summary>
        public override Task Do(ICallContext context)
        {
            // Derived entries supply the real action.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Images are handled by the various classes that inherit from EmbeddedItemsBase
        /// </summary>
		public override Bitmap GetBitmap(ICallContext context)
        {
            return null;
        }

        /// <summary>
        /// Label is handled by the various classes that inherit from EmbeddedItemsBase
        /// </summary>
        public override string GetLabel(ICallContext context)
        {
            return null;
        }

        protected virtual bool IsEmbeddedRangeMenuItemVisibleForConnect(ICallContext context, bool visibleWhenAnyEmbeddedItems)
        {
            var isVirtualWorkbook = Ctrl.PublishObjectData.HasPublishItems(context);
            // A null result from HasPublishItems counts as no published items. With the flag set,
            // this is true only when items exist; with it cleared, it is true when there are none
            // or the answer is unknown.
            isVirtualWorkbook = (visibleWhenAnyEmbeddedItems
                && (isVirtualWorkbook.HasValue && isVirtualWorkbook.Value))
                || (!visibleWhenAnyEmbeddedItems
                && (!isVirtualWorkbook.HasValue || !isVirtualWorkbook.Value));

            // The entry is shown only when IsVisibleByRole returns false and the published-items
            // check above matched.
            return !IsVisibleByRole() && isVirtualWorkbook.Value;
        }
    }
}

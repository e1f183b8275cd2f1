using System;
using System.Web;
using AddinInterfaces.Interfaces;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.NameRanges
{
    public class StringNameRangeHandler : NameRangeHandlerBase, INameRangesHandler<string>
    {
        public StringNameRangeHandler(Func<Workbook, string, string, bool> setNameValue) : base(setNameValue)
        {
        }

        public string GetValue(ICallContext context, string nameRange)
            => GetValueAsString(context, nameRange);

        /// <summary>
        /// The text is HTML-decoded before it is stored.
        /// </summary>
        public bool TrySetValue(ICallContext context, string nameRange, string valueToSet)
        {
            // Entity-encoded text (for example "&amp;") is stored as the decoded character, so the
            // stored value can differ from the text passed in.
            var htmlDecoded = HttpUtility.HtmlDecode(valueToSet);
            return this.TrySetStringValue(context, nameRange, htmlDecoded);
        }

    }
}

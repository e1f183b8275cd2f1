/*
 * Holds an error message split around a clickable link, and fills it in for one function.
 * GetFormattedMessage replaces the {functionName} and {functionId} placeholders in the text before
 * and after the link. GetLinkArea gives where the unchanged LinkText sits in that result.
 */
using AddinAPI.Functions;
using SyncInterfaces.Urls;
using System;
using System.Windows.Forms;
namespace AddinAPI.Functions
{
    public class FunctionErrorMessage
    {
        public string MessageBeforeLink { get; set; }
        public string LinkText { get; set; }
        public string MessageAfterLink { get; set; }

        public string GetFormattedMessage(string functionName, int functionId)
        {
            var messageBeforeLink = MessageBeforeLink.Replace("{functionName}", functionName).Replace("{functionId}", functionId.ToString());
            var messageAfterLink = MessageAfterLink.Replace("{functionName}", functionName).Replace("{functionId}", functionId.ToString());
            return messageBeforeLink + LinkText + messageAfterLink;
        }
        public LinkArea GetLinkArea(string functionName, int functionId)
        {
            // The link starts after the filled-in prefix. For example, "Function {functionName}
            // failed, see " with "SUM" becomes 25 characters, so the link text "help" gives
            // LinkArea(25, 4).
            return new LinkArea(MessageBeforeLink.Replace("{functionName}", functionName).Replace("{functionId}", functionId.ToString()).Length, LinkText.Length);
        }
    }
}

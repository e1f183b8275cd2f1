namespace Talvezo.DotNet.Models.PublishItems
{
    public static class PublishItemsConstant
    {
        /// <summary>Start of the names of the highlights drawn over published ranges.</summary>
        public const string PUBLISH_HIGHLIGHT_PREFIX = "dr_publish_highlight";
    }
}

/*
 * Groups a picture shape with its slide, metadata and document id for refreshing, and the list
 * subclass holds several of these.
 */
namespace RenviVex
{
    using PowerPointExtensions.Common;
    using Microsoft.Office.Interop.PowerPoint;

    using System.Collections.Generic;

    public class PictureRefreshData
    {
        public ObjectMetaData Meta { get; set; }

        public Shape Shape { get; set; }

        public Slide Slide { get; set; }

        public int DocumentId { get; set; }

        /// <summary>
        /// The key is only the document id as text, so id 42 gives "42" and all entries with that
        /// id share one key.
        /// </summary>
        public string Key => $"{DocumentId}";
    }

    public class PictureRefreshDatas : List<PictureRefreshData>
    {
    }
}

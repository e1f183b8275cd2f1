using System.Collections.Generic;
using AddinInterfaces.Models;
using Talvezo.DotNet.Models.PublishItems;

namespace RenviVex
{
    // The storage members only the Excel add-in uses (unused function keys, dynamic-range forecast
    // mode, saving platform, object highlights, published ranges): a presentation keeps none of them.
    public partial class DataStoragePowerPoint
    {
        public List<string> LoadUnusedFunctionKeys(object wb) => new List<string>();

        public bool SaveUnusedFunctionKeys(object wb, IEnumerable<string> keys) => false;

        public bool IsDynamicRangeForecastMode(object wb) => false;

        public void SetDynamicRangeForecastMode(object container, bool update)
        {
        }

        public void SetSavingPlatform(object wb, string savingPlatform)
        {
        }

        public bool IsHighlightDrObjects(object wb) => false;

        public void UpdatePublishItemsMetadata(object container, PublishItemsMetadata metadata)
        {
        }

        public PublishItemsMetadata GetPublishItemsMetadata(object container) => null;

        public void UpdatePublishFormatSnapshots(object container, PublishItemFormatSnapshots snapshots)
        {
        }

        public PublishItemFormatSnapshots GetPublishFormatSnapshots(object container) => null;
    }
}

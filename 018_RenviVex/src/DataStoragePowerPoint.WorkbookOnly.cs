/*
 * Gives a presentation the workbook-only storage members as fixed answers. Every getter returns an
 * empty list, false or null, and every setter or remover does nothing. Callers therefore read
 * "nothing stored", and their writes are dropped.
 */
using System.Collections.Generic;
using AddinInterfaces.Models;
using Talvezo.DotNet.Models.PublishItems;
using Talvezo.DotNet.Models.ReportBuilder;

namespace RenviVex
{
    // The storage members only the Excel add-in uses (unused function keys, dynamic-range forecast
    // mode, saving platform, object highlights, published ranges, report and budget metadata): a presentation keeps none of them.
    public partial class DataStoragePowerPoint
    {
        /// <summary>
        /// A new empty list on each call, so a caller that adds to it changes nothing stored and
        /// shares nothing with the next call.
        /// </summary>
        public List<string> LoadUnusedFunctionKeys(object wb) => new List<string>();

        /// <summary>
        /// False reports the save as not done, even when keys is empty.
        /// </summary>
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

        /// <summary>
        /// Null rather than an empty metadata object, so a caller reading items needs to check for
        /// null first.
        /// </summary>
        public PublishItemsMetadata GetPublishItemsMetadata(object container) => null;

        public void UpdatePublishFormatSnapshots(object container, PublishItemFormatSnapshots snapshots)
        {
        }

        public PublishItemFormatSnapshots GetPublishFormatSnapshots(object container) => null;

        public void SaveReportsMetadata(object container, ReportsMetadata reports)
        {
        }

        public ReportsMetadata GetReportsMetadata(object container) => null;

        public void UpdateReportMetadata(object container, ReportMetadata report)
        {
        }

        public void RemoveReportMetadata(object container, int id)
        {
        }

        /// <summary>
        /// Any id gives null, including one just passed to UpdateReportMetadata, because that
        /// update keeps nothing.
        /// </summary>
        public ReportMetadata GetReportMetadata(object container, int id) => null;

        public void SaveBudgetsMetadata(object container, ReportsMetadata reports)
        {
        }

        /// <summary>
        /// Budgets use the same ReportsMetadata and ReportMetadata types as reports and get the
        /// same null answers.
        /// </summary>
        public ReportsMetadata GetBudgetsMetadata(object container) => null;

        public void UpdateBudgetMetadata(object container, ReportMetadata report)
        {
        }

        public void RemoveBudgetMetadata(object container, int id)
        {
        }

        public ReportMetadata GetBudgetMetadata(object container, int id) => null;
    }
}

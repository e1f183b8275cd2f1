using System.Collections.Generic;

namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// The cells of a report the user filled in, kept with the report's metadata.
    /// </summary>
    public class ReportUsersCellsData
    {
        public List<ReportOffsetAddressModel> UserCellsAddresses { get; set; } = new List<ReportOffsetAddressModel>();
    }
}

using System.Collections.Generic;
using System.Linq;

namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// The metadata of the workbook's reports (or budgets), one entry per id.
    /// </summary>
    public class ReportsMetadata : List<ReportMetadata>
    {
        public List<int> AllIds => this.Where(r => r != null).Select(r => r.Id).ToList();

        public ReportMetadata GetById(int id) => this.FirstOrDefault(r => r != null && r.Id == id);
    }
}

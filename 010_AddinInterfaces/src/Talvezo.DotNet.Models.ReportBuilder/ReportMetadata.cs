using System.Collections.Generic;

namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// What the workbook keeps about one report (or budget) drawn from the report builder: its ids,
    /// its row and column ids in sheet order, the cells the user filled in and the theme's cell styles.
    /// </summary>
    public class ReportMetadata
    {
        public int Id { get; set; }
        public int TemplateId { get; set; }
        public string Name { get; set; }
        public bool IsDynamic { get; set; }
        public List<string> RowIds { get; set; } = new List<string>();
        public List<string> ColumnIds { get; set; } = new List<string>();
        public ReportUsersCellsData UserCellsCellData { get; set; }
        public Dictionary<string, ReportBuilderCellStyleData> CellStyles { get; set; }
        public string DesignOption { get; set; }
        public string CycleName { get; set; }
        public int? CycleYear { get; set; }

        /// <summary>
        /// A copy under the given id (and name, when one is given); the lists and the user cells are
        /// copied, so changing the copy leaves this metadata as it was.
        /// </summary>
        public ReportMetadata CloneWithNewId(int id, string name = null) => new ReportMetadata
        {
            Id = id,
            TemplateId = TemplateId,
            Name = name ?? Name,
            IsDynamic = IsDynamic,
            RowIds = RowIds == null ? null : new List<string>(RowIds),
            ColumnIds = ColumnIds == null ? null : new List<string>(ColumnIds),
            UserCellsCellData = UserCellsCellData == null ? null : new ReportUsersCellsData
            {
                UserCellsAddresses = UserCellsCellData.UserCellsAddresses == null ? null : new List<ReportOffsetAddressModel>(UserCellsCellData.UserCellsAddresses)
            },
            CellStyles = CellStyles == null ? null : new Dictionary<string, ReportBuilderCellStyleData>(CellStyles),
            DesignOption = DesignOption,
            CycleName = CycleName,
            CycleYear = CycleYear
        };
    }
}

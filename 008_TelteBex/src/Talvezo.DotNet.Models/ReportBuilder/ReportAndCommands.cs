using System.Collections.Generic;
using System.Linq;
using DotNetUtils;

namespace Talvezo.DotNet.Models.ReportBuilder
{
    /// <summary>
    /// The server's answer for one report or budget: the commands that bring its range up to date,
    /// its theme and its row/column layout.
    /// </summary>
    public class ReportAndCommands
    {
        public int Id { get; set; }
        /// <summary>"report", or "budegt" for a budget (the token BudgetsManager sets).</summary>
        public string ReportKind { get; set; }
        public List<ReportCommand> Commands { get; set; } = new List<ReportCommand>();
        public ReportBuilderThemeData Theme { get; set; }
        public List<RowStyle> RowStyles { get; set; }
        public List<ColumnStyle> ColumnStyles { get; set; }
        public List<TalveZo.DotNet.Infra.Abstracts.GroupObjectsWithIds> ColumnGroups { get; set; }
        public ReportUsersCellsData UserCellsCellData { get; set; }
        public string DesignOption { get; set; }
        public string CycleName { get; set; }
        public int? CycleYear { get; set; }
        /// <summary>The global filters the report or budget applies.</summary>
        public List<AddinInterfaces.Models.Filters.GeneralFilter> GlobalFilters { get; set; } = new List<AddinInterfaces.Models.Filters.GeneralFilter>();
        /// <summary>The functions the report or budget refers to.</summary>
        public List<Talvezo.DotNet.ServerModels.FunctionDataBase> Functions { get; set; } = new List<Talvezo.DotNet.ServerModels.FunctionDataBase>();

        /// <summary>
        /// The server sends texts HTML-encoded: the cycle name, the function and filter names and
        /// the text values of the command cells are decoded in place.
        /// </summary>
        public void DoDecode()
        {
            CycleName = CycleName?.HtmlDecode();
            Functions?.ForEach(f => { if (f != null) f.Name = f.Name?.HtmlDecode(); });
            GlobalFilters?.ForEach(f => { if (f != null) f.Name = f.Name?.HtmlDecode(); });
            foreach (var cell in (Commands ?? new List<ReportCommand>()).Where(c => c?.Cells != null).SelectMany(c => c.Cells))
            {
                if (cell?.Value is string text)
                {
                    cell.Value = text.HtmlDecode();
                }
            }
        }
    }

    /// <summary>
    /// One command: Type "insert", "delete", "update", "move", "delete_bulk" or "update_styles" on
    /// Object "row" or "column".
    /// </summary>
    public class ReportCommand
    {
        public string Type { get; set; }
        public string Object { get; set; }
        public string CurrentRefId { get; set; }
        public string NewRefId { get; set; }
        public string MoveToRefId { get; set; }
        public int NumOfObjects { get; set; }
        public List<ReportBuilderCellData> Cells { get; set; }
        public List<string> CellStyles { get; set; }
    }
}

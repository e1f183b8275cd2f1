/*
 * Builds GroupObjects from a group with id-bearing marks, setting each bound to the column
 * GetColumnForCommand returns for that mark, or else to the mark's stored Index.
 */
using TalveZo.DotNet.Infra.Abstracts;
using Microsoft.Office.Interop.Excel;

namespace TelteBex.Reports
{
    public partial class ReportCommandsActivator : IReportCommandsActivator<Workbook>
    {
        private GroupObjects ToGroupObjects(GroupObjectsWithIds group, Range range, int reportId)
        {
            GroupObjects groupObjects = new GroupObjects { Hidden = group.Hidden };

            Range fromColumn = GetColumnForCommand(range.Worksheet.Parent as Workbook, reportId, group.From?.Id);
            int fromIndex;
            if (fromColumn == null)
            {
                GroupMark from = group.From;
                // With neither a column nor a mark, the bound becomes -1.
                fromIndex = from == null ? -1 : from.Index;
            }
            else
            {
                fromIndex = fromColumn.Column;
            }
            groupObjects.FromIndex = fromIndex;

            // The To bound resolves independently, so one bound may come from the sheet and the
            // other from a stored Index.
            Range toColumn = GetColumnForCommand(range.Worksheet.Parent as Workbook, reportId, group.To?.Id);
            int toIndex;
            if (toColumn == null)
            {
                GroupMark to = group.To;
                toIndex = to == null ? -1 : to.Index;
            }
            else
            {
                toIndex = toColumn.Column;
            }
            groupObjects.ToIndex = toIndex;

            return groupObjects;
        }
    }
}

using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using System.Linq;

namespace TelteBex
{
    /// <summary>
    /// The workbook's cards (data errors, severity warning) for global filters a metric call did not
    /// reach: one card per filter/metric pair, naming the cells.
    /// </summary>
    public static class UnreachedFilterCards
    {
        private const DataErrorType CardType = DataErrorType.Filter;

        /// <summary>Replaces the workbook's cards with one per filter/metric pair of <paramref name="filters"/>.</summary>
        public static void Sync(ControlObjects ctrl, string file, UnreachedFilterMap filters)
        {
            var errors = ctrl?.DataErrorsAPI;
            if (errors == null || file == null)
                return;

            errors.ClearAllForType(file, CardType);
            foreach (var group in filters?.Groups ?? Enumerable.Empty<UnreachedFilterGroup>())
            {
                UnreachedFilterMap.SplitCell(group.Cells.FirstOrDefault(), out var sheet, out var address);
                errors.Add(new DataError(CardType, file, group.MetricKey, sheet, address,
                    $"The filter '{group.Filter}' does not reach {group.Cells.Count} cell(s) of '{group.MetricName}': {string.Join(", ", group.Cells)}")
                {
                    Severity = DataErrorSeverity.warning,
                });
            }
        }

        /// <summary>A refresh starts over: the workbook's unreached filters and their cards are dropped.</summary>
        public static void Reset(ControlObjects ctrl, string file)
        {
            ctrl?.UnreachedFilters?.Clear(file);
            if (file != null)
                ctrl?.DataErrorsAPI?.ClearAllForType(file, CardType);
        }
    }
}

/*
 * Ribbon handler for "period_name_pp" that reuses PeriodName with RefreshAfterChangeTag turned on.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;

namespace AddinMenu.MenuHandlers
{
    [MenuHandler(Names = new[] { "period_name_pp" })]
    public class PeriodNamePP : PeriodName
    {
        protected override bool RefreshAfterChangeTag => true;
    }
}

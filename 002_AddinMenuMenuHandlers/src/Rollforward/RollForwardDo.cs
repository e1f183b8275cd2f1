/*
 * Moves forward in time: RollDo does all the work, and this subclass supplies a column step of one
 * to the right (NextCol) and a period offset of +1.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinMenu.Properties;
using DotNetUtils;
using ExcelExtensions;
using Microsoft.Office.Interop.Excel;
using System;

namespace AddinMenu.MenuHandlers.Rollforward
{
    [MenuHandler (Names = new[] { "rollforward_do_ribbon" })]
    public class RollForwardDo : RollDo
    {
        

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RollforwardButton");
        }

        protected override Microsoft.Office.Interop.Excel.Range Move (Microsoft.Office.Interop.Excel.Range from)
        {
            return from.NextCol();
        }

        // Passed through RollDo to TagHelper.TrySetNextPrevPeriod, so after a submit the period
        // tag moves one period ahead.
        protected override int AddPeriod => 1;

    }
}

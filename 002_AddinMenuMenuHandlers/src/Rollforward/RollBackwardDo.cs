/*
 * Moves backward in time: RollDo does all the work, and this subclass supplies a column step of
 * one to the left (PrevCol) and a period offset of -1.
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

    [MenuHandler (Names = new[] { "rollbackward_do_ribbon" })]
    public class RollBackwardDo : RollDo
    {

        public override string GetLabel(ICallContext context)
        {
            return Ctrl.RM.GetString("RollbackwardButton");
        }
        protected override Microsoft.Office.Interop.Excel.Range Move(Microsoft.Office.Interop.Excel.Range from)
        {
            return from.PrevCol();
        }

        // RollDo passes this offset to TagHelper.TrySetNextPrevPeriod when it submits the file,
        // shifting the period tag back by one.
        protected override int AddPeriod => -1;

    }
}

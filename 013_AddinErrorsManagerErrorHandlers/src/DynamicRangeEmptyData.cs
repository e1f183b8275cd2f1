/*
 * Handles the empty-data error of a dynamic range without touching the workbook. Both TryResolve
 * and Validate only reset Result and resume on the UI synchronization context, and validation
 * always passes.
 */
using System;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using Name = Microsoft.Office.Interop.Excel.Name;
using Range = Microsoft.Office.Interop.Excel.Range;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.Excel;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "DynamicRangeEmptyData")]
    public class DynamicRangeEmptyData : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects,
            DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();
            await controlObjects.UI.SynchronizationContext;
            // Returns the Success of the fresh ErrorTestResult that ClearResult just created,
            // since nothing here sets it.
            return Result.Success;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;
                return true;
            }
            catch (Exception e)
            {
                // Exceptions are logged and still count as a pass.
                e.LogExceptionError("DynamicRangeEmptyData");
            }
            return true;
        }

        /// <summary>
        /// Both flags override the base defaults of false.
        /// </summary>
        public override bool IsSelectable => true;
        public override bool NeedPostRefresh => true;

        public override bool CanTryResolve(DataError err)
        {
            return true;
        }

        public override string HelpString(DataError err)
        {
            return "Dynamic Range returned Empty data";
        }

        public override string Name => "Dynamic Range";
    }
}

/*
 * Finds the named values that TryGetNamedValue returns on each worksheet for names the add-in
 * relies on, and either reports or removes them. Those names are every widget name whose config
 * passes IsNewFormula, plus eleven fixed DR_ names. CollectAndDelete walks the sheets and calls
 * TryFixNamedRange once per name, and the delete flag chooses between reporting and removing.
 * Validate runs it in report mode and passes only when nothing is found, while TryResolve runs it
 * in delete mode and then clears this error type for the file. Both reset Result first and await
 * the UI synchronization context before touching the workbook.
 */
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Errors;
using AddinInterfaces.Models.Widgets;
using ExcelExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Microsoft.Office.Interop.Excel;
using Name = Microsoft.Office.Interop.Excel.Name;

namespace AddinErrorsManager.ErrorHandlers
{
    [ErrorHandlerAtt(Name = "DuplicateNamedRanges")]
    public class DuplicateNamedRanges : ErrorHandlerBase
    {
        public override async Task<bool> TryResolve(ICallContext context, ControlObjects controlObjects,
            DataError err, ConfirmOperation confirmOperation = null)
        {
            ClearResult();

            await context.UI.SynchronizationContext;

            // A protected workbook ends the fix before any name is touched; when RunningApp or its
            // Document is null, this check is skipped.
            if (context.RunningApp?.Document != null && context.RunningApp.Document.AsWorkbook().IsProtected())
            {
                Result.Success = false;
                Result.Error = "The workbook is protected.";
                return Result.Success;
            }

            CollectAndDelete(context, controlObjects, true);
            if (Result.Success)
            {
                // A cancelled sweep returns before Success is set to true, so the existing errors
                // of this type are kept.
                controlObjects.DataErrorsAPI.ClearAllForType(context.FilePath, DataErrorType.DuplicateNamedRanges);
            }

            return Result.Success;
        }

        /// <summary>
        /// A null lookup means the sheet has no such name, and nothing is recorded. Each hit adds
        /// "Sheet &lt;name.Name&gt; - &lt;controlRange&gt;" to the list the caller shares across
        /// all sheets.
        /// </summary>
        protected void TryFixNamedRange(ICallContext context, ControlObjects controlObjects, Workbook wb, _Worksheet sheet,
            string controlRange, List<string> collectedObjects, bool delete)
        {
            var name = sheet.TryGetNamedValue(controlRange);
            if (name == null)
            {
                return;
            }

            var entry = $"Sheet {name.Name} - {controlRange}";
            collectedObjects.Add(entry);

            // The found value is first handed to AddOrUpdateNamedValue at workbook level under the
            // same name and logged. Only then is the name passed to SafeDelete.
            if (delete)
            {
                controlObjects.NameRangesManager.AddOrUpdateNamedValue(wb, controlRange, name.Value);
                LogHelper.Info(entry);
                controlObjects.NameRangesManager.SafeDelete(wb, name);
            }
            else
            {
                // In report mode the entry text becomes the error info, with the sheet name and
                // range name attached.
                var error = new DataError(DataErrorType.DuplicateNamedRanges, context.FilePath, entry, sheet.Name, controlRange)
                {
                    Resolver = this
                };
                controlObjects.DataErrorsAPI.Add(error);
            }
        }

        /// <summary>
        /// Example: three worksheets and two widgets whose config passes IsNewFormula give 2 + 11 =
        /// 13 probes per sheet, 39 in all.
        /// </summary>
        protected List<string> CollectAndDelete(ICallContext context, ControlObjects controlObjects, bool delete)
        {
            var wb = context.RunningApp.Document.AsWorkbook();
            var objectsNames = new List<string>();
            var allWidgets = controlObjects.WP.Widgets.For(context);
            foreach (_Worksheet worksheet in wb.Worksheets)
            {
                // Cancellation is checked once per sheet, before that sheet's probes run.
                if (context.Cts.IsCancellationRequested)
                {
                    return objectsNames;
                }

                foreach (KeyValuePair<string, Widget> widgetKeyValue in allWidgets)
                {
                    if (widgetKeyValue.Value.Config.IsNewFormula())
                    {
                        TryFixNamedRange(context, controlObjects, wb, worksheet, widgetKeyValue.Value.Config.WidgetName,
                            objectsNames, delete);
                    }
                }
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_TAG_DATE", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_TAG_FORECAST", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_TAG_PREV_FORECAST", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_TAG_DATE_EOMONTH", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_TAG_DATE_SOMONTH", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_TAG_DATE_MONTH", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_TAG_DATE_YEAR", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_FY_START", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_DATE_TIME_FORMAT", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_USER_NAME", objectsNames, delete);
                TryFixNamedRange(context, controlObjects, wb, worksheet, "DR_DATE_PICKER", objectsNames, delete);
                context.UI.DoEvents();
            }

            LogHelper.Info($"Collected {objectsNames.Count} named ranges.");
            // The header is added only when something was found, so an empty sweep leaves Summary
            // empty. Two hits give "Following objects were deleted:\r\nSheet A - X\r\nSheet B -
            // Y".
            if (objectsNames.Any())
            {
                objectsNames.Insert(0, "Following objects were deleted:");
            }
            Result.Summary = string.Join("\r\n", objectsNames);
            Result.Success = true;
            return objectsNames;
        }

        public override async Task<bool> Validate(ICallContext context, ControlObjects controlObjects)
        {
            try
            {
                ClearResult();
                await controlObjects.UI.SynchronizationContext;

                // On workbook open or a new workbook, the scan runs only when DataStorage enables
                // duplicate scanning on open for this document; otherwise validation passes
                // without looking.
                if (context.AppEventSource == ApplicationEvents.OnWorkbookOpen || context.AppEventSource == ApplicationEvents.OnNewWorkbook)
                {
                    if (!controlObjects.DataStorage.IsScanDuplicateRangesOnOpen(context.RunningApp.Document))
                    {
                        return true;
                    }
                }

                // Any collected entry means duplicates exist, so validation fails.
                return (!CollectAndDelete(context, controlObjects, false).Any());
            }
            catch (Exception e)
            {
                // Exceptions are logged, and validation then falls through to return true.
                e.LogExceptionError("DuplicateNamedRanges");
            }
            return true;
        }

        public override bool RunOnFileOpen => false;

        public override bool CanTryResolve(DataError err)
        {
            return true;
        }

        public override string Name => "Duplicated Name";

        public override string HelpString(DataError err)
        {
            return "One or more of your functions/tables names is duplicated. This may have happened as a result of sheet copying and can affect your results. Please click \"Resolve\" to delete the duplicate named ranges.";
        }
    }

}

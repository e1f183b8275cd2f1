/*
 * Wraps Excel interop calls on the Application object so that failures are logged through
 * ExceptionUtils and come back as null, false or nothing instead of being thrown. Getters return
 * nullable values, so a failed read can be told apart from false. SetSilent uses them to snapshot
 * five application properties into an AppPropsState before switching Excel to a quiet mode, and
 * ResumeFromSilent writes back only the values that were captured. Named-range helpers build on
 * GetNamedRange, which turns a missing name into null. The Async variants defer work through
 * ExcelAsyncUtil.QueueAsMacro and are gated by EnableExcelAsyncUtil.
 */
using System;
using System.Collections.Generic;
using DotNetUtils;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using static ExcelExtensions.RangeExtensions;

namespace ExcelExtensions
{
    public static class AppExtensions
    {
        /// <summary>
        /// When false, the Async methods queue nothing: the bool-returning ones return false and
        /// SafeSetInteractiveAsync simply returns.
        /// </summary>
        public static bool EnableExcelAsyncUtil { get; set; } = true;
        /// <summary>
        /// Function name that CreateHyperLink puts in front of the argument list; because it is a
        /// mutable static, changing it affects every later call.
        /// </summary>
        public static string HyperLinkFunction = "HYPERLINK";

        /// <summary>
        /// These casts use as, so an object of another type yields null rather than an exception.
        /// </summary>
        public static Application AsExcelApp(this object o)
        {
            return o as Application;
        }

        public static _Worksheet AsWorksheet(this object o)
        {
            return o as _Worksheet;
        }

        public static Range AsRange(this object o)
        {
            return o as Range;
        }

        public static Workbook AsWorkbook(this object o)
        {
            return o as Workbook;
        }

        /// <summary>
        /// For a non-Workbook argument AsWorkbook returns null, so reading FullName throws
        /// NullReferenceException, and nothing here catches it.
        /// </summary>
        public static string AsWorkbookFileName(this object o)
        {
            return o.AsWorkbook().FullName;
        }

        /// <summary>
        /// Returns the part of selectedCells inside the used range of sh, or of the active sheet
        /// when sh is null; a null selection, no overlap or any interop error yields null.
        /// </summary>
        public static Range IntersectWithUsedRange(this Application app, Range selectedCells,
            Worksheet sh = null)
        {
            try
            {
                if (sh == null)
                {
                    sh = app.ActiveSheet;
                }

                if (selectedCells == null)
                {
                    return null;
                }

                // Application.Intersect declares thirty parameters, two of them required, so
                // Type.Missing fills the remaining twenty-eight optional slots.
                return app.Intersect(sh.UsedRange, selectedCells, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"IntersectWithUsedRange", null);
            }

            return null;
        }

        /// <summary>
        /// Resolves address against the active sheet only; if the active sheet is not a Worksheet
        /// the as cast gives null, the indexer throws, and the caught error becomes a null result.
        /// </summary>
        public static Range TryGetRange(this Application app, string address)
        {
            try
            {
                var sh = app.ActiveSheet as Worksheet;

                return sh.Range[address];
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"IntersectWithUsedRange", null);
            }

            return null;
        }

        public static string TryGetVersion(this Application app)
        {
            try
            {
                // A null app short-circuits to null without throwing.
                return app?.Version;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"TryGetVersion", null);
            }

            return null;
        }

        /// <summary>
        /// Application.Selection is cast to Range, so a selection that is not a range, such as a
        /// shape, throws, is logged and yields null.
        /// </summary>
        public static Range SelectionIntersectWithUsedRange(this Application app, Worksheet sh = null)
        {
            try
            {
                return (app).IntersectWithUsedRange((Range) app.Selection, sh);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SelectionIntersectWithUsedRange", null);
            }

            return null;
        }

        /// <summary>
        /// There is no null check here, so a null app throws inside the try and is only logged.
        /// </summary>
        public static void SafeEnableEvents(this Application app, bool enable)
        {
            try
            {
                app.EnableEvents = enable;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeEnableEvents -> (EnableEvents) param={enable}", null);
            }
        }

        public static void SafeSetInteractive(this Application app, bool enable)
        {
            try
            {
                // A null app is ignored silently, with no log entry.
                if (app == null)
                {
                    return;
                }

                app.Interactive = enable;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeSetInteractive -> param={enable}", null);
            }
        }

        /// <summary>
        /// The change runs later, once Excel can run a queued macro, so it has not yet happened
        /// when this method returns.
        /// </summary>
        public static void SafeSetInteractiveAsync(this Application app, bool enable)
        {
            if (!EnableExcelAsyncUtil)
            {
                return;
            }

            // enable travels as the boxed state argument and is unboxed inside the callback.
            ExcelAsyncUtil.QueueAsMacro(newState =>
            {
                app.SafeSetInteractive((bool) newState);
            }, enable);
        }

        /// <summary>
        /// Returns true as soon as the work is queued, which says nothing about whether the three
        /// setters later succeed, since each logs its own failures.
        /// </summary>
        public static bool SafeEnableEventsAndParamsAsync(this Application app, bool enable)
        {
            if (!EnableExcelAsyncUtil)
            {
                return false;
            }

            // Inside the queued macro, events are set first, then screen updating, then
            // interactive mode, all to the same value.
            ExcelAsyncUtil.QueueAsMacro(state =>
            {
                app.SafeEnableEvents((bool) state);
                app.SafeEnableScreenUpdating((bool) state);
                app.SafeSetInteractive((bool) state);
            }, enable);
            return true;
        }

        /// <summary>
        /// Synchronous counterpart that sets the wait cursor rather than ScreenUpdating. The cursor
        /// is inverted: state false (events and input off) shows the wait cursor, and true restores
        /// the default. It always returns true.
        /// </summary>
        public static bool SafeEnableEventsAndParams(this Application app, bool state)
        {
            app.SafeEnableEvents(state);
            app.SafeSetWaitCursor(!state);
            app.SafeSetInteractive(state);
            return true;
        }

        public static void SafeSetWaitCursor(this Application app, bool enable)
        {
            try
            {
                app.Cursor = enable ? XlMousePointer.xlWait : XlMousePointer.xlDefault;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeSetWaitCursor -> param={enable}", null);
            }
        }

        public static void SafeEnableScreenUpdating(this Application app, bool enable)
        {
            try
            {
                app.ScreenUpdating = enable;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeEnableScreenUpdating -> (ScreenUpdating) param={enable}",
                    null);
            }
        }

        /// <summary>
        /// Assigns ScreenUpdating directly inside the queued macro, with the same try-and-log
        /// handling as SafeEnableScreenUpdating; true means queued, not applied.
        /// </summary>
        public static bool SafeEnableScreenUpdatingAsync(this Application app, bool enable)
        {
            if (!EnableExcelAsyncUtil)
            {
                return false;
            }

            ExcelAsyncUtil.QueueAsMacro(state =>
            {
                try
                {
                    app.ScreenUpdating = (bool) state;
                }
                catch (Exception e)
                {
                    ExceptionUtils.LogExceptionError(e,
                        $"SafeEnableScreenUpdating -> (ScreenUpdating) param={enable}", null);
                }
            }, enable);
            return true;
        }

        /// <summary>
        /// Setters in this group return silently on a null app. The matching getters return null
        /// both for a null app and for a read that throws, so callers can tell an unknown value
        /// from false.
        /// </summary>
        public static void SafeSetAlerts(this Application app, bool display)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.DisplayAlerts = display;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeSetAlerts -> param={display}", null);
            }
        }

        public static bool? SafeGetAlerts(this Application app)
        {
            try
            {
                return app?.DisplayAlerts;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeGetAlerts", null);
            }

            return null;
        }

        public static bool? SafeGetEnableEvents(this Application app)
        {
            try
            {
                return app?.EnableEvents;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeGetEnableEvents", null);
            }

            return null;
        }

        public static void SafeSetAskToUpdateLinks(this Application app, bool s)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.AskToUpdateLinks = s;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeSetAskToUpdateLinks", null);
            }
        }

        public static bool? SafeGetAskToUpdateLinks(this Application app)
        {
            try
            {
                return app?.AskToUpdateLinks;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeGetAskToUpdateLinks", null);
            }

            return null;
        }

        public static bool? SafeGetScreenUpdating(this Application app)
        {
            try
            {
                return app?.ScreenUpdating;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeGetScreenUpdating", null);
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the assignment to Calculation did not throw, so callers learn
        /// whether the mode really changed.
        /// </summary>
        public static bool SafeSetCalculationMode(this Application app, XlCalculation xlCalculation)
        {
            try
            {
                app.Calculation = xlCalculation;
                return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeSetCalculationMode -> (Calculation) param={xlCalculation}",
                    null);
            }

            return false;
        }

        /// <summary>
        /// Gives the same value as SafeGetCalculationMode, but as the enum's integer; a null app
        /// throws inside the try and so also yields null.
        /// </summary>
        public static int? SafeGetCalculationModeInt(this Application app)
        {
            try
            {
                return (int) app.Calculation;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeGetCalculationModeInt", null);
            }

            return null;
        }

        /// <summary>
        /// There is no null-conditional access here, so a null app reaches the catch and is logged
        /// before null is returned.
        /// </summary>
        public static XlCalculation? SafeGetCalculationMode(this Application app)
        {
            try
            {
                return app.Calculation;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeGetCalculationMode", null);
            }

            return null;
        }

        /// <summary>
        /// Copying with Before missing and After set to the source puts the duplicate directly
        /// after it, which is why the new sheet is looked up at Index + 1. Nothing is caught here,
        /// so a failed copy or a rejected name propagates to the caller.
        /// </summary>
        public static Worksheet CopySheet(this Application app, _Worksheet currentSheet, string newName)
        {
            currentSheet.Copy(Type.Missing, currentSheet);
            var wsh2 = app.Worksheets[currentSheet.Index + 1];
            wsh2.Name = newName;
            return wsh2;
        }

        /// <summary>
        /// Builds formula text, not a cell value: link "A1" with no title gives =HYPERLINK("A1"),
        /// and with title "Go" it gives =HYPERLINK("A1", "Go"). Both arguments are inserted
        /// verbatim between double quotes.
        /// </summary>
        public static string CreateHyperLink(string link, string title = null)
        {
            if (title == null)
            {
                return "=" + HyperLinkFunction + "(\"" + link + "\")";
            }

            return "=" + HyperLinkFunction + "(\"" + link + "\", \"" + title + "\")";
        }

        /// <summary>
        /// Never returns null. A name whose Name property throws is skipped with a warning, and a
        /// failure while enumerating app.Names ends the loop but still returns the names gathered
        /// so far.
        /// </summary>
        public static List<string> GetAllNamedRanges(this Application app)
        {
            List<string> names = new List<string>();

            try
            {
                foreach (Name n in app.Names)
                {
                    try
                    {
                        names.Add(n.Name);
                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.LogExceptionWarn(e, $"inner -> GetAllNamedRanges", null);
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"GetAllNamedRanges", null);
            }

            return names;
        }

        /// <summary>
        /// Collects workbook names whose referenced range has the same address as range, compared
        /// with CmpNoCase, and optionally keeps only names matched by matchingRegex.
        /// </summary>
        public static List<string> GetNamesRangesFromRange(this Application app, Range range,
            System.Text.RegularExpressions.Regex matchingRegex = null)
        {
            var names = new List<string>();

            string addressRange = range.TryGetAddress();

            // Without an address nothing can be compared, so the empty list is returned before
            // app.Names is touched.
            if (addressRange.IsNullOrEmpty())
            {
                return names;
            }

            // The enumeration itself is outside the try, so an error from app.Names propagates.
            // Errors for a single name are swallowed without logging, and that name is skipped.
            foreach (Name n in app.Names)
            {
                try
                {
                    var refRng = n.SafeGetRange();
                    var addressName = refRng?.TryGetAddress();
                    var nameName = n.Name;

                    // Names that do not resolve to a range through SafeGetRange, or that have no
                    // name, are skipped.
                    if (nameName == null || addressName == null)
                    {
                        continue;
                    }

                    if (addressRange.CmpNoCase(addressName))
                    {
                        bool isNameMatching = true;

                        // A null regex accepts every name whose address matches.
                        if (matchingRegex != null)
                        {
                            isNameMatching = matchingRegex.Match(nameName).Success;
                        }

                        if (isNameMatching)
                        {
                            names.Add(n.Name);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return names;
        }


        /// <summary>
        /// Names.Item throws when the name is missing; this method catches that, logs it at error
        /// level and returns null, and the other named-range helpers here rely on that null.
        /// </summary>
        public static Name GetNamedRange(this Application app, string namedRange)
        {
            try
            {
                return app.Names.Item(namedRange);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "GetNamedRange name=" + namedRange, null);
            }

            return null;
        }

        /// <summary>
        /// Name.Value is the formula text the name refers to, such as =Sheet1!$A$1, not the
        /// contents of the referenced cells.
        /// </summary>
        public static string GetNamedRangeValue(this Application app, string namedRange)
        {
            try
            {
                return app.Names.Item(namedRange).Value;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "GetNamedRange name=" + namedRange, null);
            }

            return null;
        }

        /// <summary>
        /// Existence is decided by GetNamedRange returning non-null, so a missing name gives false
        /// after GetNamedRange has logged it. Because found starts true, an exception reaching this
        /// catch reports true unless IsNameNotFound matches.
        /// </summary>
        public static bool IsNamedRangeExists(this Application app, string namedRange)
        {
            bool found = true;

            try
            {
                return app.GetNamedRange(namedRange) != null;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, "Name not found " + namedRange, null);

                if (e.IsNameNotFound())
                {
                    found = false;
                }
            }

            return found;
        }

        /// <summary>
        /// Deletes the name without clearing the cells it refers to; any exception from the lookup
        /// or the delete makes the result false.
        /// </summary>
        public static bool RemoveNamedRange(this Application app, string namedRange)
        {
            bool removed = true;

            try
            {
                removed = app.GetNamedRange(namedRange).SafeDelete();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, "RemoveNamedRange " + namedRange, null);
                removed = false;
            }

            return removed;
        }

        /// <summary>
        /// True only when the name exists and its RefersToRange is non-null. Every other path
        /// leaves found false, including a name defined as a constant or formula, for which
        /// RefersToRange throws.
        /// </summary>
        public static bool IsNamedRangeRefersToRangeExists(this Application app, string namedRange)
        {
            bool found = false;

            try
            {
                var n = app.GetNamedRange(namedRange);

                if (n == null)
                {
                    found = false;
                }
                else
                {
                    return n.RefersToRange != null;
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionWarn(e, "Name not found " + namedRange, null);

                if (e.IsNameNotFound())
                {
                    found = false;
                }
            }

            return found;
        }

        /// <summary>
        /// Returns the range behind the name, or null. A failure matching IsNameNotFound is logged
        /// only at debug level; any other failure is logged at error level.
        /// </summary>
        public static Range GetCellByNamedRange(this Application app, string namedRange)
        {
            try
            {
                return app.Names.Item(namedRange).RefersToRange;
            }
            catch (Exception e)
            {
                if (e.IsNameNotFound())
                {
                    ExceptionUtils.LogExceptionDebug(e, "GetCellByNamedRange name=" + namedRange, null);
                }
                else
                {
                    ExceptionUtils.LogExceptionError(e, "GetCellByNamedRange name=" + namedRange, null);
                }
            }

            return null;
        }

        /// <summary>
        /// The five current values are read before anything changes, so the returned state holds
        /// the settings in force before the call; pass it to ResumeFromSilent to restore them. A
        /// read that fails leaves that property null, and ResumeFromSilent then leaves it
        /// untouched.
        /// </summary>
        public static AppPropsState SetSilent(this Application app)
        {
            AppPropsState state = new AppPropsState();

            try
            {
                state.AskToUpdateLinks = app.SafeGetAskToUpdateLinks();
                state.DisplayAlerts = app.SafeGetAlerts();
                state.ScreenUpdating = app.SafeGetScreenUpdating();
                state.EnableEvents = app.SafeGetEnableEvents();
                state.XlCalculation = app.SafeGetCalculationMode();

                // Quiet mode means manual calculation, no alerts, no events, no screen updates and
                // no prompt to update links. Each setter logs its own failure, so one failing does
                // not stop the rest.
                app.SafeSetCalculationMode(XlCalculation.xlCalculationManual);
                app.SafeSetAlerts(false);
                app.SafeEnableEvents(false);
                app.SafeEnableScreenUpdating(false);
                app.SafeSetAskToUpdateLinks(false);
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SetSilent", null);
            }

            return state;
        }


        /// <summary>
        /// Restores calculation mode first and events last. A null state throws on the first
        /// access, is logged, and nothing is restored.
        /// </summary>
        public static void ResumeFromSilent(this Application app, AppPropsState state)
        {
            try
            {
                if (state.XlCalculation.HasValue)
                {
                    app.SafeSetCalculationMode(state.XlCalculation.Value);
                }

                if (state.DisplayAlerts.HasValue)
                {
                    app.SafeSetAlerts(state.DisplayAlerts.Value);
                }

                if (state.AskToUpdateLinks.HasValue)
                {
                    app.SafeSetAskToUpdateLinks(state.AskToUpdateLinks.Value);
                }

                if (state.ScreenUpdating.HasValue)
                {
                    app.SafeEnableScreenUpdating(state.ScreenUpdating.Value);
                }

                if (state.EnableEvents.HasValue)
                {
                    app.SafeEnableEvents(state.EnableEvents.Value);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"ResumeFromSilent", null);
            }
        }

        /// <summary>
        /// Each name goes to the single-name overload, which C# prefers over this params form
        /// because it applies in normal form, so every listed name also has its cells cleared.
        /// </summary>
        public static void SafeDeleteNamedRange(this Application app, params string[] namedRanges)
        {
            try
            {
                foreach (var namedRange in namedRanges)
                {
                    app.SafeDeleteNamedRange(namedRange);
                }
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, $"SafeDeleteNamedRange", null);
            }
        }

        /// <summary>
        /// Returns false when the name is missing or the outer step fails; otherwise it returns
        /// whatever SafeDelete reports.
        /// </summary>
        public static bool SafeDeleteNamedRange(this Application app, string namedRange, bool clearContent = true)
        {
            try
            {
                LogHelper.Info("SafeDeleteNamedRange " + namedRange);

                var n = app.GetNamedRange(namedRange);

                if (n == null)
                {
                    return false;
                }

                if (clearContent)
                {
                    try
                    {
                        // RefersToRange throws for a name defined as a constant or formula; the
                        // inner catch logs that, and the name is still deleted.
                        var rng = n.RefersToRange;
                        if (rng == null)
                        {
                            //nop
                        }
                        else
                        {
                            rng.TryClearContents();
                        }
                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.LogExceptionError(e, "SafeDeleteNamedRange name=" + namedRange, null);
                    }
                }

                return n.SafeDelete();
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeDeleteNamedRange name=" + namedRange, null);
            }

            return false;
        }

        /// <summary>
        /// Renames in place by assigning Name. Returns false if the old name is missing, or if
        /// Excel rejects the new name, which surfaces as an exception here.
        /// </summary>
        public static bool SafeRenameNamedRange(this Application app, string oldNamedRange, string newNamedRange)
        {
            try
            {
                LogHelper.Info("SafeRenameNamedRange old=" + oldNamedRange + " new=" +
                                                               newNamedRange);

                var n = app.GetNamedRange(oldNamedRange);

                if (n == null)
                {
                    return false;
                }

                n.Name = newNamedRange;
                return true;
            }
            catch (Exception e)
            {
                ExceptionUtils.LogExceptionError(e, "SafeRenameNamedRange name=" + newNamedRange, null);
            }

            return false;
        }
    }
}

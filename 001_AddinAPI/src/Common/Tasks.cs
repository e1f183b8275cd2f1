using AddinInterfaces;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Functions;
using AddinInterfaces.Models.Widgets;
using DotNetUtils;
using Talvezo.DotNet.ServerModels;
using ExcelExtensions;
using FeatureFlags = ExcelExtensions.FeatureFlags;
using ExcelFormulaParser;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace AddinAPI.Common {
	public class Tasks : IAddinTasks {
		/// <summary>
		/// Exposes widget data.
		/// </summary>
		public IWidgetDataProvider WP {
			get;
			set;
		}

		/// <summary>
		/// Interface to access custom dr functions.
		/// </summary>
		public ICustomFunctions CustomFunctionsInterface {
			get;
			set;
		}

		/// <summary>
		/// Extracts function name and related info from cell formula (via extension method).
		/// </summary>
		/// <param name="cell">Cell whose formula will be searched in.</param>
		/// <param name="name">name of function to search in formula.</param>
		/// <returns>list of objects if found</returns>
		private FunctionExtractResultList TryGetFormulaAndTokenByName(Range cell, string name) {
			return cell.TryGetFormulaAndToken(name);
		}

		private FunctionExtractResultList TryGetFormula(Range cell) {
			var result = new FunctionExtractResultList();

			var drfunctions = cell.TryGetFormulaAndTokens(CustomFunctionsInterface.DrNewDataFunctions);
			if (drfunctions != null) {
				result.AddRange(drfunctions);
			}

			return result;
		}

		/// <summary>
		/// Checks whether passed cell contains =drFnName(..fnName..).
		/// </summary>
		/// <param name="cell">cell that need to checked.</param>
		/// <returns>the widget wrap if found, otherwise null</returns>
		private WidgetWrap TryGetDRFnName(Widgets widgetsInFile, Range cell) {
			if (TryGetFormulaAndTokenByName(cell, CustomFunctionsInterface.FnNameFunction) != null) {
				LogHelper.Info($"Found {CustomFunctionsInterface.FnNameFunction} in {cell.TryGetFormula()}");
				//if the function is drfn name try change it and also keep the original function
				if (!cell.ForceChangeFormula()) return null;
				//if we have an LastFnName (name referencing to the function) that came from the formula custom function
				if (!string.IsNullOrWhiteSpace(CustomFunctionsInterface.LastFnName)) {
					LogHelper.Info($"LastFnName={CustomFunctionsInterface.LastFnName}");
					//check if the fn name (from the  name) has any drill down function widget key
					var newKeyValue = WidgetBaseInfo.TryGetKeyFromNamedRange(CustomFunctionsInterface.LastFnName);
					// A key found in LastFnName takes priority over a widget looked up by that
					// name.
					if (!string.IsNullOrWhiteSpace(newKeyValue)) {//we have the key
						var otherResult = TryGetFormula(cell);

						if (!otherResult.IsNullOrEmpty()) {
							//try to Find this widget by the name inside the named range
							var newWidget = widgetsInFile.GetFunctionByKey(newKeyValue);
							//add it to the list of widgets
							if (newWidget != null)
							return new WidgetWrap {
								Widget = newWidget,
								Cell = cell,
								AggName = otherResult.First().Token.Value,
                            };
						}
					}

					//try to find the function by name this name could come from #name or from function name
					var widget = widgetsInFile.GetFunctionByName(CustomFunctionsInterface.LastFnName);
					if (widget != null) {
						var otherResult = TryGetFormula(cell);

						if (!otherResult.IsNullOrEmpty()) {
							//add it to the list of widgets
							return new WidgetWrap {
								Widget = widget,
								Cell = cell,
								AggName = otherResult.First().Token.Value,
							};
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		///	Looks for all the drFunctions in the formula of the cell
		/// Example: =drArrayIndex(drGetWidget(..),..)
		/// in order to get the proper widget to move to.
		/// </summary>
		/// <param name="cell">provided cell to check.</param>
		/// <param name="includeMetrics">Scan metric functions as well.</param>
		/// <param name="file">file the cell is expected to belong to.</param>
		/// <returns>Returns the list of drillDownInfo.</returns>
		private DrillWidgetsInfo TryExtractDrFunctions(Widgets widgetsInFile, Range cell, Application app, bool includeMetrics = false, string file = null) {
			var result = new DrillWidgetsInfo();

			var allDrFunctionsInCell = TryGetFormula(cell);

			if (allDrFunctionsInCell.IsNullOrEmpty())
				return result;

			foreach (var functionFromFormula in allDrFunctionsInCell) {
				// Metric calls never fall through to the named-range widget lookup, whether
				// metrics are included or not.
				if (MetricFunctions.IsMetricFunction(functionFromFormula.Token.Value)) {
					if (includeMetrics) {
						if (!FeatureFlags.MetricFeatureFlags.IsExcelFunctionsEnabled) continue;
						var metricName = MetricNameValue(cell, functionFromFormula.FirstParam);
						var metric = widgetsInFile.GetMetricByNameRangeValue(metricName);
						if (metric != null) {
							result.WidgetsWrap.Add(new WidgetWrap {
								AggName = functionFromFormula.Token.Value,
								Cell = cell,
								Widget = metric,
							});
						}
						// The named range points to a metric that is not loaded yet:
						// report it so the caller can load just that metric.
						else if (Widgets.IsMetricNameValue(metricName) && IsCellOfFile(cell, file)) {
							result.UnloadedMetricCalls.Add(new UnloadedMetricCall {
								Sheet = cell.TryGetParentSheetName(),
								Address = cell.TryGetAddress(),
								Name = functionFromFormula.FirstParam,
							});
						}
					}
					continue;
				}

				//check whether the first param is the name of the range in order to get the widget
				//or we have a widget id
				string widgetIdFromRangeName = WidgetBaseInfo.TryGetKeyFromNamedRange(functionFromFormula.FirstParam);
				//try finding widget by the name of the key we got
				Widget widgetFromSheet = null;
				if (widgetIdFromRangeName != null) {
					widgetFromSheet = widgetsInFile.GetFunctionByKey(widgetIdFromRangeName);
				}

				// The key taken from the name text failed or matched nothing, so the named range's
				// value is read for a key instead.
				if (widgetFromSheet == null) {//we didn't succeeded to find with the first attempt
					//get the real id name and add if not found
					widgetIdFromRangeName = GetWidgetIdFromRangeName(app, functionFromFormula, result, widgetIdFromRangeName);
					// A null or empty key means the name was recorded as missing in result and the
					// function is skipped.
					if (widgetIdFromRangeName.IsNullOrEmpty()) continue;
					//finally found widget
					widgetFromSheet = widgetsInFile.GetFunctionByKey(widgetIdFromRangeName);
				}

				//if we found the widget add it to the list
				if (widgetFromSheet != null) {
					result.WidgetsWrap.Add(new WidgetWrap {
						AggName = functionFromFormula.Token.Value,
						Cell = cell,
						Widget = widgetFromSheet,
                    });
				}
			}

			return result;
		}

		private static bool IsCellOfFile(Range cell, string file) {
			if (file.IsNullOrWhiteSpace()) return false;
			try {
				// Any COM failure while reading the workbook means the cell is not counted as part
				// of the file.
				var wb = cell.Worksheet?.Parent as Microsoft.Office.Interop.Excel.Workbook;
				return wb != null && wb.FullName.CmpNoCase(file);
			}
			catch (COMException) {
				return false;
			}
		}

		private static string MetricNameValue(Range cell, string name) {
			try {
				var wb = cell.Worksheet?.Parent as Microsoft.Office.Interop.Excel.Workbook;
				return wb?.TryGetNamedValue(name)?.Value?.ToString();
			}
			catch (COMException) {
				return null;
			}
		}

		#region private methods

		private string GetWidgetIdFromRangeName(Application app, FunctionExtractResult functionFromFormula, DrillWidgetsInfo result, string nameKeyFromRange) {
			Name namedRange = app.GetNamedRange(functionFromFormula.FirstParam);
			// Don't assume the named range is defined: a missing name is recorded and skipped.
			if (namedRange == null) {
				result.MissingFunctionNames.AddIfNotExists(functionFromFormula.FirstParam);
				return null;
			}

			//get the name of the key from the name value
			nameKeyFromRange = WidgetBaseInfo.GetWidgetKeyFromNameRangeFunctionValue(namedRange.Value);

			//add it to the not found list in order to try and find it later
			if (nameKeyFromRange.IsNullOrWhiteSpace()) {
				result.MissingFunctionNames.AddIfNotExists(functionFromFormula.FirstParam);
			}

			return nameKeyFromRange;
        }
        #endregion

        /// <summary>
        /// Gets all the widget key names from the formulas in the cells.
        /// </summary>
        /// <param name="file">file path of the workbook.</param>
        /// <param name="cells">cells to iterate over</param>
        /// <param name="max">max number of iterations.</param>
        /// <param name="includeMetrics">Scan metric functions as well as ranged drill widgets.</param>
        /// <returns></returns>
        public DrillWidgetsInfo GetCurrentWidgets(string file, Range cells, int max = 100, bool includeMetrics = false) {
			var result = new DrillWidgetsInfo();
			var app = cells.Application;

			try {
				if (cells.IsNullOrEmpty()) return result;

				//get widgets on the sheet
				var widgetsInFile = WP.Widgets.For(file);

				//loop over all the selected cells
				int checkedAmount = 0;
				// max caps the work per selection: with the default 100, the loop breaks while the
				// 100th cell is counted, so at most 99 cells are checked.
				foreach (Range rngCell in cells) {
					checkedAmount++;
					if (checkedAmount == max) break;

					//look for widgets by function with named keys inside
					var drCellInfoList = TryExtractDrFunctions(widgetsInFile, rngCell, app, includeMetrics, file);
					// Unloaded metric calls are collected for every cell, even when a later branch
					// adds a widget and moves on.
					result.UnloadedMetricCalls.AddRange(drCellInfoList.UnloadedMetricCalls);

					// A cell matched by the fn-name function skips the dr-function results of the
					// same cell.
					var widgetWrapFnName = TryGetDRFnName(widgetsInFile, rngCell);
					if (widgetWrapFnName != null) {
						result.WidgetsWrap.Add(widgetWrapFnName);
						continue;
					}

					//look in a cell containing drfunction(dr____) and the dr____ is a name of range with a key inside
					//look for widgets by a range with a name like drDetails or drDetailsb1f19c4cc59c4cf098a262fceba9170a with the widget key
					if (drCellInfoList.WidgetsWrap.Any()) {
						drCellInfoList.WidgetsWrap.ForEach(a => result.WidgetsWrap.Add(a));
                        continue;
                    }

                    // Charts are found by the key held in the name of their list object.
                    if (rngCell.ListObject != null) {
						var chartKey = WidgetBaseInfo.TryGetKeyFromListName(rngCell.ListObject.Name);
						if (!chartKey.IsNullOrWhiteSpace()) {
							// A Chart-kind widget with the key is preferred; any widget with that
							// key is the fallback.
							var widgetChart = WP.Widgets.For(file).GetWidgetByKey(chartKey, WidgetKind.Chart) ?? WP.Widgets.For(file).GetWidgetByKey(chartKey);
							if (widgetChart == null) continue;
							result.WidgetsWrap.Add(new WidgetWrap {
                                Widget = widgetChart,
                                Cell = rngCell
                            });
                            continue;
                        }
                    }

					//lastly try getting a widget from a simple cell with legacy metadata
					var widgetObject = TryGetOldReportWidget(widgetsInFile, rngCell);
					if (widgetObject != null) {
						result.WidgetsWrap.Add(new WidgetWrap {
                            Widget = widgetObject,
                            Cell = rngCell
                        });
                    }
				}
			} catch (Exception ex) {
				ex.LogExceptionError(nameof(GetCurrentWidgets));
			}

			return result;
		}

		/// <summary>
		/// Gets old report widget.
		/// </summary>
		/// <param name="widgetsForFile"></param>
		/// <param name="cell"></param>
		/// <returns></returns>
		private Widget TryGetOldReportWidget(Widgets widgetsForFile, Range cell) {
			string nameRange = cell.GetSafeRangeName();

			if (nameRange != null) {
				var val = WidgetBaseInfo.TryGetKeyFromNamedRange(nameRange);

				if (!val.IsNullOrWhiteSpace()) {
					var widgetObject = widgetsForFile.GetWidgetByKey(val);
					return widgetObject;
				}
			}

			return null;
		}

		/// <summary>
		/// Creates a cell for the filter name.
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="filterFunction"></param>
		/// <param name="controlNameRange"></param>
		/// <param name="fontColor"></param>
		/// <param name="cell"></param>
		/// <returns></returns>
		public Range CreateAndFormatFilterNameCell(FilterBase filter, string filterFunction, string controlNameRange, Color fontColor, Range cell) {
			return CreateAndFormatCell($"={filterFunction}({controlNameRange}, {filter.Id})", null, null,
				filter.NameNamedRange, fontColor, cell, true);
		}

		public Range CreateAndFormatFilterNameCell(FilterBase filter, string filterFunction, string controlNameRange, Color fontColor, string name, Range cell) {
			return CreateAndFormatCell(
				$"={filterFunction}(\"{filter.KeyForFilterFunction}\", {controlNameRange}, {filter.Id}, {name.AddQuotes()})", null,
				null,
				filter.NameNamedRange, fontColor, cell, true);
		}

		/// <summary>
		/// Creates a cell for a report widget
		/// </summary>
		/// <param name="formula"></param>
		/// <param name="value"></param>
		/// <param name="format"></param>
		/// <param name="namedRange"></param>
		/// <param name="fontColor"></param>
		/// <param name="cell">reference of the cell that need to formatted</param>
		/// <param name="isBold"></param>
		/// <returns></returns>
		public Range CreateAndFormatCell(string formula, string value, string format, string namedRange, Color fontColor, Range cell, bool isBold) {
			var oCell = cell;
			// The formula is set first, so a non-null value replaces it in the cell.
			oCell.TrySetFormula(formula);

			if (value != null) {
				oCell.TrySetValue(value);
			}

			if (format != null) {
				oCell.NumberFormat = format;
			}

			oCell.Font.Bold = isBold;
			oCell.TrySetFontColor(fontColor);
			// Unlocked so users can still edit the cell when the sheet is protected.
			oCell.TryLock(false);

			if (namedRange != null) {
				oCell.TrySetName(namedRange);
			}

			return oCell;
		}

		/// <summary>
		/// Creates a cell displayed in the workbook responsible for its actual value.
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="filterFunction"></param>
		/// <param name="controlNameRange"></param>
		/// <param name="name"></param>
		/// <param name="cell"></param>
		/// <returns></returns>
		public Range CreateAndFormatFilterValueCell(FilterBase filter, string filterFunction, string controlNameRange, string name, Range cell) {
			// Cleared before writing so old content and formats don't stay on the reused cell.
			cell.TryClear();
			cell.TrySetFormula(
				$"={filterFunction}(\"{filter.KeyForFilterFunction}\", {controlNameRange}, {filter.Id}, {name.AddQuotes()})");
			cell.TryLock(false);
			cell.TrySetName(filter.ValueNamedRange);

			return cell;
		}

		public Range CreateAndFormatFilterValueCell(FilterBase filter, string filterFunction, string controlNameRange, Range cell) {
			cell.TryClear();
			cell.TrySetFormula($"={filterFunction}({controlNameRange}, {filter.Id})");
			cell.TryLock(false);
			cell.TrySetName(filter.ValueNamedRange);

			return cell;
		}

		#region RunDataFunction tasks

		public List<string> GetTalveZoFunctionsList(Range cell, string functionName) {
			return GetTalveZoFunctionsList(cell.TryGetFormula(), functionName);
		}

		public List<string> GetTalveZoFunctionsList(string formulas, string functionName) {
			var drList = new List<string>();

			// Matches ignore case; each search resumes one character past the last hit, so nested
			// or overlapping calls are all returned.
			int foundDrPos = formulas.IndexNoCase(functionName);
			while (foundDrPos > -1) {
				int pos = ParenthesesValidator.GetFirstBalancedPosition(formulas, foundDrPos);
				// A call whose parentheses never balance is left out but does not stop the search.
				if (pos != -1) {
					drList.Add(formulas.Substring(foundDrPos, pos - foundDrPos + 1));
				}

				foundDrPos = formulas.IndexNoCase(functionName, ++foundDrPos);

			}

			return drList;
		}

		public List<object> RunNewDrFunctionAsObjectList(Range cell, Application app, string oldFunction, string newFunction) {
			// The last return value is cleared first so a failed evaluation returns an empty or
			// null result, not the one from an earlier call.
			CustomFunctionsInterface.ClearLastReturnValue();
			RunNewDrFunction(cell, app, oldFunction, newFunction);
			return CustomFunctionsInterface.GetLastReturnValue();
		}

		public List<object> RunNewDrFunctionAsObjectList(string formula, Application app, string oldFunction, string newFunction) {
			CustomFunctionsInterface.ClearLastReturnValue();
			RunNewDrFunction(formula, app, oldFunction, newFunction);
			return CustomFunctionsInterface.GetLastReturnValue();
		}

		public object RunNewDrFunction(string formula, Application app, string oldFunction, string newFunction) {
			LogHelper.Info("Try to replace the datafunction with eval function");
			// Every case-insensitive occurrence of oldFunction is replaced, including inside
			// strings or longer names that contain it.
			var evalFormulaUpdated = formula.ReplaceCaseInsensitive(oldFunction, newFunction);
			if (evalFormulaUpdated == null) {
				LogHelper.Error("Error evaluating function");
				return null;
			}
			LogHelper.Info("Evaluating the new formula " + evalFormulaUpdated);
			// Evaluate runs the rewritten formula in Excel's context; on failure it may return an
			// error value rather than throw.
			return app.Evaluate(evalFormulaUpdated);
		}

		public object RunNewDrFunction(Range cell, Application app, string oldFunction, string newFunction) {
			return RunNewDrFunction(cell.TryGetFormula(), app, oldFunction, newFunction);
		}

		#endregion RunDataFunction tasks

		/// <summary>
		/// Gets relevant cells across sheets (with precedents functionality).
		/// iteration parameter is used to prevent Stack Overflow error.
		/// </summary>
		/// <param name="context">calling context with file path</param>
		/// <param name="app"></param>
		/// <param name="range"></param>
		/// <param name="iteration"></param>
		/// <param name="lookInPrecedents"></param>
		/// <param name="includeMetrics">Include metric functions (metric / metricRows) as well as ranged drill widgets.</param>
		/// <returns></returns>
		public CellSelections GetRelevantCellsAcrossSheets(ICallContext context, Application app, Range range, int iteration = 1,
			bool lookInPrecedents = true, bool includeMetrics = false) {
			LogHelper.Info("GetRelevantCellsAcrossSheets");
			var cellSelections = new CellSelections();
			var precedentsDictionary = new Dictionary<string, long>();
			var checkedCells = new HashSet<string> { };

			if (range == null) {
				return cellSelections;
			}
			LogHelper.Info("Initial range to check is " + range.TryGetAddress());

			var rngsList = new List<Range>();
			foreach (Range cell in range) {
				// Single cells are kept; a multi-cell merged item keeps only its first cell, and
				// other multi-cell items are dropped.
				if (cell.CountLarge == 1) {
					rngsList.Add(cell);
				}
				else if (cell.HasMergedCells()) {
					rngsList.Add(cell[0]);
				}
			}

			// Text-based precedent walk derives targets from the formula text; the
			// arrow-driven walk stays behind the flag as a fallback.
			var textWalk = FeatureFlags.DrillDownFeatureFlags.IsPrecedentTextWalkEnabled;
			Workbook precTargetWb = null;
			if (textWalk) {
				try {
					// Names are read from the range's own workbook; when that fails, the active
					// workbook is used, which may hold different names.
					precTargetWb = (Workbook)range.Worksheet.Parent;
				} catch (COMException) { // the range's worksheet may be gone
					precTargetWb = app.ActiveWorkbook;
				}
			}
			var walk = new PrecedentWalk(textWalk, textWalk ? BuildNameTargets(precTargetWb) : null, includeMetrics);
			var sw = System.Diagnostics.Stopwatch.StartNew();
			// Precedent targets are A1 by definition; never explode in R1C1.
			var restoreRefStyle = XlReferenceStyle.xlA1;
			var switchedRefStyle = false;
			try {
				app.ScreenUpdating = false;
				if (textWalk) {
					// The formula parser is an A1 tokenizer, so formulas must be read in A1.
					restoreRefStyle = app.ReferenceStyle;
					if (restoreRefStyle != XlReferenceStyle.xlA1) {
						app.ReferenceStyle = XlReferenceStyle.xlA1;
						switchedRefStyle = true;
					}
				}
				// Recursion always starts at level 1 whatever iteration is passed; iteration and
				// lookInPrecedents are not used here.
				GetPrecedents(context, rngsList, checkedCells, cellSelections, precedentsDictionary, 1, walk);
			} finally {
				if (switchedRefStyle) app.ReferenceStyle = restoreRefStyle;
				sw.Stop();
				// ScreenUpdating must flip back even when the walk throws.
				app.SafeEnableScreenUpdatingAsync(true);
			}
			LogHelper.Info($"Precedent walk summary: collected={cellSelections.Count}, textWalk={textWalk}, " +
				$"skippedDynamicRef={cellSelections.SkippedDynamicRef}, skippedUnresolvedRef={cellSelections.SkippedUnresolvedRef}, " +
				$"elapsedMs={sw.ElapsedMilliseconds}");

			return cellSelections;
		}

		// The choice of precedent-target derivation, per walk.
		private sealed class PrecedentWalk {
			public PrecedentWalk(bool textWalk, IReadOnlyDictionary<string, string> nameTargets, bool includeMetrics = false) {
				TextWalk = textWalk;
				NameTargets = nameTargets;
				IncludeMetrics = includeMetrics;
			}
			public bool TextWalk { get; }
			public bool IncludeMetrics { get; }
			public IReadOnlyDictionary<string, string> NameTargets { get; }
		}

		private void GetPrecedents(ICallContext context, List<Range> rangesList, HashSet<string> checkedCells,
			CellSelections cellsResult, Dictionary<string, long> cellsDictionary, long lngLevel, PrecedentWalk walk) {
			foreach (Range cell in rangesList) {
				Range addedArea = null;
				var currentCell = cell;
				// Protected sheets stop the whole list, not only this cell, because return leaves
				// the loop.
				if (currentCell.Worksheet.ProtectContents) return;

				var lookForFormula = true;
				if (currentCell.Cells.CountLarge > 1) {
					if (currentCell.HasMergedCells()) {
						LogHelper.Info($"Merged cells for {currentCell.TryGetAddress()}");
						currentCell = currentCell[1];
						LogHelper.Info($"New for {currentCell.TryGetAddress()}");
					}
					else {
						try {
							// Multi-cell, unmerged ranges are trimmed to the used range and then
							// to formula cells; SpecialCells throws when none exist, which leaves
							// addedArea null and skips the range.
							addedArea = cell.Application.Intersect(currentCell, currentCell.Worksheet.UsedRange);
						}
						catch (COMException) { // a range became invalid mid walk
							addedArea = currentCell;
						}
						if (addedArea != null) try {
							addedArea = addedArea.SpecialCells(XlCellType.xlCellTypeFormulas, Type.Missing);
						}
						catch (COMException) { // a range became invalid mid walk
							addedArea = null;
						}
						// These cells come from SpecialCells and already hold formulas, so the
						// HasFormula check below is skipped.
						lookForFormula = false;
					}
				}

				if (lookForFormula) {
					if (currentCell.HasFormula) {
						addedArea = currentCell;
					}
				}

				if (addedArea == null) continue;

				LogHelper.Debug($"GetPrecedents -> start iteration for {addedArea.Count} count.");

				// Loop based on iteration path : ex. 1.1.1, 1.1.2, 1.1.3...
				foreach (Range addedCell in addedArea.Cells) {
					var cellAddress = addedCell.TryGetAddress(false, false, XlReferenceStyle.xlA1, true);
					LogHelper.Debug($"GetPrecedents -> check address {cellAddress}");

					// checkedCells guards against cycles: a formula cell is expanded at most once
					// per walk, whichever path reaches it first.
					if (!checkedCells.Contains(cellAddress)) {
						checkedCells.Add(cellAddress);
						TryAddWidget(context.FilePath, addedCell, cellsResult, walk.IncludeMetrics);
						// Pass the exact precedent cell we walked from, so the recursion reads that cell's formula directly.
						GetCellPrecedents(context, addedCell, checkedCells, cellsResult, cellsDictionary, lngLevel + 1, walk);
					}
				}

				// The arrow walk leaves precedent arrows on the sheet; clear them.
				if (!walk.TextWalk) {
					try {
						// ClearArrows runs once per range after all its cells are walked, so
						// arrows drawn by the nested probes are gone before the next range.
						addedArea.Worksheet.ClearArrows();
					}
					catch (Exception ex) {
						ex.LogExceptionError("Error ClearArrows");
					}
				}
			}
		}

		/// <summary>
		/// Text-based precedent walk: parses the formula and resolves each precedent
		/// reference to a Range. INDIRECT/OFFSET are skipped; unresolvable references
		/// are skipped with a warning.
		/// </summary>
		private void GetCellPrecedents(ICallContext context, Range rngCell, HashSet<string> checkedCells,
			CellSelections cellsResult, Dictionary<string, long> cellsDictionary, long lngLevel, PrecedentWalk walk) {
			// Recursion stops at level 10 or on cancellation; each hop through GetPrecedents adds
			// two levels, so a chain is followed for only a few cells.
			if (lngLevel >= 10 || context.Cts.IsCancellationRequested) return;
			if (!walk.TextWalk) {
				GetCellPrecedentsViaArrows(context, rngCell, checkedCells, cellsResult, cellsDictionary, lngLevel, walk);
				return;
			}

			string formula;
			try {
				formula = rngCell.HasFormula ? rngCell.Formula as string : null;
			}
			catch (Exception ex) {
				ex.LogExceptionWarn($"GetCellPrecedents -> could not read formula");
				return;
			}
			if (string.IsNullOrWhiteSpace(formula)) return;

			var analysis = FormulaPrecedents.Analyze(formula);
			// Formulas with INDIRECT or OFFSET are skipped whole, so their static references are
			// not followed either; the flag is kept for the closing summary log.
			if (analysis.HasDynamicReference) {
				// Nothing to resolve; log once per walk.
				if (!cellsResult.SkippedDynamicRef)
					LogHelper.Warn($"GetCellPrecedents -> INDIRECT/OFFSET at {rngCell.TryGetAddress()}; skipping precedent (DR-49879 text walk).");
				cellsResult.SkippedDynamicRef = true;
				return;
			}

			var contextSheet = rngCell.Worksheet;
			var resolvedCount = 0;
			// Distinct stops a reference repeated in one formula from being resolved twice;
			// repeats across formulas are filtered by cellsDictionary.
			foreach (var reference in analysis.References.Distinct()) {
				if (context.Cts.IsCancellationRequested) return;
				if (!TryResolvePrecedentRange(contextSheet, reference, walk.NameTargets, out var precedentRange)) {
					// Plausible references (structured, ranged or sheet-qualified) that
					// refuse to resolve are warned about once per walk.
					if (reference.IndexOf('[') >= 0 || reference.IndexOf(':') >= 0 || reference.IndexOf('!') >= 0) {
						if (!cellsResult.SkippedUnresolvedRef)
							LogHelper.Warn($"GetCellPrecedents -> could not resolve reference '{reference}'; skipping (DR-49879 text walk).");
						cellsResult.SkippedUnresolvedRef = true;
					}
					continue;
				}

				var precedentKey = precedentRange.TryGetAddress(false, false, XlReferenceStyle.xlA1, true);
				// The key carries the sheet (external address form), so the same A1 address on two
				// sheets counts as two precedents.
				if (!string.IsNullOrEmpty(precedentKey) && !cellsDictionary.ContainsKey(precedentKey)) {
					cellsDictionary.Add(precedentKey, lngLevel);
					TryAddWidget(context.FilePath, precedentRange, cellsResult, walk.IncludeMetrics);
					GetPrecedents(context, new List<Range> { precedentRange }, checkedCells, cellsResult, cellsDictionary, lngLevel + 1, walk);
					// Keep the UI alive through large walks.
					if (++resolvedCount % 64 == 0) context.UI.DoEvents();
				}
			}
		}

		/// <summary>
		/// Resolves a precedent reference (A1, range, sheet-qualified A1 or defined name) to a Range.
		/// </summary>
		private static bool TryResolvePrecedentRange(Worksheet contextSheet, string reference,
			IReadOnlyDictionary<string, string> nameTargets, out Range range) {
			range = null;
			if (string.IsNullOrWhiteSpace(reference)) return false;
			var normalized = reference.Trim();

			// A1 first: a range like A1:10 must not be mistaken for a defined name.
			if (FormulaPrecedents.IsCellReference(normalized)) return TryResolveA1(contextSheet, normalized, out range);

			if (nameTargets != null) {
				// Sheet-qualified definition wins over same-named workbook scope.
				if (nameTargets.TryGetValue(contextSheet.Name + "!" + normalized, out var a1InSheet)
					&& FormulaPrecedents.IsCellReference(a1InSheet))
					return TryResolveA1(contextSheet, a1InSheet, out range);
				if (nameTargets.TryGetValue(normalized, out var a1Any)
					&& FormulaPrecedents.IsCellReference(a1Any))
					return TryResolveA1(contextSheet, a1Any, out range);
			}
			return false;
		}

		private static bool TryResolveA1(Worksheet contextSheet, string reference, out Range range) {
			range = null;
			try {
				// LastIndexOf is used so a sheet name containing '!' keeps that character; the
				// address is everything after the last '!'.
				var bang = reference.LastIndexOf('!');
				if (bang >= 0) {
					var sheet = reference.Substring(0, bang).Trim();
					// A quoted sheet name loses its outer quotes and has doubled quotes turned
					// back into one, so 'O''Brien' becomes O'Brien for the Sheets lookup.
					if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
						sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
					var a1 = reference.Substring(bang + 1);
					var workbook = (Workbook)contextSheet.Parent;
					Worksheet targetSheet = (Worksheet)workbook.Sheets[sheet];
					range = targetSheet.Range[a1];
				}
				else {
					range = contextSheet.Range[reference];
				}
				return range != null;
			}
			catch {
				range = null;
				return false;
			}
		}

		// Defined-name targets (case-insensitive; BOTH key forms):
		//   "Name"            -> refersTo  (workbook-scoped names)
		//   "SheetName!Name"  -> refersTo  (sheet-scoped names, which shadow the workbook name)
		// Bare name resolution is sheet-scoped => resolve by sheet-qualified key first,
		// then the unqualified workbook key.
		private static IReadOnlyDictionary<string, string> BuildNameTargets(Workbook wb) {
			var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (wb == null) return dict;
			Microsoft.Office.Interop.Excel.Names names;
			try {
				names = wb.Names;
			}
			catch {
				return dict; // enumeration unavailable -> text walk degrades to "no name targets"
			}
			try {
				var count = names.Count;
				for (var i = 1; i <= count; i++) {
					Name nm = null;
					try {
						nm = names.Item(i);
						var refersTo = nm.RefersTo as string;
						// RefersTo must start with '='; anything else, or an empty value, is
						// skipped before the body is read.
						if (string.IsNullOrEmpty(refersTo) || refersTo[0] != '=') continue;
						var body = refersTo.Substring(1);
						if (!FormulaPrecedents.IsCellReference(body)) continue;
						var nameText = nm.Name;
						if (string.IsNullOrEmpty(nameText)) continue;
						var bang = nameText.LastIndexOf('!');
						if (bang >= 0) {
							// Sheet-scoped: key == the analyzed reference ("'Sheet6'!Revenue growth").
							var sheet = nameText.Substring(0, bang).Trim();
							if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
								sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
							// Sheet-scoped keys are stored with the sheet name unquoted, to match
							// contextSheet.Name + "!" + name in TryResolvePrecedentRange.
							dict[sheet + "!" + nameText.Substring(bang + 1)] = body;
						} else {
							// A later name with the same key, ignoring case, overwrites an earlier
							// one.
							dict[nameText] = body;
						}
					}
					catch { // a name whose definition can't be read is skipped
						continue;
					}
					finally {
						// Each Name is released inside the loop so COM references don't build up
						// over a workbook with many names.
						if (nm != null) Marshal.ReleaseComObject(nm);
					}
				}
			}
			finally {
				Marshal.ReleaseComObject(names);
			}
			return dict;
		}

		/// <summary>
		/// Keeps the original arrow-driven precedent walk behind the text-walk
		/// feature flag (rollback path).
		/// </summary>
		private void GetCellPrecedentsViaArrows(ICallContext context, Range rngCell, HashSet<string> checkedCells,
			CellSelections cellsResult, Dictionary<string, long> cellsDictionary, long lngLevel, PrecedentWalk walk) {
			if (lngLevel < 10) {
				long index = 0;
				long lngNestedLevel;
				bool staleAutomationLoop;
				string prevA1 = null;
				Range precedentRange;
				// Captured once for the whole walk.
				var source = context.FilePath;
				int probes = 0;

				do {
					if (context.Cts.IsCancellationRequested) return;
					index++;
					staleAutomationLoop = true;
					lngNestedLevel = 0;

					while (true) {
						probes++;
						if (context.Cts.IsCancellationRequested) return;
						lngNestedLevel++;
						// ShowPrecedents is called on each probe because NavigateArrow only
						// follows arrows that are drawn on the sheet.
						rngCell.ShowPrecedents();

						try {
							try {
								precedentRange = rngCell.NavigateArrow(true, index, lngNestedLevel);
							}
							catch { // NavigateArrow throws past the last arrow: end of this path
								break;
							}
							var precedentAddress = precedentRange.TryGetAddress(false, false, XlReferenceStyle.xlA1, true);

							// When the navigated cell is the source cell itself, the path has no
							// further precedent at this nesting level.
							if (precedentAddress == rngCell.TryGetAddress(false, false, XlReferenceStyle.xlA1, true)) break;

							// Two probes in a row landing on the same address mean navigation has
							// stopped moving, so the outer loop ends to avoid probing forever.
							if (!prevA1.IsNullOrWhiteSpace() && prevA1 == precedentAddress) {
								staleAutomationLoop = true;
								break;
							}
							prevA1 = precedentAddress;
							TryAddWidget(source, precedentRange.Cells, cellsResult, walk.IncludeMetrics);
							staleAutomationLoop = false;

							// Recurse only into precedents not visited yet.
							if (!cellsDictionary.ContainsKey(precedentAddress)) {
								cellsDictionary.Add(precedentAddress, lngLevel);
								GetPrecedents(context, new List<Range> {precedentRange}, checkedCells, cellsResult, cellsDictionary, lngLevel + 1, walk);
							}

							// The UI is pumped every 10 probes, counted across all arrow paths of
							// this cell.
							if (probes % 10 == 0) context.UI.DoEvents();
						}
						catch (Exception ex) {
							ex.LogExceptionError("");
							staleAutomationLoop = true;
							break;
						}
					}
				} while (!staleAutomationLoop);
			}
		}

		/// <summary>
		/// Gets widgets data from range.
		/// </summary>
		/// <param name="file"></param>
		/// <param name="range"></param>
		/// <param name="cellsResult"></param>
		/// <param name="includeMetrics">Include metric functions (metric / metricRows) as well as ranged drill widgets.</param>
		/// <returns></returns>
		private bool TryAddWidget(string file, Range range, CellSelections cellsResult, bool includeMetrics = false) {
			var currentWidgets = GetCurrentWidgets(file, range.Cells, includeMetrics: includeMetrics);
			cellsResult.AddUnloadedMetricCalls(currentWidgets.UnloadedMetricCalls);
			var widgetsWrap = currentWidgets.WidgetsWrap;

			// Unloaded metric calls are recorded before this check, so they are kept even when no
			// widget is found.
			if (widgetsWrap.IsNullOrEmpty()) return false;

			foreach (var widgetWrap in widgetsWrap) {
				var rangeAddress = widgetWrap.Cell.TryGetAddress();
				var sheetName = widgetWrap.Cell.TryGetParentSheetName();

				if (!rangeAddress.IsNullOrWhiteSpace() && !sheetName.IsNullOrWhiteSpace()) {
					// Dedupe per (key, cell, sheet): metrics repeated across a column/row
					// each keep their own entry; only identical call sites collapse.
					var cellKey = CellSelection.BuildKey(
						widgetWrap.Widget.Config.IsMetric() ? widgetWrap.Widget.KeyAndType : widgetWrap.Widget.Key,
						rangeAddress, sheetName);
					if (!cellsResult.HasKey(cellKey)) {
						LogHelper.Info($"TryAddWidget widget={widgetWrap.Widget.Key} address={widgetWrap.Cell.TryGetAddress()}");
						// Widget and cell are taken verbatim from the wrapper so the cell is guaranteed
						// to belong to the widget.
						cellsResult.Add(new CellSelection { Widget = widgetWrap.Widget, Cell = widgetWrap.Cell, Key = cellKey, AggFunction = widgetWrap.AggName});
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Gets relevant cells (with precedents functionality).
		/// iteration parameter is used to prevent Stack Overflow error.
		/// </summary>
		/// <param name="context">calling context with file path</param>
		/// <param name="range"></param>
		/// <param name="iteration"></param>
		/// <param name="lookInPrecedents"></param>
		/// <returns></returns>
		public CellSelections GetRelevantCells(ICallContext context, Range range, int iteration = 1, bool lookInPrecedents = true) {
			var cellsResult = new CellSelections();
			LogHelper.Info($"GetRelevantCells iteration {iteration}");
			var file = context.FilePath;
			foreach (Range rngCell in range) {
				if (context.Cts.IsCancellationRequested) return cellsResult;

				var drillDownInfo = GetCurrentWidgets(file, rngCell.Cells);
				var widgetsWrap = drillDownInfo.WidgetsWrap;
				// Missing names are gathered even for cells that yield widgets.
				cellsResult.MissingFunctionNamedRanges.UnionWith(drillDownInfo.MissingFunctionNames);

				if (!widgetsWrap.IsNullOrEmpty()) {
					foreach (var widgetWrap in widgetsWrap) {
						cellsResult.Add(new CellSelection {Widget = widgetWrap.Widget, Cell = rngCell});
					}
				}
				else { //that if there is no widget here try look into the formula and see if there is a widget there
					if (lookInPrecedents) {
						var formula = rngCell.TryGetFormula();
						if (!formula.IsNullOrWhiteSpace() && formula.StartsWith("="))
						try {
							// Recursion into DirectPrecedents goes on while iteration is below 10;
							// DirectPrecedents throws when there are none, which is logged here.
							cellsResult.AddRange(GetRelevantCells(context, rngCell.DirectPrecedents, iteration + 1, iteration < 10));
						}
						catch (Exception ex) {
							ex.LogExceptionError($"Failed to add formula {formula}");
                        }
                    }
				}
			}
			return cellsResult;
		}

		public void ClearConditionalFormatting(_Worksheet sh, string formulaContained) {
			try {
				// SpecialCells throws when the sheet has no conditional formats, and the outer
				// catch turns that into a warning and leaves the sheet untouched.
				var formatConditionsCells = sh.UsedRange.SpecialCells(XlCellType.xlCellTypeAllFormatConditions);
				if (formatConditionsCells == null) return;

				foreach (Range cell in formatConditionsCells) {
					try {
						if (cell.FormatConditions == null) continue;
						// Walks from the last index down to 1 because deleting a condition shifts
						// the later indexes down; walking upward would skip the condition after
						// each deletion.
						for (var i = cell.FormatConditions.Count; i > 0 ; i--) {
							try {
                                dynamic conditionFormat = cell.FormatConditions[i];
								// Only conditions of type 2 whose first formula contains the text
								// are removed, ignoring case; other condition types are left alone
								// even if their formula matches.
								if (conditionFormat.Type == 2 && StringUtils.ContainsNoCase(conditionFormat.Formula1, formulaContained)) {
									LogHelper.Info($"Remove address {cell.get_Address()} for conditional format deletion");
									ConditionalFormattingExtensions.TryDelete(conditionFormat);
								}
							}
							catch (Exception ex) {
								ex.LogExceptionWarn($"ClearConditionalFormatting iteration formats {formulaContained}.");
							}
						}
					}
					catch (Exception ex) {
						ex.LogExceptionWarn($"ClearConditionalFormatting iteration cells {formulaContained}.");
					}
				}
			}
			catch (Exception ex) {
				ex.LogExceptionWarn($"ClearConditionalFormatting {formulaContained}.");
			}
		}
	}
}

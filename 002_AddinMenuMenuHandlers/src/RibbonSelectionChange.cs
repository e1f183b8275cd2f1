/*
 * Reacts to worksheet selection changes. When the first selected cell holds a recognized filter
 * formula, it opens the matching table, function, widget or global filter flow; otherwise, while
 * the graphic window is open, it runs a drill-down highlight over the selection. Init subscribes
 * both global events once, guarded by a static flag. Closing the graphic window clears the
 * drill-down conditional formatting, highlight and named range. Selections that arrive while one
 * is still being handled are dropped.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using DotNetUtils;
using ExcelExtensions;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using AddinInterfaces.Models.Widgets;
using AddinAPI;
using AddinAPI.CommonTasks;
using Microsoft.Office.Interop.Excel;

namespace AddinMenu.MenuHandlers
{
	[MenuHandler(Names = new string[] { "selection_change" }, IsRibbon = false)]
	public class RibbonSelectionChange : FiltersButtonBase
	{
		// Re-entrancy guard set for the whole of Do and cleared in finally, so a selection change
		// fired while a dialog or drill-down is awaited returns at once instead of nesting.
		private bool _isSelecting;

		// Static, so only the first Init across all instances subscribes; the handlers stay bound
		// to that first instance.
		private static bool _initialized;

		protected override bool EnableStopEditingMessage => false;

		protected override bool EnableManualCalsMessage => true;

		public override void Init()
		{
			if (!_initialized)
			{
				Ctrl.GlobalEvents.ElectronGraphicWindowStateChanged += WP_ElectronGraphicWindowStateChanged;
				Ctrl.GlobalEvents.WorksheetSelectionChange += GlobalEvents_WorksheetSelectionChange;
				_initialized = true;
			}
		}

		// Event handler declared async void; Do catches and logs its own exceptions, so none
		// escape to the event source.
		private async void GlobalEvents_WorksheetSelectionChange(ICallContext context)
		{
			BeforeDo(context);
			await Do(context);
		}

		public override async Task Do(ICallContext contextSource)
		{
			if (_isSelecting || IsRunningOrLoading(contextSource, false))
			{
				return;
			}
			try
			{
				_isSelecting = true;
				// The event parameter is expected to be the selected Range; a cast failure is
				// caught and logged below.
				Microsoft.Office.Interop.Excel.Range range = (Microsoft.Office.Interop.Excel.Range)contextSource.Param;
				if (range == null)
				{
					return;
				}
				// Works on a clone with its own cancellation token source, which the using block
				// disposes when handling ends.
				ICallContext context = CallContext.CloneWithNewToken(contextSource);
				using (context.Cts)
				{
					FilterBaseInfo filterBaseInfo = null;
					if (range.CountLarge > 0)
					{
						// Only the first cell of the selection is inspected; the dynamic result is
						// converted to FilterBaseInfo on assignment.
						dynamic filterBaseInfoFromFormula = AddinInterfaces.Models.Filters.Filter.GetFilterBaseInfoFromFormula(context.FilePath, range[1, Type.Missing], context.RunningApp.App.AsExcelApp(), Ctrl.Functions.FilterFunction, Ctrl.Functions.GlobalFilterFunction, Ctrl.Functions.GlobalFilterFunctionOLD, Ctrl.Functions.FilterFunctionGetParams, Ctrl.Functions.TableFilterFunction, Ctrl.Functions.TableListFunction, Ctrl.Functions.FunctionFilterFunction, Ctrl.Functions.FunctionListFunction, Ctrl.Functions.TableListDateFunction, Ctrl.Functions.FunctionListDateFunction, Ctrl.AddinTasks);
						filterBaseInfo = filterBaseInfoFromFormula;
					}
					if (filterBaseInfo != null)
					{
						try
						{
							// Filters require automatic calculation; in manual mode the user is
							// told and no filter opens.
							if (!Ctrl.WP.IsAutoCalculateMode(context))
							{
								Ctrl.Alerts.InfoMessage(Ctrl.RM.GetString("ExcelCalculationsSetToAuto"));
								return;
							}
							// Table filters take precedence over function filters; everything else
							// takes the widget or global path.
							if (filterBaseInfo.IsTable)
							{
								await DoTableFilter(context, filterBaseInfo.Field, context.File.GetRibbonFilter(filterBaseInfo.Field));
								return;
							}
							if (filterBaseInfo.IsFunction)
							{
								await DoFunctionFilter(context, filterBaseInfo);
								return;
							}
							await DoWidgetOrGlobalFilter(context, filterBaseInfo);
							return;
						}
						finally
						{
							// Runs on every exit from the filter branch, including the
							// manual-calculation return, so the ribbon state is refreshed.
							Ctrl.UI.InvalidateRibbon();
						}
					}
					// Reached only when the first cell held no filter formula.
					if (Ctrl.WP.IsElectronOpenedNow)
					{
						// Only the part of the selection inside the used range is highlighted.
						InitializeGraphHighlight(context.RunningApp.App.AsExcelApp().IntersectWithUsedRange(range), context);
					}
				}
			}
			catch (Exception ex2)
			{
				ExceptionUtils.LogExceptionError(ex2, "RibbonController_SheetSelectionChange");
			}
			finally
			{
				_isSelecting = false;
			}
		}

		private void InitializeGraphHighlight(Microsoft.Office.Interop.Excel.Range? cells, ICallContext context)
		{
			LogHelper.Info("Electron opened, start DrillDownVisualTask for " + context.FilePath);
			DrillDownVisualTask drillDownVisualTask = new DrillDownVisualTask(Ctrl.WP, Ctrl.GraphicHighlight, Ctrl.Functions, Ctrl.AddinTasks, Ctrl.NameRangesManager, (Widgets currentWidgets) => GetWidgetFromDialog(context, currentWidgets, false));
			drillDownVisualTask.SelectedCells = cells;
			// Result blocks the calling thread until the drill-down task completes.
			bool result = drillDownVisualTask.Run(context).Result;
			LogHelper.Info($"InitializeGraphHighlight result={result}");
		}

		private void WP_ElectronGraphicWindowStateChanged(bool prevState, bool newState)
		{
			LogHelper.Info($"WP_ElectronGraphicWindowStateChanged newState={newState}");
			bool isElectronOpenedNow = Ctrl.WP.IsElectronOpenedNow;
			try
			{
				// Cleanup runs only when the window closes. The inner try lets highlight and name
				// removal still run if clearing the formatting fails.
				if (!isElectronOpenedNow)
				{
					try
					{
						Ctrl.AddinTasks.ClearConditionalFormatting(Ctrl.WP.ActiveWorksheet, "dr_graphical_drilldown");
					}
					catch (Exception ex)
					{
						ExceptionUtils.LogExceptionError(ex, "WP_ElectronGraphicWindowStateChanged->SpecialCells");
					}
					Ctrl.GraphicHighlight.ClearGraphicalHighlight(Ctrl.WP.ActiveFile, Ctrl.WP.ActiveWorksheet.Name);
					Ctrl.NameRangesManager.TryDeleteName(Ctrl.WP.ActiveWorkBook, "dr_graphical_drilldown");
				}
			}
			catch (Exception ex)
			{
				ExceptionUtils.LogExceptionError(ex, "WP_ElectronGraphicWindowStateChanged");
			}
		}

		// Registered with IsRibbon false, so it supplies no bitmap or label.
		public override Bitmap? GetBitmap(ICallContext context)
		{
			return null;
		}

		public override string? GetLabel(ICallContext context)
		{
			return null;
		}
	}
}

/*
 * Finds, creates, updates, deletes and re-positions publish items in an Excel workbook: charts and
 * workbook names whose names contain the publish prefix. GetObjects scans the chart objects on
 * each worksheet and then the workbook's names, and collects the matches into a PublishItems list.
 * Create and Update give a selected range two companion names, one for its first cell and one for
 * its last, built by GetStartEndNames. Delete removes those companions. Redraw compares each range
 * with its companions and rebuilds the range when a corner differs. In GetObjects and Redraw, a
 * failure on one item is logged and the loop moves on.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using DotNetUtils;
using AddinInterfaces.Models;
using ExcelExtensions;
using AddinInterfaces.Interfaces;

namespace AddinInterfaces.Draw
{
    public class PublishObjectDraw
    {
        /// <summary>
        /// Charts are added before names, so chart items come first in the returned list. For a
        /// chart, Address holds the result of TryGetChartTitle rather than a cell address.
        /// </summary>
        public static PublishItems GetObjects(ICallContext context)
        {
            PublishItems publishItems = new PublishItems();

            Excel.Workbook workbook = context.RunningApp.Document.AsWorkbook();
            foreach (Excel.Worksheet worksheet in workbook.Worksheets)
            {
                foreach (Excel.ChartObject co in (Excel.ChartObjects)worksheet.ChartObjects())
                {
                    // The try sits inside the loop, so a chart that throws is logged and the
                    // remaining charts are still scanned.
                    try
                    {
                        Excel.Chart chart = co.Chart;
                        string name = co.Name;
                        if (name.ContainsNoCase(PublishNames.PublishPrefix))
                        {
                            publishItems.Add(new PublishChartItem()
                            {
                                Name = name,
                                Object = chart,
                                Type = PublishSelectorType.chart,
                                Sheet = worksheet.Name,
                                Address = chart.TryGetChartTitle()
                            });

                        }
                    }
                    catch (Exception e)
                    {
                        e.LogExceptionError("Get charts.");
                    }
                }
            }

            // The outer try guards the reading of workbook.Names itself, and the inner try guards
            // each name, so one failing name does not end the scan.
            try
            {
                Excel.Names names = workbook.Names;
                if (names != null)
                {
                    foreach (Excel.Name range in names)
                    {
                        try
                        {
                            if (range.Name.ContainsNoCase(PublishNames.PublishPrefix))
                            {
                                string address = string.Empty;
                                string worksheetName = string.Empty;
                                // If reading RefersToRange throws, the catch below logs the error
                                // and this name is not added.
                                Excel.Range r = range.RefersToRange;
                                // When the range is null or empty, the item is still added, with
                                // an empty Sheet and Address. Sheet can also end up null if
                                // TryGetParentSheet returns null.
                                if (!r.IsNullOrEmpty())
                                {
                                    address = r.TryGetAddress();
                                    worksheetName = r.TryGetParentSheet()?.Name;
                                }

                                publishItems.Add(new PublishRangeItem()
                                {
                                    Name = range.Name,
                                    Object = range,
                                    Type = PublishSelectorType.range,
                                    Sheet = worksheetName,
                                    Address = address
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            e.LogExceptionError("GetObjects->Name loop");
                        }
                    }
                }

            }
            catch (Exception e)
            {
                e.LogExceptionError("GetObjects->Ranges");
            }
            return publishItems;
        }

        /// <summary>
        /// Boundary names are rebuilt from the selected object's name, not from the item's stored
        /// name. Only range selections get them. The method returns true in every case that does
        /// not throw.
        /// </summary>
        public static bool Update(ICallContext context, PublishItem publishItem, ISelectedObject selectedObject)
        {
            publishItem.UpdateObject(selectedObject);
            CreateBoundariesNameRange(context, selectedObject, selectedObject.Name);
            return true;
        }
    

        public static string Create(ICallContext context, ISelectedObject selectedObject)
        {

            // Example from the naming scheme: with timestamp 165636444 the new name is
            // $PublishObject_165636444, which GetStartEndNames later maps to
            // $PublishObjectStartCell_165636444 and $PublishObjectEndCell_165636444.
            long unixTimestamp = DateUtils.UnixTimestampLong(DateTime.UtcNow);
            string nameRange = $"{PublishNames.PublishPrefix}_{unixTimestamp}";

            string name = selectedObject.Name;

            // An object whose name already contains the prefix is returned unchanged, and no new
            // boundary names are made for it.
            if (!name.ContainsNoCase(PublishNames.PublishPrefix))
            {
                LogHelper.Info("Creating named range " + nameRange);
                // An empty string signals that the rename failed, so callers must check for it
                // before using the result.
                if (!selectedObject.Rename(nameRange))
                {
                    return string.Empty;
                }
                // Boundary names are created only after a successful rename, and they are derived
                // from the new name.
                CreateBoundariesNameRange(context, selectedObject, nameRange);
                name = nameRange;
            }

            return name;
        }

        /// <summary>
        /// Returns true once the switch completes, for either type. A type that matches neither
        /// case leaves the workbook unchanged.
        /// </summary>
        public static bool Delete(ICallContext context, PublishItem publishItem)
        {

            switch (publishItem.Type)
            {
                case PublishSelectorType.range:
                    string name = publishItem.Name;

                    // The cast relies on range items holding an Excel.Name, which is what
                    // GetObjects stores for them.
                    Excel.Name selectionName = (Excel.Name)publishItem.Object;
                    selectionName.SafeDelete();

                    // The companion names are derived from the item's Name string, so they can
                    // still be found after the Excel name has been deleted.
                    Tuple<string, string> names = GetStartEndNames(name);

                    Excel.Application app = context.RunningApp.App.AsExcelApp();

                    app.RemoveNamedRange(names.Item1);
                    app.RemoveNamedRange(names.Item2);

                    break;

                // Renaming a chart to "Chart" removes the prefix, so the next GetObjects call no
                // longer picks it up.
                case PublishSelectorType.chart:
                    ((Excel.Chart)publishItem.Object).TryRenameChart("Chart");
                    break;
            }


            return true;
        }

        // Setting new name prefix for start and end named ranges
        // $PublishObject_165636444 -> $PublishObjectStartCell_165636444
        private static Excel.Range CreateStartNameRange(Excel.Application app, Excel.Range range, string startName)
        {
            // Names the first cell of the range with startName. The return value is whatever
            // TryApplyNameToRange yields.
            Excel.Range startRange = range.GetStart();

            return startRange.TryApplyNameToRange(app, startName);
        }

        // Setting new name prefix for start and end named ranges
        // $PublishObject_165636444 -> $PublishObjectEndCell_165636444
        private static Excel.Range CreateEndNameRange(Excel.Application app, Excel.Range range, string endName)
        {
            // Names the last cell of the range with endName, mirroring CreateStartNameRange.
            Excel.Range endRange = range.GetEnd();

            return endRange.TryApplyNameToRange(app, endName);
        }

        /// <summary>
        /// Only range items are adjusted. A chart item's Object is not an Excel.Name, so range
        /// stays null and the item is only logged.
        /// </summary>
        public static void Redraw(ICallContext context)
        {
            // ReDraw published items.
            PublishItems publishItems = GetObjects(context);

            foreach (PublishItem publishItem in publishItems)
            {
                try
                {
                    Excel.Name namedRange = publishItem.Object as Excel.Name;
                    Excel.Range range = namedRange?.RefersToRange;
                    LogHelper.Info($"Redraw Published item {publishItem.Name} Address={publishItem.Address} Worksheet={publishItem.Sheet}");

                    if (range != null)
                    {
                        LogHelper.Info($"Redraw Range data {range.TryGetName()} Address={range.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]} Worksheet={range.Worksheet.Name}");
                        Excel.Range startRange = range.GetStart();
                        Excel.Range endRange = range.GetEnd();

                        Tuple<string, string> names = GetStartEndNames(publishItem.Name);

                        Excel.Application app = context.RunningApp.App.AsExcelApp();

                        // When adjust start and end position of PublishObject range to new created range by user

                        // Check does start cell exist in worksheet and named range $PublishObjectStartCell_165636444 does exist in workbook
                        Excel.Range adjustStartRange = app.GetCellByNamedRange(names.Item1);
                        // A missing companion is recreated from the current corner. That corner
                        // then matches on this pass, so nothing is adjusted because of it.
                        if (adjustStartRange.IsNullOrEmpty())
                        {
                            // ok.. create new one
                            adjustStartRange = CreateStartNameRange(app, range, names.Item1);

                        }



                        Excel.Range adjustEndRange = app.GetCellByNamedRange(names.Item2);
                        if (adjustEndRange.IsNullOrEmpty())
                        {
                            // ok.. create new one
                            adjustEndRange = CreateEndNameRange(app, range, names.Item2);

                        }

                        // The flag is set when either corner differs from its companion. Example:
                        // the range is A1:C5, the start companion is A1 and the end companion is
                        // C7. The end check differs, so the name is reassigned to A1:C7.
                        bool adjustTopLeft = false;
                        // check current rangetop left cell == $PublishObjectStartCell_165636444  
                        if (!startRange.IsSameRange(adjustStartRange))
                        {
                            adjustTopLeft = true;
                        } // chneck current range bottom ridght cell = $PublishObjectEndCell_165636444 
                        else if (!endRange.IsSameRange(adjustEndRange))
                        {
                            adjustTopLeft = true;
                        }

                        if (!adjustTopLeft)
                        {
                            LogHelper.Info($"Redraw No adjustments are needed");
                            continue;

                        }

                        LogHelper.Info($"Redraw adjust to new range StartCell={adjustStartRange.TryGetAddress()} EndCell={adjustEndRange.TryGetAddress()}");
                        // adjust data range publish object
                        Excel.Range newRange = (range.Worksheet.Range[adjustStartRange.TryGetAddress(), adjustEndRange.TryGetAddress()]).AsRange();
                        // Applying the item's name to the new range moves the publish name there.
                        // The companion names stay where they are.
                        newRange.TrySetName(publishItem.Name);

                        LogHelper.Info($"Redraw After change Name={newRange.TryGetName()} Address={newRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]} Worksheet={newRange.Worksheet.Name}");
                    }

                }
                catch (Exception e)
                {
                    e.LogExceptionError("Redraw published item");
                }
            }

        }

        /// <summary>
        /// Create named boundaries accordig to selected object (current Selection)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="selectedObject"></param>
        /// <param name="name"></param>
        private static void CreateBoundariesNameRange(ICallContext context, ISelectedObject selectedObject, string name)
        {
            // Selections that are not a SelectedRange, such as charts, get no boundary names.
            SelectedRange selectedRange = selectedObject as SelectedRange;
            if (selectedRange == null)
                return;

          
            Tuple<string, string> names = GetStartEndNames(name);
            Excel.Application app = context.RunningApp.App.AsExcelApp();
            // setting adjust names to current Named range 
            CreateStartNameRange(app, selectedRange.Range, names.Item1);
            CreateEndNameRange(app, selectedRange.Range, names.Item2);
        }

        /// <summary>
        /// string.Replace swaps every occurrence of the prefix. If the prefix is absent, both
        /// returned names equal the input.
        /// </summary>
        private static Tuple<string, string> GetStartEndNames(string publishItemName)
        {
            // Setting new name prefix for start and end named ranges
            // $PublishObject_165636444 -> $PublishObjectStartCell_165636444
            string startName = publishItemName.Replace(PublishNames.PublishPrefix, PublishNames.PublishStartCellPrefix);

            // Setting new name prefix for start and end named ranges
            // $PublishObject_165636444 -> $PublishObjectEndCell_165636444
            string endName = publishItemName.Replace(PublishNames.PublishPrefix, PublishNames.PublishEndCellPrefix);

            // Item1 is the start-cell name and Item2 is the end-cell name, and every caller relies
            // on this order.
            return new Tuple<string, string>(startName, endName);
        }
    }
}

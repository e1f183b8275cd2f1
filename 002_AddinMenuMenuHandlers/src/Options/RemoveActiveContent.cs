/*
 * After the user confirms, it removes every shape that has OLE content from all worksheets of the
 * active workbook. It works in two passes: it first walks each sheet's Shapes collection and
 * gathers the matching shapes with their details logged, then deletes the gathered list. A failure
 * on one shape is logged and skipped, so one bad object does not stop the rest. A closing message
 * box reports how many were found and how many were deleted.
 */
using AddinAPI;
using AddinInterfaces.Interfaces;
using DotNetUtils;
using Talvezo.DotNet.WinUtils;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelExtensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace AddinMenu.MenuHandlers.Options
{
  [MenuHandler(Names = new string[] { "remove_active_content" })]
  public class RemoveActiveContent : MenuHandlerBase
  {
    public async override Task Do(ICallContext context)
    {
      LogHelper.Info("remove_active_content");
      // Any answer other than Yes, including closing the dialog, returns before the workbook is
      // touched.
      if (System.Windows.Forms.MessageBox.Show("This operation will remove ActiveX content from your file.\r\nAre you sure?", Ctrl.RM.GetString("TalveZo"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
        return;
      try
      {
        Excel.Workbook activeWorkbook = context.RunningApp.Document.AsWorkbook();
        // Shapes are collected first and deleted afterwards, because deleting inside the index
        // loop would renumber the collection and skip the next shape.
        List<Excel.Shape> shapesToDelete = new List<Excel.Shape>();
        int nrFound = 0;
        foreach (Excel._Worksheet activeSheet in activeWorkbook.Worksheets)
        {
          if (activeSheet.Shapes != null)
          {
            int count2 = activeSheet.Shapes.Count;
            // Shapes.Item is 1-based, so x runs from 1 to Count inclusive.
            for (int x = 1; x <= count2; ++x)
            {
              // The try wraps a single shape, so an error reading one shape is logged and the loop
              // moves on to the next index.
              try
              {
                Excel.Shape shp = (Excel.Shape)activeSheet.Shapes.Item(x);
                if (shp.OLEFormat != null)
                {
                  LogHelper.Info($"Found name={shp.Name}, sheet={activeSheet.Name} ole={shp.OLEFormat.progID} x={shp.Left} y={shp.Top} cell={shp.TopLeftCell.TryGetAddress()}");
                  shapesToDelete.Add(shp);
                  // nrFound always matches shapesToDelete.Count because both grow together.
                  ++nrFound;
                }
              }
              catch (Exception ex)
              {
                ExceptionUtils.LogExceptionError(ex, $"Worksheet loop {activeSheet.Name}", (Microsoft.Extensions.Logging.ILogger)null, true);
              }
            }
          }
        }
        LogHelper.Info($"About to delete {shapesToDelete.Count} objects");
        int nrDeleted = 0;
        foreach (Excel.Shape shape in shapesToDelete)
        {
          try
          {
            LogHelper.Info($"Deleting name={shape.Name} ole={shape.OLEFormat.progID} x={shape.Left} y={shape.Top} cell={shape.TopLeftCell.TryGetAddress()}");
            shape.Delete();
            // Only deletes that succeed are counted. For example, if three shapes are found and
            // one Delete throws, the summary reads "3 shapes found, 2 deleted".
            ++nrDeleted;
          }
          catch (Exception ex)
          {
            ExceptionUtils.LogExceptionError(ex, $"Delete loop.", (Microsoft.Extensions.Logging.ILogger)null, true);
          }
        }
        System.Windows.Forms.MessageBox.Show($"{nrFound} shapes found, {nrDeleted} deleted.\r\nCheck log for more info.", Ctrl.RM.GetString("TalveZo"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
      }
      catch (Exception ex)
      {
        // Errors that escape the per-shape blocks are logged here, and in that case the summary
        // box is not shown.
        ExceptionUtils.LogExceptionError(ex, "remove_active_content", (Microsoft.Extensions.Logging.ILogger)null, true);
      }
    }

    public override Bitmap GetBitmap(ICallContext context)
    {
      return null;
    }

    public override string GetLabel(ICallContext context)
    {
      return "Remove ActiveX Content";
    }

    public override bool IsEnabled(ICallContext context)
    {
      return !context.FilePath.IsCsvFile();
    }

    public override bool IsLoggedOutVisible(ICallContext context)
    {
      return true;
    }
  }
}

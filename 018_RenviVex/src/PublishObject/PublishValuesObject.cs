/*
 * Refreshes a text shape with a single value fetched for a widget. The value is downloaded as an
 * HTML file into the storage path's "graphs" folder, its first table cell is read, and that text
 * replaces the shape's text. The same filters, date tag and date picker inputs as the picture
 * refresh are sent along with the widget ID. After a successful update, the shape's tags record
 * the refresh time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using HtmlAgilityPack;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointExtensions;

namespace RenviVex.PublishObject
{
    class PublishValuesObject : IPublishGenericObject
    {
        /// <summary>
        /// Returns true only after the text and the refresh tag are both set; null metadata or a
        /// null shape returns false, and exceptions inside the refresh are logged and also give
        /// false.
        /// </summary>
        public async Task<bool> HandlePublish(ICallContext context, object shapeObj, object metaObj, string storagePath, ControlObjects controlObjects)
        {
            try
            {
                PowerPointExtensions.Common.ObjectMetaData objMetaData = metaObj as PowerPointExtensions.Common.ObjectMetaData;
                Shape shape = shapeObj as Shape;
                if (objMetaData == null)
                {
                    LogHelper.Warn("PublishValuesObject HandlePublish-> meta data is null");
                    return false;
                }

                if (shape == null)
                {
                    LogHelper.Warn($"PublishValuesObject HandlePublish-> shape is null {objMetaData.RawString}");
                    return false;
                }
                LogHelper.Info($"PublishValuesObject HandlePublish-> {objMetaData.RawString}");
                try
                {
                    int widgetId = objMetaData.Params[0].ToIntOrZero();

                    string valueDir = Path.Combine(storagePath, "graphs");
                    Directory.CreateDirectory(valueDir);
                    // The GUID keeps each refresh's file name unique, e.g. widget 42 gives
                    // 42_<guid>.html.
                    string valuePath = Path.Combine(valueDir, $"{widgetId}_{Guid.NewGuid()}.html");

                    FilterValuesList filtersList = controlObjects.GlobalFilters.For(context.FilePath);

                    
                    var value = controlObjects.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER");


                    // Format is null when no document or date picker settings are available.
                    DatePicker datePicker = new DatePicker()
                    {
                        Value = value,
                        Format = controlObjects.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?
                            .AsPresentation())?.Format
                    };

                    var downloadResult = await controlObjects.PublishObjectsAPI.GetWidgetValue(context, widgetId,
                        valuePath, filtersList, context.File.GetDateTagValueAsNumberOrNull(), datePicker);
                    // An invalid status in Item1 stops the refresh before the file is parsed.
                    if (!downloadResult.Item1.IsValid())
                    {
                        LogHelper.Error("Error refreshing value.");
                        return false;
                    }

                    LogHelper.Info($"html saved at {valuePath}");

                    HtmlDocument doc = new HtmlDocument();
                    doc.Load(valuePath);
                    // Only the inner text of the first td cell is used; if the HTML has no table
                    // or cell, the null node throws and the catch below returns false.
                    var valueString = doc.DocumentNode.SelectSingleNode("//table").SelectSingleNode("//td").InnerText;

                    // The cell text is HTML-decoded so entities such as &amp; show as plain
                    // characters.
                    shape.TextFrame.TextRange.Text = valueString.HtmlDecode();

                    LogHelper.Info("SetTagLastRefreshValueNow.");
                    // The tags are stamped only after the text has been set, so a failed download
                    // or parse leaves the previous refresh time in place.
                    PowerPointExtensions.Common.ValuesRefreshUtils.SetTagLastRefreshValueNow(shape.Tags);
                    return true;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "PublishValuesObject HandlePublish");
                }

                return false;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}

/*
 * Refreshes a picture shape by downloading a widget's image into a "graphs" folder under the
 * storage path and inserting it into the shape. Global filters for the file, the compression
 * setting, the date tag and a date picker value are gathered from the control objects and the call
 * context, then sent with the widget ID to the image download. The result is reported as a bool:
 * missing input, a failed download or any exception during the refresh gives false.
 */
using System.Threading.Tasks;
using AddinInterfaces.Interfaces;
using AddinInterfaces.Models;
using AddinInterfaces.Models.Filters;
using DotNetUtils;
using Talvezo.DotNet.Utils.IO;
using System;
using System.IO;
using PowerPointExtensions;
using Microsoft.Office.Interop.PowerPoint;
using Talvezo.DotNet.WinUtils;

namespace RenviVex.PublishObject
{
    class PublishPictureObject : IPublishGenericObject
    {
        /// <summary>
        /// Returns true only after the image has been placed in the shape; null or mistyped shape
        /// or metadata logs a warning and returns false before any folder or file is created.
        /// </summary>
        public async Task<bool> HandlePublish(ICallContext context, object shapeObj, object metaObj, string storagePath, ControlObjects controlObjects)
        {
            try
            {
                PowerPointExtensions.Common.ObjectMetaData objMetaData = metaObj as PowerPointExtensions.Common.ObjectMetaData;
                Shape shape = shapeObj as Shape;
                if (objMetaData == null)
                {
                    LogHelper.Warn("PublishPictureObject HandlePublish-> meta data is null");
                    return false;
                }

                if (shape == null)
                {
                    LogHelper.Warn($"PublishPictureObject HandlePublish-> shape is null {objMetaData.RawString}");
                    return false;
                }
                LogHelper.Info($"PublishPictureObject HandlePublish-> {objMetaData.RawString}");
                try
                {
                    // The widget ID is taken from the first metadata parameter.
                    int widgetId = objMetaData.Params[0].ToIntOrZero();
                    string imageDir = Path.Combine(storagePath, "graphs");
                    Directory.CreateDirectory(imageDir);
                    // A new GUID in the file name keeps repeated refreshes of the same widget from
                    // writing to the same path, e.g. widget 42 gives 42_<guid>.png.
                    string imagePath = Path.Combine(imageDir, $"{widgetId}_{Guid.NewGuid()}.png");

                    FilterValuesList filtersList = controlObjects.GlobalFilters.For(context.FilePath);

                    // This flag is read once and used twice: it goes to the download request and
                    // decides whether the saved image is rescaled before insertion.
                    var isCompressImages = controlObjects.DataStorage.IsPublishCompressImages(context.RunningApp.Document);

                    var value = controlObjects.NameRangesManager.GetValue<long>(context, "DR_DATE_PICKER");


                    // Format stays null when there is no running document or no date picker
                    // settings, through the null-conditional chain.
                    DatePicker datePicker = new DatePicker()
                    {
                        Value = value,
                        Format = controlObjects.DataStorage.GetDatePickerSettings(context.RunningApp?.Document?
                            .AsPresentation())?.Format
                    };

                    var downloadResult = await controlObjects.PublishObjectsAPI.GetWidgetImage(context, widgetId,
                        imagePath, 600, objMetaData.Format.ToIntOrDefault(300),

                        filtersList, context.File.GetDateTagValueAsNumberOrNull(), datePicker, isCompressImages);
                    // Item1 of the download result carries the status; when it is not valid,
                    // nothing is inserted into the shape.
                    if (!downloadResult.Item1.IsValid())
                    {
                        LogHelper.Error("Error refreshing image.");
                        return false;
                    }
                    LogHelper.Info($"Graph saved at {imagePath}");

                    var imageToCopy = imagePath;
                    //resolution 1920 - 16:9
                    if (isCompressImages)
                    {
                        // Scaling returns a path, and that path is what gets inserted and then
                        // deleted below.
                        imageToCopy = ImageUtils.ScaleImage(imagePath, 1920, 1080);
                    }
                    
                    shape.AddImageWithScale(imageToCopy, objMetaData);
                    // The inserted file is deleted once the shape holds the image.
                    FilesUtils.SafeDeleteFile(imageToCopy, 2);

                    return true;
                }
                catch (Exception ex)
                {
                    ExceptionUtils.LogExceptionError(ex, "PublishPictureObject HandlePublish");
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

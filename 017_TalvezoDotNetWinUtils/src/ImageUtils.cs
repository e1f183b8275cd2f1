/*
 * Shrinks images to fit a bounding box while keeping their aspect ratio, and saves the results to
 * files. The Image overload of ScaleImage does the resizing, and both the path overload and
 * CreateTemp build on it. CreateTemp writes the bytes to a file named with a GUID in the temp
 * folder. The IFileTemp handle it returns deletes that file when disposed.
 */
using System;
using System.Drawing;
using System.IO;

using DotNetUtils;
using Talvezo.DotNet.Utils.IO;

namespace Talvezo.DotNet.WinUtils
{
    public static class ImageUtils
    {
        public static Image ScaleImage(Image image, int maxWidth, int maxHeight)
        {
            // An image that already fits comes back as the same instance, not a copy.
            if (image.Width <= maxWidth && image.Height <= maxHeight)
                return image;

            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            // For example, 4000x3000 into 1920x1080 gives ratioX 0.48 and ratioY 0.36. The smaller
            // ratio, 0.36, produces 1440x1080.
            var ratio = Math.Min(ratioX, ratioY);

            // Truncation can reach zero for extreme shapes; for example, 10000x1 into 100x100
            // gives a height of 0, which Bitmap rejects.
            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            var newImage = new Bitmap(newWidth, newHeight);

            using (var graphics = Graphics.FromImage(newImage))
            {
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return newImage;
        }

        public static string ScaleImage(string imgFile, int maxWidth, int maxHeight)
        {
            // The output goes next to the source under a new GUID name, and the source file stays
            // in place.
            var imgScaledPath = Path.Combine(Path.GetDirectoryName(imgFile), $"{Guid.NewGuid().ToString()}.png");
            using (Image image = Image.FromFile(imgFile))
            {
                using (var newImage = ImageUtils.ScaleImage(image, maxWidth, maxHeight))
                {
                    LogHelper.Info($"Saving reduced file size Old: w={image.Width} h={image.Height}. New: w={newImage.Width} h={newImage.Height} to {imgScaledPath}.");
                    newImage.Save(imgScaledPath);
                }
            }

            return imgScaledPath;
        }

        /// <summary>
        /// Ties the file's lifetime to the handle: Dispose deletes it through SafeDeleteFile.
        /// </summary>
        private class FileInternal : IFileTemp
        {
            public string FilePath { get; }

            public FileInternal(string filePath)
            {
                FilePath = filePath;
            }

            public void Dispose()
            {
                FilesUtils.SafeDeleteFile(FilePath, 2);
            }
        }

        public interface IFileTemp : IDisposable
        {
            string FilePath { get; }
        }

        /// <summary>
        /// When compress is true, the image is scaled to fit 1920x1080 before it is saved.
        /// Otherwise the bytes are written unchanged. Either way the file name has no extension.
        /// </summary>
        public static IFileTemp CreateTemp(byte[] imageBytes, bool compress = false)
        {
            var tempPath = Path.GetTempPath();
            if (!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);

            string filePath = Path.Combine(tempPath, Guid.NewGuid().ToString());
            try
            {
                if (compress)
                {
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        using (var image = Image.FromStream(ms))
                        {
                            using (var newImage = ImageUtils.ScaleImage(image, 1920, 1080))
                            {
                                newImage.Save(filePath);
                                LogHelper.Info($"Saving reduced file size Old: w={image.Width} h={image.Height}. New: w={newImage.Width} h={newImage.Height} to {filePath}.");
                                return new FileInternal(filePath);
                            }
                        }
                    }
                }
                else
                {
                    File.WriteAllBytes(filePath, imageBytes);
                    LogHelper.Info("Saving to "+ filePath);
                    return new FileInternal(filePath);
                }
            }
            catch 
            {
                // On failure any partial file is removed and the exception rethrown, so the caller
                // gets either a live handle or an exception.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                throw;
            }
        }
    }
}

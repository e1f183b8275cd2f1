/*
 * Shrinks an image to fit a maximum width and height while keeping its aspect ratio; an image that
 * already fits is returned as the same instance.
 */
using System;
using System.Drawing;

namespace DotNetUtils {
		public static class ImageUtils {
				public static Image ScaleImage(Image image, int maxWidth, int maxHeight) {
						if (image.Width <= maxWidth && image.Height <= maxHeight) {
								return image;
						}

						var r1 = (double)maxWidth / image.Width;
						var r2 = (double)maxHeight / image.Height;
						// The tighter ratio wins: 800x600 into 400x400 gives min(0.5, 0.667) =
						// 0.5, so 400x300. The int casts truncate.
						var ratio = Math.Min(r1, r2);
						var width = (int)(image.Width * ratio);
						var height = (int)(image.Height * ratio);

						var newImage = new Bitmap(width, height);
						using (var graphic = Graphics.FromImage(newImage)) {
								graphic.DrawImage(image, 0, 0, width, height);
						}
						return newImage;
				}
		}
}

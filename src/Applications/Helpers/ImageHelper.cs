using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using log4net;

namespace Api.Applications.Helpers
{
    internal static class ImageHelper
    {
        #region Fields (1)

        private static readonly ILog log = LogManager.GetLogger("ImageHelper");

        #endregion Fields

        #region Methods (4)

        internal static Icon ConvertImageToIcon(string imagePath, int width = 32, int height = 32)
        {
            using (Bitmap bitmap = new Bitmap(imagePath))
            {
                using (Bitmap resizedImg = new Bitmap(bitmap, new Size(width, height)))
                {
                    IntPtr iconHandle = resizedImg.GetHicon();

                    // Clone gives an icon that does not depend on the handle from GetHicon, which
                    // is never destroyed here.
                    return (Icon)Icon.FromHandle(iconHandle).Clone();
                }
            }
        }

        public static Icon IconFromImage(Image img, int maxWidth = 512, int maxHeight = 512)
        {
            // Only oversized images are scaled down; smaller ones are stored at their own size.
            Image resizedImg = null;
            if (img.Width > maxWidth || img.Height > maxHeight)
            {
                img = resizedImg = ResizeImage(img, maxWidth, maxHeight);
            }
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Header
            bw.Write((short)0);   // 0 : reserved
            bw.Write((short)1);   // 2 : 1=ico, 2=cur
            bw.Write((short)1);   // 4 : number of images
            // Image directory
            int w = img.Width;
            // Sizes above 255 do not fit in a byte: they are written as 0, and the reader takes
            // the real size from the PNG.
            bw.Write((byte)(w >= 256 ? 0 : w));    // 0 : as with BMP, 256 would be 0
            int h = img.Height;
            bw.Write((byte)(h >= 256 ? 0 : h));    // 1 : as with BMP, 256 would be 0
            bw.Write((byte)0);    // 2 : color palette, no color palette
            bw.Write((byte)0);    // 3 : reserved
            bw.Write((short)0);   // 4 : color planes, 0 or 1 = 1 bit depth
            bw.Write((short)0);   // 6 : 0
            // Remember where the length slot is so it can be patched once the PNG size is known.
            long sizeHere = ms.Position;
            bw.Write(0);        // 8 : bitmap length, we will come and overwrite
            // The directory entry ends four bytes later (22 bytes total), so the image data starts
            // right after it.
            int imageOffset = (int)ms.Position + 4;
            bw.Write(imageOffset); // 12: image offset
                                   // Image data - in this case save our PNG to the file.
            img.Save(ms, ImageFormat.Png);
            resizedImg?.Dispose();
            // The PNG is the last thing written, so its length is the stream end minus the offset
            // where it began.
            int imageSize = (int)ms.Position - imageOffset;
            // Jump back to the length placeholder and fill it in; the Icon reader needs the real
            // length to locate the PNG.
            ms.Seek(sizeHere, SeekOrigin.Begin);
            bw.Write(imageSize);

            ms.Seek(0, SeekOrigin.Begin);
            return new Icon(ms);

        }

        private static Image ResizeImage(Image img, int maxWidth, int maxHeight)
        {
            double widthRatio = (double)maxWidth / img.Width;
            double heightRatio = (double)maxHeight / img.Height;
            // Using the smaller ratio keeps the aspect ratio and fits both limits, e.g. 1024x512
            // capped at 512 gives 512x256.
            double ratio = Math.Min(widthRatio, heightRatio);

            int resizedWidth = (int)(img.Width * ratio);
            int resizedHeight = (int)(img.Height * ratio);

            Bitmap resizedImage = new Bitmap(resizedWidth, resizedHeight);
            using (Graphics g = Graphics.FromImage(resizedImage))
            {
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.DrawImage(img, 0, 0, resizedWidth, resizedHeight);
            }

            return resizedImage;
        }

        /// <summary>
        /// Get all icons from directory
        /// </summary>
        /// <param name="iconPath"></param>
        /// <returns>Dictionary with key = file name and value = base64 string</returns>
        internal static Dictionary<string, string> GetIconsFromDirectory(string iconPath)
        {
            Dictionary<string, string> icons = new Dictionary<string, string>();
            // A missing folder yields an empty dictionary rather than an error.
            if (Directory.Exists(iconPath))
            {
                var files = Directory.GetFiles(iconPath, "*.*", SearchOption.TopDirectoryOnly);
                foreach (var filePath in files)
                {
                    // A file that cannot be read is logged and skipped so the rest still load.
                    try
                    {
                        string base64 = Convert.ToBase64String(File.ReadAllBytes(filePath));
                        string fileName = System.IO.Path.GetFileName(filePath);

                        // Files sharing a name cannot occur in one folder, so each name maps to
                        // one entry.
                        icons[fileName] = base64;
                    }
                    catch(Exception e)
                    {
                        log.Error("Error when reading file " + filePath, e);
                    }
                }
            }
            
            return icons;
        }

        #endregion Methods
    }
}

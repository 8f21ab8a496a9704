using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using log4net;

namespace Api
{
    /// <summary>
    /// <para>Extracts and prepare an application icon to be written into a ".ico" file.</para>
    /// </summary>
    public static class IconExtractor
    {
        private static readonly ILog log = LogManager.GetLogger("IconExtractor");

        /// <summary>
        /// Returns null rather than throwing when the icon cannot be extracted.
        /// </summary>
        public static byte[] GetIconBytes(string filePath)
        {
            try
            {
                using (Icon icon = Icon.ExtractAssociatedIcon(filePath))
                {
                    return GetIconBytes(icon);
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred while extracting icon of file [" + filePath + "]", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns false on any failure, including when the icon bytes are null.
        /// </summary>
        public static bool SaveAsIco(Icon icon, string icoFilePath)
        {
            try
            {
                File.WriteAllBytes(icoFilePath, GetIconBytes(icon));
                return File.Exists(icoFilePath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a single-image file: a fixed 22-byte header followed by the bitmap encoded as
        /// PNG. The header is patched after the PNG is written.
        /// </summary>
        private static byte[] GetIconBytes(Icon icon)
        {
            // Converts the ico into an array of bytes to modify
            using (Bitmap bitmap = icon.ToBitmap())
            using (MemoryStream iconStream = new MemoryStream())
            {
                // Place a generic 22 byte long header at the start of the file,
                // this was reverse engineered from inspecting the bytes (overkill?)
                iconStream.WriteByte(0);
                iconStream.WriteByte(0);
                iconStream.WriteByte(1);
                iconStream.WriteByte(0);

                iconStream.WriteByte(1);
                iconStream.WriteByte(0);
                // The sizes are cast to byte, so a 256-pixel side is stored as 0.
                iconStream.WriteByte((byte)bitmap.Width);
                iconStream.WriteByte((byte)bitmap.Height);

                iconStream.WriteByte(0);
                iconStream.WriteByte(0);
                iconStream.WriteByte(0);
                iconStream.WriteByte(0);

                iconStream.WriteByte(32);
                iconStream.WriteByte(0);
                iconStream.WriteByte(0);
                iconStream.WriteByte(0);

                iconStream.WriteByte(0);
                iconStream.WriteByte(0);
                iconStream.WriteByte(22);
                iconStream.WriteByte(0);

                iconStream.WriteByte(0);
                iconStream.WriteByte(0);

                // Saves the image within the bitmap into the file in the default (big endian) format
                bitmap.Save(iconStream, ImageFormat.Png);

                // Determines the size of the bitmap and writes this to index 14
                long dataLength = iconStream.Length - 22;
                iconStream.Seek(14, SeekOrigin.Begin);
                iconStream.WriteByte((byte)dataLength);
                iconStream.WriteByte((byte)(dataLength >> 8));

                // Converts to byte array
                return iconStream.ToArray();
            }
        }
    }
}

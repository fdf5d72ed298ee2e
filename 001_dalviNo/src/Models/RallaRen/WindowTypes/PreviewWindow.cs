/*
 * Decodes a preview image: a 16-bit height and width, a 32-bit image byte count, then encoded
 * image bytes turned into a Bitmap.
 */
using System;
using System.Drawing;
using System.IO;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    public class PreviewWindow : IDataParser
    {
        public int Height { get; private set; }

        public int Width { get; private set; }

        public Bitmap Image { get; private set; }

        /// <summary>
        /// Never returns false. Invalid image bytes surface as an exception from the Bitmap
        /// constructor. Copying the decoded bitmap into a new Bitmap lets the stream and the
        /// decoder's bitmap be disposed.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data.Length >= 8)
            {
                Height = (data[0] << 8) + (data[1]);
                Width = (data[2] << 8) + (data[3]);
                int imageSize = (data[4] << 24) + (data[5] << 16) + (data[6] << 8) + (data[7]);
                int dataStart = 8;
                // A size that is negative (top byte 0x80 or more) or larger than the bytes left
                // skips the image and keeps the old one.
                if (imageSize >= 0 && imageSize <= data.Length - dataStart)
                {
                    byte[] imageData = new byte[imageSize];
                    Array.Copy(data, dataStart, imageData, 0, imageSize);
                    using (MemoryStream ms = new MemoryStream(imageData))
                    using (Bitmap decoded = new Bitmap(ms))
                    {
                        Image = new Bitmap(decoded);
                    }
                }
            }
            return true;
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using Shared.Debug;

namespace Stratus.WindowsClient.Utility
{
    static class Graphics
    {
        /// <summary>
        /// Decodes a base64 image of any format the decoder accepts and returns it re-encoded as
        /// base64 BMP. Invalid base64 throws FormatException.
        /// </summary>
        public static  string ConvertToBitmap(string base64Image)
        {
            Bitmap bitmap;            
            using (var stream = new MemoryStream(Convert.FromBase64String(base64Image)))
            {
                var image = Image.FromStream(stream);
                // The image is copied into a new Bitmap while the stream is still open, because
                // Image.FromStream needs its source stream to stay readable.
                bitmap = new Bitmap(image);
            }

            var bitmapStream = new MemoryStream();
            bitmap.Save(bitmapStream, System.Drawing.Imaging.ImageFormat.Bmp);
            return Convert.ToBase64String(bitmapStream.ToArray());
        }
    }
}

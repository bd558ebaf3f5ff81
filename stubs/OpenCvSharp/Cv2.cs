// Stand-in for OpenCvSharp's image writing and Bitmap conversion on machines without DirectShow:
// frames are encoded with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace OpenCvSharp
{
    public static class Cv2
    {
        /// <summary>
        /// Writes the frame in the format that the file's extension names, making its folder when it
        /// is missing. False for an empty Mat, another extension, or a file that cannot be written.
        /// </summary>
        public static bool ImWrite(string fileName, Mat img)
        {
            ImageFormat format;
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": format = ImageFormat.Jpeg; break;
                case ".png": format = ImageFormat.Png; break;
                case ".bmp": format = ImageFormat.Bmp; break;
                default: return false;
            }
            if (img.Empty()) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
                using (Bitmap bitmap = Extensions.BitmapConverter.ToBitmap(img))
                    bitmap.Save(fileName, format);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        public static Bitmap ToBitmap(Mat src)
        {
            byte[] data = src.Data ?? throw new ArgumentException("The Mat is empty.", nameof(src));
            var bitmap = new Bitmap(Mat.Width, Mat.Height, PixelFormat.Format24bppRgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, Mat.Width, Mat.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < Mat.Height; y++)
                Marshal.Copy(data, y * Mat.Width * 3, bits.Scan0 + y * bits.Stride, Mat.Width * 3);
            bitmap.UnlockBits(bits);
            return bitmap;
        }
    }
}

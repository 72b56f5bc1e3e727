/*
 * Converts images between WPF and System.Drawing forms and writes a WPF bitmap to disk. ToWritable
 * copies pixels into a new Bgra32 WriteableBitmap. The System.Drawing overloads pass through a GDI
 * HBITMAP handle, which is deleted afterwards. Save chooses an encoder from the file extension,
 * encodes into memory first and then copies the bytes into the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Interop;

namespace RestorePhotoLibrary.ViewModel
{
    public static class BitmapExtension
    {
        /// <summary>
        /// Returns null or an existing WriteableBitmap unchanged. Any other source is converted to
        /// Bgra32 if needed and copied into a new bitmap fixed at 96 dpi, so the source's DPI is
        /// not carried over.
        /// </summary>
        public static WriteableBitmap ToWritable(this BitmapSource bitmap)
        {
            if ((bitmap == null) || (bitmap is WriteableBitmap))
            {
                return (WriteableBitmap)bitmap;
            }
            if (bitmap.Format != PixelFormats.Bgra32)
            {
                bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0.0);
            }
            // Stride is the number of bytes in one row, with bits per pixel rounded up to whole
            // bytes. For Bgra32 that is 4 bytes per pixel, so a 100-pixel-wide image has a stride
            // of 400 and a buffer of 400 times its height.
            var stride = bitmap.PixelWidth * ((bitmap.Format.BitsPerPixel + 7) / 8);
            var inputData = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(inputData, stride, 0);
            var outputBitmap = new WriteableBitmap(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Bgra32, null);
            outputBitmap.WritePixels(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight), inputData, stride, 0);
            return outputBitmap;
        }
        /// <summary>
        /// Copies the image into a temporary Bitmap so the Bitmap overload can do the conversion,
        /// then disposes that copy.
        /// </summary>
        public static BitmapSource ToBitmapSource(this System.Drawing.Image source)
        {
            BitmapSource result;
            var bitmap = new System.Drawing.Bitmap(source);
            result = bitmap.ToBitmapSource();
            bitmap.Dispose();
            return result;
        }

        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap source)
        {
            BitmapSource result = null;
            // GetHbitmap creates a GDI object that the finally block deletes whether or not the
            // conversion succeeds.
            IntPtr hBitmap = source.GetHbitmap();
            try
            {
                result = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Win32Exception)
            {
                // A Win32Exception during conversion is turned into a null result instead of
                // propagating.
                result = null;
            }
            finally
            {
                NativeMethods.DeleteObject(hBitmap);
            }
            return result;
        }

        public static void Save(this BitmapSource renderBitmap, string path)
        {
            if (renderBitmap == null)
            {
                throw new ArgumentNullException();
            }
            BitmapEncoder encoder;
            // The extension is lower-cased, so ".JPG" and ".jpg" choose the same encoder.
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                case ".bmp": encoder = new BmpBitmapEncoder();
                    break;
                case ".gif": encoder = new GifBitmapEncoder();
                    break;
                case ".tif":
                case ".tiff": encoder = new TiffBitmapEncoder();
                    break;
                case ".png":
                // Any extension not listed above falls back to PNG, just as ".png" does.
                default: encoder = new PngBitmapEncoder();
                    break;
            }
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
            using (var ms = new MemoryStream())
            {
                // Encoding into memory first means an encoder failure throws before the target
                // file is created or truncated.
                encoder.Save(ms);
                ms.Position = 0;
                using (var f = File.Open(path, FileMode.Create))
                {
                    ms.CopyTo(f);
                    // An empty file after the copy is reported as an out-of-disk-space IOException
                    // carrying the HResult given here.
                    if (f.Length == 0)
                        throw new IOException("There is not enough space on the disk.", unchecked((int)0x80070070));
                }
            }
        }
    }

}

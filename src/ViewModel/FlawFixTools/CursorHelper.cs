/*
 * Builds WPF cursors in two ways: by drawing a red circle outline into a bitmap and rewriting the
 * saved icon as a cursor, or by loading a cursor file embedded as a resource in this assembly.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace RestorePhotoLibrary.ViewModel.FlawFixTools
{
    public static class CursorHelper
    {
        /// <summary>
        /// Candidate bitmap sides. The first entry strictly larger than the requested diameter is
        /// used, so the circle and its one-pixel outline fit inside the bitmap.
        /// </summary>
        private static int[] CursorSizes = new int[]
        {
            25, 31, 58, 64, 89, 96, 128, 160, 188, 256, 320
        };

        [DllImport("user32.dll", EntryPoint = "DestroyIcon", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public static Cursor CreateCircleCursor(int diameter)
        {
            // Example: diameter 30 picks 31. A diameter of 320 or more finds no larger entry, so
            // FirstOrDefault yields 0 and the method returns null.
            int cursorSize = CursorSizes.FirstOrDefault(i => i > diameter);
            if(cursorSize == 0 || diameter > CursorSizes.Last())
            {
                return null;
            }

            using(var bitmap = new Bitmap(cursorSize, cursorSize, PixelFormat.Format32bppPArgb))
            {
				using(var graphics = Graphics.FromImage(bitmap))
				{
					using(var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 0, 0)))
					{
						using(var pen = new System.Drawing.Pen(brush))
						{
							graphics.DrawEllipse(pen, 0, 0, diameter, diameter);
						}
					}
				}
				using(var memoryStream = new MemoryStream())
                {
                    // The icon handle is native and is released with DestroyIcon in the finally
                    // block, after the cursor has been read from the stream.
                    IntPtr ptr = bitmap.GetHicon();
                    try
                    {
                        Icon.FromHandle(ptr).Save(memoryStream);
                        // In the ICO/CUR layout, byte 2 is the resource type (2 marks a cursor)
                        // and bytes 10 and 12 hold the hotspot X and Y. They are set here to the
                        // circle's centre, so diameter 30 gives (30+1)/2 = 15. The largest
                        // accepted diameter gives a hotspot of 160, which fits in one byte.
                        memoryStream.Seek(2, SeekOrigin.Begin);
                        memoryStream.WriteByte(2);
                        memoryStream.Seek(10, SeekOrigin.Begin);
                        memoryStream.WriteByte((byte)((diameter + 1) / 2));
                        memoryStream.Seek(12, SeekOrigin.Begin);
                        memoryStream.WriteByte((byte)((diameter + 1) / 2));
                        // Rewinds so Cursor reads the whole patched file from its start.
                        memoryStream.Seek(0, SeekOrigin.Begin);
                        return new Cursor(memoryStream);
                    }
                    finally
                    {
                        memoryStream.Dispose();
                        DestroyIcon(ptr);
                    }
                }
            }
        }

        public static Cursor CreateFromResource(string resourceName)
        {
            System.Reflection.AssemblyName assemblyName = typeof(CursorHelper).Assembly.GetName();
            // Pack URI that addresses resourceName among this assembly's component resources.
            Uri uri = new Uri("pack://application:,,,/" + assemblyName.Name + ";component/" + resourceName, UriKind.Absolute);
            System.Windows.Resources.StreamResourceInfo streamResourceInfo = System.Windows.Application.GetResourceStream(uri);
            // The stream is disposed once the Cursor has been constructed from it.
            using(var stream = streamResourceInfo.Stream)
            {
                return new Cursor(stream);
            }
        }
    }
}

/*
 * Softens dust and scratches by Gaussian-blurring the brush area under each dab and blending the
 * blur back over the original through the brush mask. A one-dimensional kernel is built from
 * Radius when a stroke is captured. ConvolveAndTranspose applies it twice, first over rows and
 * then over columns, and the kernel is freed on release or deactivation. Each dab pushes the
 * pixels it is about to change onto the stroke's undo action before writing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

namespace RestorePhotoLibrary.ViewModel.FlawFixTools
{
    public class DustAndScratchTool : FlawFixToolBase
    {
        /// <summary>
        /// Normalised one-dimensional Gaussian weights held in unmanaged memory. Dispose must be
        /// called to free them.
        /// </summary>
        private class GaussianKernel : IDisposable
        {
            private unsafe float* data;

            public int Width
            {
                get;
                private set;
            }

            public unsafe GaussianKernel(float radius)
            {
                // Example: radius 2.22 gives halfRange 3 and Width 7, with sigma 0.74. Offsets ±3
                // (distance² 9 > 4.93) are zeroed, so only the middle five weights are non-zero.
                int halfRange = (int)Math.Ceiling(radius);
                var kernelWidth = Width = (halfRange * 2) + 1;
                data = (float*)Marshal.AllocHGlobal(kernelWidth * sizeof(float));

                float sigma = radius / 3.0f;
                float twoSigmaSquare = 2.0f * sigma * sigma;
                // This divisor is the same for every entry, so it cancels out in the normalisation
                // below.
                float sigmaRoot = (float)Math.Sqrt(2 * Math.PI * sigma);
                float weightSum = 0.0f;
                float radiusSquare = radius * radius;

                for(int i = -halfRange, index = 0; i <= halfRange; i++, index++)
                {
                    float distanceSquare = i * i;
                    if(distanceSquare > radiusSquare)
                    {
                        data[index] = 0;
                    }
                    else
                    {
                        data[index] = (float)Math.Exp(-(distanceSquare) / twoSigmaSquare) / sigmaRoot;
                    }
                    weightSum += data[index];
                }

                // Dividing by the sum makes the weights add up to 1, so the blur keeps overall
                // brightness.
                for(int i = 0; i < kernelWidth; i++)
                {
                    data[i] /= weightSum;
                }
            }

            public unsafe float* GetKernel()
            {
                return data;
            }

            public unsafe void Dispose()
            {
                // The null check lets Dispose be called more than once without freeing twice.
                if(data != null)
                {
                    Marshal.FreeHGlobal((System.IntPtr)data);
                    data = null;
                }
            }
        }

        public float Radius { get; set; } = 2.22f;
        private GaussianKernel Kernel
        {
            get;
            set;
        }

        protected override void OnCapture(Point point)
        {
            // The kernel is rebuilt from Radius on each capture, so a change to Radius takes
            // effect from the next stroke.
            this.Kernel = new GaussianKernel(this.Radius);
            this.Run(point);
        }

        protected override void OnDraw(Point point)
        {
            this.Run(point);
        }

        protected override void OnRelease(Point point)
        {
            this.CleanUp();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
            this.CleanUp();
        }

        private unsafe void Run(Point point)
        {
            //Read area
            Int32Rect targetRect = this.CreateValidatedBrushRect((int)point.X, (int)point.Y, this.BrushSize);
            if(!targetRect.HasArea)
            {
                return;
            }

            // Pixels are packed with no row padding, so the stride is Width*4 bytes.
            int arraySizeInBytes = targetRect.Width * targetRect.Height * BytesPerPixel;
            int* area = (int*)Marshal.AllocHGlobal(arraySizeInBytes);
            this.Bitmap.CopyPixels(targetRect, (System.IntPtr)area, arraySizeInBytes, targetRect.Width * BytesPerPixel);

            //UndoAction->PushFrame
            this.UndoAction.PushFrame(new DrawingUndoData(targetRect, (byte*)area, arraySizeInBytes));

            //Blur area if necessary
            if(this.Radius > 0)
            {
                // Separable blur. The first pass blurs rows and writes the result transposed, so
                // the second pass, given swapped width and height, blurs the original columns and
                // transposes back into area. Colours are premultiplied by alpha in the first pass
                // and divided back in the second.
                int* intBuffer = (int*)Marshal.AllocHGlobal(arraySizeInBytes);
                this.ConvolveAndTranspose(area, intBuffer, targetRect.Width, targetRect.Height, true, false);
                this.ConvolveAndTranspose(intBuffer, area, targetRect.Height, targetRect.Width, false, true);
                Marshal.FreeHGlobal((System.IntPtr)intBuffer);
            }

            //Combine blurred bitmap and original bitmap with mask
            int ky = !((int)point.Y - BrushSize / 2 < 0) ? 0 : (int)point.Y - BrushSize / 2;
            int kx = !((int)point.X - BrushSize / 2 < 0) ? 0 : (int)point.X - BrushSize / 2;

            int* original = (int*)Marshal.AllocHGlobal(arraySizeInBytes);
            this.Bitmap.CopyPixels(targetRect, (System.IntPtr)original, arraySizeInBytes, targetRect.Width * BytesPerPixel);

            for(int y = 0; y < targetRect.Height; y++)
            {
                int rm = y * targetRect.Width;
                // Mask rows are BrushSize*4 bytes, and the +3 selects the alpha byte of each mask
                // pixel.
                int yr = (y - ky) * BrushSize * BytesPerPixel + 3;
                for(int x = 0; x < targetRect.Width; x++)
                {
                    int index = (rm + x);
                    int blurredColor = area[index];
                    byte maskAlpha = this.BrushMask[yr + (x - kx) * BytesPerPixel];
                    // Scales the blurred pixel's alpha by the mask alpha, so mask 0 leaves the
                    // original untouched and mask 255 keeps the full blur alpha before AlphaBlend
                    // lays it over the original.
                    byte* blurredAlpha = (byte*)(&blurredColor) + 3;
                    *blurredAlpha = (byte)(*blurredAlpha * maskAlpha / 255);
                    area[index] = this.AlphaBlend(original[rm + x], blurredColor);
                }
            }
            Bitmap.WritePixels(targetRect, (System.IntPtr)area, arraySizeInBytes, targetRect.Width * BytesPerPixel);

            Marshal.FreeHGlobal((System.IntPtr)area);
            Marshal.FreeHGlobal((System.IntPtr)original);
        }

        /// <summary>
        /// Convolves each row of a width×height buffer with the kernel and writes pixel (x, y) to
        /// out[x*height + y], so the output is the transposed image, height×width in size.
        /// </summary>
        private unsafe void ConvolveAndTranspose(int* inPixels, int* outPixels, int width, int height, bool premultiply, bool unpremultiply)
        {
            var matrix = this.Kernel.GetKernel();
            var matrixWidth2 = this.Kernel.Width / 2;

            for(int y = 0; y < height; y++)
            {
                int outIndex = y;
                int ioffset = y * width;

                for(int x = 0; x < width; x++)
                {
                    float r = 0.0f, g = 0.0f, b = 0.0f, a = 0.0f;
                    int m = matrixWidth2;
                    for(int col = -matrixWidth2; col <= matrixWidth2; col++)
                    {
                        float f = matrix[m + col];

                        if(f != 0)
                        {
                            int x2 = x + col;
                            // Taps past either edge wrap to the other side of the row; with width
                            // 10, x 0 and col -2, column 8 is sampled.
                            if(x2 < 0 || x2 >= width)
                            {
                                x2 = (x2 + width) % width;
                            }
                            var rgb2 = inPixels[ioffset + x2];
                            int pa = (rgb2 >> 24) & 0xff;
                            int pr = (rgb2 >> 16) & 0xff;
                            int pg = (rgb2 >> 8) & 0xff;
                            int pb = rgb2 & 0xff;
                            if(premultiply)
                            {
                                // Multiplies each colour by alpha/255 (0.003921569 is about
                                // 1/255).
                                var aProportion = pa * 0.003921569f;
                                pr = (int)(pr * aProportion);
                                pg = (int)(pg * aProportion);
                                pb = (int)(pb * aProportion);
                            }
                            a += f * pa;
                            r += f * pr;
                            g += f * pg;
                            b += f * pb;
                        }
                    }
                    // Undoes the premultiplication. Alpha 0 would divide by zero, and alpha 255
                    // needs no change.
                    if(unpremultiply && a != 0 && a != 255)
                    {
                        float aProportion = 255 / a;
                        r *= aProportion;
                        g *= aProportion;
                        b *= aProportion;
                    }

                    int ia = ClampPixel((int)a);
                    // Colours are rounded and alpha is truncated, then all four are clamped to
                    // 0..255.
                    int ir = ClampPixel((int)(r + 0.5));
                    int ig = ClampPixel((int)(g + 0.5));
                    int ib = ClampPixel((int)(b + 0.5));

                    outPixels[outIndex] = (ia << 24) | (ir << 16) | (ig << 8) | ib;

                    outIndex += height;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int ClampPixel(int value)
        {
            if(value > 255)
            {
                return 255;
            }
            else if(value < 0)
            {
                return 0;
            }

            return value;
        }

        private void CleanUp()
        {
            this.Kernel?.Dispose();
            this.Kernel = null;
            // Frees the kernel and forces a full blocking garbage collection at the end of each
            // stroke.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
        }
    }
}

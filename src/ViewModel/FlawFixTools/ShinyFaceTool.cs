/*
 * Tones down shiny highlights. Each dab averages the colour of visible pixels under the brush mask
 * and takes their mean brightness as a threshold. Every brighter pixel inside the mask is then
 * pulled toward that average colour, weighted by mask alpha. Capture fixes BrushOpacity at 0.65,
 * which rebuilds the mask, and Run acts only during a stroke, when an undo action exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace RestorePhotoLibrary.ViewModel.FlawFixTools
{
    public class ShinyFaceTool : FlawFixToolBase
    {
        protected override void OnCapture(Point point)
        {
            this.BrushOpacity = 0.65f;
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
            Int32Rect targetRect = this.CreateValidatedBrushRect((int)point.X, (int)point.Y);
            // UndoAction is non-null only between Capture and Release.
            if(targetRect.HasArea && this.UndoAction != null)
            {
                int targetStrideInBytes = targetRect.Width * BytesPerPixel;

                //Чтение и попиксельная обработка
                int arraySizeInBytes = targetRect.Width * targetRect.Height * BytesPerPixel;

                //Сохранить старые цвета
                byte* original = (byte*) Marshal.AllocHGlobal(arraySizeInBytes);
                Bitmap.CopyPixels(targetRect, (IntPtr) original, arraySizeInBytes, targetStrideInBytes);
                UndoAction.PushFrame(new DrawingUndoData(targetRect, original, arraySizeInBytes));

                //Находим средние значения для каждого цвета
                int r = 0, g = 0, b = 0, count = 0;
                int limit = 0;

                // Holds negative values when the brush rect was cut at the top or left, so y - ky
                // and x - kx index the full mask.
                int ky = !((int)point.Y - BrushSize / 2 < 0) ? 0 : (int)point.Y - BrushSize / 2;
                int kx = !((int)point.X - BrushSize / 2 < 0) ? 0 : (int)point.X - BrushSize / 2;
                //цикл по области
                for(int y = 0; y < targetRect.Height; y++)
                {
                    for(int x = 0; x < targetRect.Width; x++)
                    {
                        int maskIndex = BrushSize * BytesPerPixel * (y - ky) + (x - kx) * BytesPerPixel;
                        int index = targetStrideInBytes * y + x * BytesPerPixel;
                        // Pixels where the mask or the image is transparent are left out of the
                        // average.
                        if(BrushMask[maskIndex + 3] != 0 && original[index + 3] != 0)
                        {
                            r += original[index + 2];
                            g += original[index + 1];
                            b += original[index + 0];
                            count++;
                        }
                    }
                }
                
                // No pixel qualified, so nothing changes and the buffer is freed before returning.
                if(count < 1)
                {
                    Marshal.FreeHGlobal((System.IntPtr)original);
                    return;
                }

                byte averageR = (byte)(r / count);
                byte averageG = (byte)(g / count);
                byte averageB = (byte)(b / count);

                // Example: averages of 200, 170 and 140 give a limit of 170, so any pixel
                // averaging above 170 is corrected.
                limit = (averageR + averageG + averageB) / 3;
                float brightenAmount = 1.0f;

                //Изменяем пиксели
                for(int y = 0; y < targetRect.Height; y++)
                {
                    for(int x = 0; x < targetRect.Width; x++)
                    {
                        int index = targetStrideInBytes * y + x * BytesPerPixel;
                        int maskIndex = BrushSize * BytesPerPixel * (y - ky) + (x - kx) * BytesPerPixel;
                        if(BrushMask[maskIndex + 3] != 0)
                        {
                            byte originalR = original[index + 2];
                            byte originalG = original[index + 1];
                            byte originalB = original[index + 0];
                            if((originalR + originalG + originalB) / 3f > limit)
                            {
                                int originalColor = (byte.MaxValue << 24) | (originalR << 16) | (originalG << 8) | originalB;
                                // With brightenAmount at 1, the target colour is exactly the
                                // average colour.
                                byte integratedR = (byte)(originalR - (originalR - averageR) * brightenAmount);
                                byte integratedG = (byte)(originalG - (originalG - averageG) * brightenAmount);
                                byte integratedB = (byte)(originalB - (originalB - averageB) * brightenAmount);
                                // Mask alpha becomes the blend alpha. Example: opacity 0.65 gives
                                // a mask alpha of up to 165, so red 240 moving toward an average
                                // of 180 becomes (180*165 + 91*240) >> 8 = 201.
                                int grayColor = (BrushMask[maskIndex + 3] << 24) | (integratedR << 16) | (integratedG << 8) | integratedB;
                                int newColor = AlphaBlend(originalColor, grayColor);
                                // Only the colour bytes are written back, so each pixel keeps its
                                // alpha.
                                original[index + 2] = (byte) ((newColor >> 16) & 255);
                                original[index + 1] = (byte) ((newColor >>  8) & 255);
                                original[index + 0] = (byte)  (newColor        & 255);
                            }
                        }
                    }
                }

                Bitmap.WritePixels(targetRect, (IntPtr) original, arraySizeInBytes, targetStrideInBytes);

                Marshal.FreeHGlobal((System.IntPtr)original); //удаляем старые цвета из памяти
            }
        }

        private void CleanUp()
        {
            // Forces a full blocking collection when a stroke ends or the tool is deactivated.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
            GC.WaitForFullGCComplete();
        }
    }
}

/*
 * Clone stamp. In define state a click records a source point. In paint state a stroke copies
 * pixels through the brush mask from the source, offset by the distance between the source point
 * and where the stroke began. Holding Alt keeps the tool in define state or returns it there. At
 * the start of each painting stroke the whole bitmap is copied to unmanaged memory so every dab
 * reads pre-stroke pixels, and the copy is freed on release or deactivation.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace RestorePhotoLibrary.ViewModel.FlawFixTools
{
    public class StampTool : FlawFixToolBase
    {
        #region Private fields
        /// <summary>
        /// True while the next click picks the source instead of painting.
        /// </summary>
        private bool _isInDefineState = true;
        /// <summary>
        /// Whole-bitmap snapshot for the current stroke, with a row stride of BitmapSize.Width
        /// pixels; null outside a stroke.
        /// </summary>
        private unsafe int* copiedImage;
        private int copiedImageLength;
        #endregion

        #region Private properties
        private Point? CapturedPoint { get; set; }
        /// <summary>
        /// Source point minus stroke start, fixed for one stroke. It is cleared on release, so the
        /// next stroke starts again from the source point.
        /// </summary>
        private Vector? Offset { get; set; }
        #endregion

        #region Public properties
        public bool IsInDefineState
        {
            get
            {
                return _isInDefineState;
            }
            set
            {
                if(_isInDefineState != value)
                {
                    // While the tool is active, the cursor is swapped to match the new state.
                    // While inactive only the flag changes, since Activate builds the cursor
                    // itself.
                    if(_isInDefineState != value && IsActive)
                    {
                        _isInDefineState = value;
                        this.BrushCursor = this.GetCursor();
                        this.RaisePropertyChanged("BrushCursor");
                    }
                    _isInDefineState = value;

                    this.RaisePropertyChanged("IsInDefineState");
                }
            }
        }

        public bool IsSourceDefined
        {
            get
            {
                return this.CapturedPoint.HasValue;
            }
        }
        #endregion

        #region Protected methods
        protected override Cursor GetCursor()
        {
            if(!IsInDefineState)
            {
                return base.GetCursor();
            }

            return CursorHelper.CreateFromResource("Image/Crosshair_Define.ani");
        }

        protected override unsafe void OnCapture(Point point)
        {
            if(this.IsInDefineState)
            {
                this.Offset = null;
                this.CapturedPoint = point;

                // Holding Alt alone keeps the tool in define state so the source can be picked
                // again.
                if(Keyboard.Modifiers != ModifierKeys.Alt)
                {
                    this.IsInDefineState = false;
                }
                RaisePropertyChanged(nameof(IsSourceDefined));
            }
            else if(CapturedPoint.HasValue)
            {
                if(this.Offset == null)
                {
                    // An Offset already set in this stroke is kept.
                    this.Offset = CapturedPoint - point;
                }

                this.IsInDefineState = false;

                // The snapshot is taken before the first dab, so later dabs in the same stroke
                // never copy pixels this stroke has already painted.
                this.copiedImageLength = this.BitmapSize.Width * this.BitmapSize.Height * BytesPerPixel;
                this.copiedImage = (int*)Marshal.AllocHGlobal(this.copiedImageLength);
                this.Bitmap.CopyPixels(new Int32Rect(0, 0, this.BitmapSize.Width, this.BitmapSize.Height), (System.IntPtr)this.copiedImage, this.copiedImageLength, this.BitmapSize.Width * BytesPerPixel);

                this.Stamp(point);
            }
            else
            {
                // A paint click with no source releases mouse capture and paints nothing.
                Mouse.Capture(null);
            }
        }

        protected override void OnDraw(Point point)
        {
            this.Stamp(point);
        }

        protected override void OnRelease(Point point)
        {
            this.Offset = null;
            this.CleanUp();
            if(this.IsInDefineState && Keyboard.Modifiers != ModifierKeys.Alt)
            {
                this.IsInDefineState = false;
            }
        }

        protected override void OnKeyInput(Key key, KeyStates state)
        {
            // With no source yet, key input cannot leave define state. Otherwise define state
            // follows whether Alt is the only modifier held.
            if(this.IsInDefineState & !this.IsSourceDefined)
            {
                return;
            }

            this.IsInDefineState = Keyboard.Modifiers == ModifierKeys.Alt;
        }

        protected override void OnActivated()
        {
            // Without a source the tool starts in define state. IsActive is still false here, so
            // no cursor swap happens, and Activate builds the cursor afterward.
            if(!this.IsSourceDefined)
            {
                this.IsInDefineState = true;
            }

            this.BrushHardness = 0.99f;
            this.RaisePropertyChanged("IsSourceDefined");

            base.OnActivated();
        }

        protected override void OnDeactivated()
        {
            // Base runs first so IsActive is false, and clearing define state then does not
            // rebuild the cursor.
            base.OnDeactivated();
            this.IsInDefineState = false;
            this.CleanUp();
        }
        #endregion

        #region Private methods
        private unsafe void Stamp(Point point)
        {
            Int32Rect targetRect = this.CreateValidatedBrushRect((int)point.X, (int)point.Y);
            if(!targetRect.HasArea || this.Offset == null)
            {
                return;
            }

            int bitmapWidth = this.BitmapSize.Width;
            int bitmapHeight = this.BitmapSize.Height;

            // Unclipped brush square around the source point.
            Int32Rect sourceRect = new Int32Rect((int)point.X + (int)this.Offset.Value.X - this.BrushSize / 2, (int)point.Y + (int)this.Offset.Value.Y - this.BrushSize / 2, this.BrushSize, this.BrushSize);

            //Reading source area by Marshal
            int targetStrideInBytes = targetRect.Width * BytesPerPixel;
            int arraySizeInBytes = targetRect.Width * targetRect.Height * BytesPerPixel;
            byte* original = (byte*) Marshal.AllocHGlobal(arraySizeInBytes);
            this.Bitmap.CopyPixels(targetRect, (System.IntPtr)original, arraySizeInBytes, targetStrideInBytes);

            this.UndoAction.PushFrame(new DrawingUndoData(targetRect, original, arraySizeInBytes));

            // When the target was clipped at the left or top, source and mask are shifted by the
            // clipped amount. For example, BrushSize 20 at point.X 3 gives a target width of 13
            // and an xOffset of 7.
            int xOffset = targetRect.Width < sourceRect.Width && targetRect.X == 0 ? sourceRect.Width - targetRect.Width : 0;
            int yOffset = targetRect.Height < sourceRect.Height && targetRect.Y == 0 ? sourceRect.Height - targetRect.Height : 0;

            for(int x = 0; x < targetRect.Width; x++)
            {
                int sourceX = x + sourceRect.X + xOffset;
                // Source columns left of the bitmap are skipped. Past the right edge every later
                // column is out too, so the loop ends, and rows are handled the same way.
                if(sourceX < 0)
                {
                    continue;
                }
                else if(sourceX >= bitmapWidth)
                {
                    break;
                }

                for(int y = 0; y < targetRect.Height; y++)
                {
                    int sourceY = y + sourceRect.Y + yOffset;
                    if(sourceY < 0)
                    {
                        continue;
                    }
                    else if(sourceY >= bitmapHeight)
                    {
                        break;
                    }

                    int maskIndex = ((y + yOffset) * BrushSize * BytesPerPixel) + ((x + xOffset) * BytesPerPixel) + 3;
                    byte maskValue = BrushMask[maskIndex];

                    if(maskValue > 0)
                    {
                        // Pre-stroke target pixel, taken from the snapshot.
                        int originalColor = this.copiedImage[(targetRect.Y + y) * bitmapWidth + (targetRect.X + x)];

                        int* targetColor = (int*)original + (y * targetRect.Width) + x;

                        int sourceColor = this.copiedImage[(sourceY * bitmapWidth) + sourceX];
                        // The source is blended over the pre-stroke target, its alpha is scaled by
                        // the mask, and the result is blended onto the current target pixel, so
                        // overlapping dabs build up. With mask 255 and an opaque source, the
                        // target becomes the source pixel.
                        int resultColor = this.AlphaBlend(originalColor, sourceColor);
                        byte* rgbaResult = (byte*)&resultColor;
                        rgbaResult[3] = (byte)(rgbaResult[3] * maskValue / 255);


                        *targetColor = this.AlphaBlend(*targetColor, resultColor);
                    }
                }
            }

            this.Bitmap.WritePixels(targetRect, (System.IntPtr)original, arraySizeInBytes, targetStrideInBytes);
            Marshal.FreeHGlobal((System.IntPtr)original);
        }

        private unsafe void CleanUp()
        {
            if(this.copiedImage != null)
            {
                Marshal.FreeHGlobal((System.IntPtr)this.copiedImage);
                this.copiedImage = null;
                this.copiedImageLength = 0;
            }

            // Frees the stroke snapshot, then requests a non-blocking full collection.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false, false);
        }
        #endregion
    }
}

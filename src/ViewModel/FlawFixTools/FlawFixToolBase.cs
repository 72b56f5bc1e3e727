/*
 * Shared base for brush tools that edit a WriteableBitmap. Activate attaches the bitmap and
 * cursor. A stroke then runs Capture, any number of Draw calls and Release, with Draw spacing dabs
 * along the mouse path and handing each one to the derived OnCapture, OnDraw and OnRelease. Brush
 * size is kept both in screen pixels, for the cursor, and in image pixels (BrushSize, divided by
 * ImageScaleFactor). A soft circular alpha mask is built lazily and dropped whenever size, opacity
 * or hardness change. Derived tools push undo frames during a stroke, and Release freezes and
 * returns them.
 */
using FTM.Shared.ViewModels;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RestorePhotoLibrary.ViewModel.FlawFixTools
{
    public abstract class FlawFixToolBase : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// Point where the last dab was drawn; Draw measures its distance from here.
        /// </summary>
        private Point lastDrawPoint;

        /// <summary>
        /// Brush diameter in screen pixels as last passed to SetBrushSize; _brushSize holds the
        /// same diameter in image pixels.
        /// </summary>
        private int _originalBrushSize = 20;
        private int _brushSize = 20;
        private int _cursorSize = 20;
        protected const int BytesPerPixel = 4;
        /// <summary>
        /// When rescaling, the cursor is rebuilt only if the size differs by more than this many
        /// pixels.
        /// </summary>
        private const int CursorCreationThresholdInPixel = 4;

        private WriteableBitmap _bitmap;

        /// <summary>
        /// Cached mask, null until BrushMask is read and again after any change that invalidates
        /// it.
        /// </summary>
        private byte[] _brushMask;
        #endregion

        #region Abstract methods
        protected abstract void OnCapture(Point point);
        protected abstract void OnDraw(Point point);
        protected abstract void OnRelease(Point point);
        #endregion

        #region Public methods

        public void Capture(Point point)
        {
            this.IsCaptured = true;
            this.RaisePropertyChanged("IsCaptured");

            // A fresh undo action is created before OnCapture so the first dab can push a frame
            // into it.
            this.UndoAction = new UndoAction<DrawingUndoData>();

            this.OnCapture(point);

            lastDrawPoint = point;
        }

        public void Draw(Point point)
        {
            var vector = lastDrawPoint - point;

            // Dabs are spaced every BrushSize*0.175 image pixels. Example: BrushSize 20 gives a
            // spacing of 3.5, and a 10-pixel move yields step 2, so two dabs are drawn 5 pixels
            // apart, the last landing exactly on point.
            int step = (int)(vector.Length / (this.BrushSize * 0.175));
            var p = lastDrawPoint;
            for(int i = 0; i < step; i++)
            {
                p.Offset(-vector.X / step, -vector.Y / step);
                this.OnDraw(p);
                this.lastDrawPoint = p;
            }

            // A move shorter than one spacing draws a single dab only if it is longer than
            // BrushSize*0.065 (1.3 px for size 20). Smaller moves are skipped and lastDrawPoint
            // stays put, so they add up until one is large enough.
            if(step == 0 && vector.Length > this.BrushSize * 0.065)
            {
                this.OnDraw(point);
                this.lastDrawPoint = point;
            }
        }

        public IUndoAction Release(Point point)
        {
            this.IsCaptured = false;
            this.RaisePropertyChanged("IsCaptured");

            this.OnRelease(point);

            // This is null when Release comes without a matching Capture. Otherwise the frozen
            // action is handed to the caller and the tool drops its reference.
            var result = this.UndoAction;

            if(result != null)
            {
                result.Freeze();
                this.UndoAction = null;
            }
            return result;
        }

        public void KeyInput(Key key, KeyStates state)
        {
            this.OnKeyInput(key, state);
        }

        public bool IsActive { get; set; }

        public bool IsCaptured { get; private set; }

        public virtual Cursor BrushCursor {get; protected set;}

        public void SetBrushSize(int diameter)
        {
            // Example: a 40-pixel screen diameter at scale factor 2 gives a BrushSize of 20 image
            // pixels.
            this.BrushSize = (int)(diameter / this.ImageScaleFactor);
            this._originalBrushSize = diameter;
            this.UpdateCursor();
        }

        #endregion

        #region Protected properties
        protected int BrushSize
        {
            get
            {
                return this._brushSize;
            }
            private set
            {
                // Sizes below 1 are raised to 1, and only an actual change drops the cached mask.
                value = Math.Max(1, value);
                if(this._brushSize != value)
                {
                    this._brushSize = value;
                    this._brushMask = null;
                }
            }
        }

        public float BrushOpacity
        {
            get
            {
                // Falls back to 1, fully opaque, when Get yields null.
                var opacity = this.Get<float?>();
                return opacity ?? 1f;
            }
            set
            {
                // Values outside 0..1 throw. A valid value drops the cached mask so the next dab
                // uses the new opacity.
                if(value < 0f || value > 1f)
                {
                    throw new ArgumentOutOfRangeException();
                }
                this.Set(value);
                this._brushMask = null;
            }
        }

        public float BrushHardness
        {
            get
            {
                var hardness = this.Get<float?>();
                // Hardness is 0.55 when Get yields null.
                return hardness ?? 0.55f;
            }
            set
            {
                if(value < 0f || value > 1f)
                {
                    throw new ArgumentOutOfRangeException();
                }
                this.Set(value);
                this._brushMask = null;
            }
        }

        private void UpdateCursor()
        {
            var currentCursor = this.BrushCursor;

            if(currentCursor != null)
            {
                // The old cursor is disposed on a background task. The new one may be null when
                // CreateCircleCursor has no size large enough.
                System.Threading.Tasks.Task.Run(()=> currentCursor.Dispose());
            }

            this.BrushCursor = GetCursor();
            this.RaisePropertyChanged("BrushCursor");
        }
        
        public void SetScaleFactor(double value)
        {
            this.ImageScaleFactor = value;
            if(this.IsActive)
            {
                // Recomputes the image-space brush size from the stored screen diameter; an
                // inactive tool only records the factor.
                BrushSize = (int)(_originalBrushSize / value);
                if(Math.Abs(_cursorSize - (int)(_brushSize * this.ImageScaleFactor)) > CursorCreationThresholdInPixel) 
                {
                    this.UpdateCursor();
                }
            }
        }

        #endregion

        #region Protected properties
        protected double ImageScaleFactor
        {
            get;
            private set;
        } = 1;

        protected WriteableBitmap Bitmap
        {
            get
            {
                return _bitmap;
            }
            private set
            {
                _bitmap = value;
                if(_bitmap != null)
                {
                    // BitmapSize is the full pixel extent used for clipping and buffer sizes, and
                    // Empty when no bitmap is attached.
                    this.BitmapSize = new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight);
                }
                else
                {
                    this.BitmapSize = Int32Rect.Empty;
                }
            }
        }

        protected Int32Rect BitmapSize
        {
            get;
            private set;
        }

        protected IUndoAction<DrawingUndoData> UndoAction
        {
            get;
            private set;
        }

        protected byte[] BrushMask
        {
            get
            {
                if(this._brushMask == null)
                {
                    this._brushMask = this.GetBrushMaskCore();
                }
                return this._brushMask;
            }
        }
        #endregion

        #region Public methods

        public void Activate(WriteableBitmap bitmap)
        {
            // The bitmap is attached before OnActivated so derived overrides can use it. The
            // cursor is built after them so it reflects any state they change.
            this.Bitmap = bitmap;
            this.OnActivated();
            this.BrushCursor = this.GetCursor();
            this.RaisePropertyChanged("BrushCursor");
        }

        public void Deactivate()
        {
            // The bitmap is detached before OnDeactivated runs, so overrides see a null Bitmap.
            this.Bitmap = null;
            this.OnDeactivated();
            this.BrushCursor?.Dispose();
            this.BrushCursor = null;
            this.RaisePropertyChanged("BrushCursor");
        }
        #endregion

        #region Protected virtual methods
        protected virtual void OnKeyInput(Key key, KeyStates state)
        {
            //nothing to do
        }

        protected virtual void OnActivated()
        {
            this.IsActive = true;
            this.RaisePropertyChanged("IsActive");
        }

        protected virtual void OnDeactivated()
        {
            this.IsActive = false;
            this.RaisePropertyChanged("IsActive");
        }
        protected virtual Cursor GetCursor()
        {
            return CursorHelper.CreateCircleCursor(this._originalBrushSize);
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Composites the foreground over the background per channel as fg*fa + (256-fa)*bg,
        /// shifted right by 8 as an approximate division. Example: fa 128, foreground red 200,
        /// background red 100 gives 25600 + 12800 = 38400, and &gt;&gt; 8 gives 150. The result
        /// alpha is the larger of the two.
        /// </summary>
        protected int AlphaBlend(int backgroundColor, int foregroundColor)
        {
            int foregroundAlpha = (foregroundColor >> 24) & 255;
            int backgroundAlpha = (backgroundColor >> 24) & 255;

            // A fully transparent foreground returns the background; an opaque foreground or a
            // transparent background returns the foreground unchanged.
            if(foregroundAlpha == 0)
            {
                return backgroundColor;
            }
            if(foregroundAlpha == 255 || backgroundAlpha == 0)
            {
                return foregroundColor;
            }

            int foregroundRed = (foregroundColor >> 16) & 255;
            int foregroundGreen = (foregroundColor >> 8) & 255;
            int foregroundBlue = foregroundColor & 255;

            int backgroundRed = (backgroundColor >> 16) & 255;
            int backgroundGreen = (backgroundColor >> 8) & 255;
            int backgroundBlue = backgroundColor & 255;

            int backgroundMultiplier = 255 - foregroundAlpha + 1;

            return (Math.Max(foregroundAlpha, backgroundAlpha) << 24) |
                ((foregroundRed * foregroundAlpha + backgroundMultiplier * backgroundRed >> 8) & 255) << 16 |
                ((foregroundGreen * foregroundAlpha + backgroundMultiplier * backgroundGreen >> 8) & 255) << 8 |
                ((foregroundBlue * foregroundAlpha + backgroundMultiplier * backgroundBlue) >> 8) & 255;
        }


        /// <summary>
        /// Returns the brush square centred on the point, clipped to the bitmap; a brushSize of 0
        /// means BrushSize.
        /// </summary>
        protected virtual Int32Rect CreateValidatedBrushRect(int centerX, int centerY, int brushSize = 0)
        {
            if(brushSize == 0)
            {
                brushSize = this.BrushSize;
            }
            int rectWidth = brushSize;
            int rectHeight = brushSize;

            int rectLeft = centerX - brushSize / 2;
            int rectTop = centerY - brushSize / 2;

            // Example on a 100×100 bitmap with size 20: centre X 3 gives left -7, so the width
            // shrinks to 13 and left becomes 0. Centre X 95 gives left 85 and width 15.
            if(rectLeft < 0)
            {
                rectWidth += rectLeft;
                rectLeft = 0;
            }
            else if(rectLeft + rectWidth > this.BitmapSize.Width)
            {
                rectWidth = this.BitmapSize.Width - rectLeft;
            }

            if(rectTop < 0)
            {
                rectHeight += rectTop;
                rectTop = 0;
            }
            else if(rectTop + rectHeight > this.BitmapSize.Height)
            {
                rectHeight = this.BitmapSize.Height - rectTop;
            }

            // The Min caps width and height when the brush is larger than the bitmap.
            return new Int32Rect(rectLeft, rectTop, Math.Min(rectWidth, this.BitmapSize.Width), Math.Min(rectHeight, this.BitmapSize.Height));
        }

        /// <summary>
        /// Builds a BrushSize square 32bpp ARGB mask. Only alpha is used, and rows are BrushSize*4
        /// bytes with alpha in byte 3, which is how the tools index it.
        /// </summary>
        protected virtual byte[] GetBrushMaskCore()
        {
            using(System.Drawing.Bitmap mask = new System.Drawing.Bitmap(this.BrushSize, this.BrushSize))
            {
                using(System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(mask))
                {
                    var path = new System.Drawing.Drawing2D.GraphicsPath();
                    path.AddEllipse(0, 0, this.BrushSize, this.BrushSize);

                    using(path)
                    using(var pathBrush = new System.Drawing.Drawing2D.PathGradientBrush(path))
                    {
                        var color = System.Drawing.Color.FromArgb((int)(255 * BrushOpacity), 0, 0, 0);
                        // For a path gradient, position 0 is the ellipse edge and 1 is its centre.
                        // Alpha rises from 0 at the edge to the opacity alpha at 1 - hardness*0.97
                        // and stays flat inward. Hardness 0.55 gives 0.4665, while 0.99 gives
                        // about 0.04, a nearly hard edge.
                        pathBrush.InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                        {
                            Colors = new[] { System.Drawing.Color.FromArgb(0, 0, 0, 0), color, color },
                            Positions = new[] { 0f, 1 - this.BrushHardness * 0.97f, 1f }
                        };

                        gr.Clear(System.Drawing.Color.Transparent);
                        gr.FillEllipse(pathBrush, 0, 0, this.BrushSize, this.BrushSize);
                    }
                }

                System.Drawing.Imaging.BitmapData bitmapData = null;

                try
                {
                    bitmapData = mask.LockBits(new System.Drawing.Rectangle(0, 0, mask.Width, mask.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, mask.PixelFormat);
                    
                    var arraySize = bitmapData.Stride * mask.Height;
                    byte[] data = new byte[arraySize];
                    Marshal.Copy(bitmapData.Scan0, data, 0, arraySize);

                    return data;
                }
                finally
                {
                    if(bitmapData != null)
                    {
                        mask.UnlockBits(bitmapData);
                    }
                }
            }
        }

        /// <summary>
        /// Reads or writes one back-buffer pixel with no bounds check, so x and y must lie inside
        /// the bitmap.
        /// </summary>
        protected unsafe int this[int x, int y]
        {
            get
            {
                int* bufferPixels = (int*)Bitmap.BackBuffer;
                return bufferPixels[y * (this.Bitmap.BackBufferStride / BytesPerPixel) + x];
            }
            set
            {
                int* bufferPixels = (int*)Bitmap.BackBuffer;
                bufferPixels[y * (this.Bitmap.BackBufferStride / BytesPerPixel) + x] = value;
            }
        }

        /// <summary>
        /// Copies rect out of a source buffer whose rows are BitmapSize.Width pixels long into a
        /// target packed at rect.Width pixels per row.
        /// </summary>
        protected unsafe void CopyPixels(Int32Rect rect, void* target, void* source)
        {
            int* pTarget = (int*)target;
            int* pSource = (int*)source;
            for(int x = 0; x < rect.Width; x++)
            {
                for(int y = 0; y < rect.Height; y++)
                {
                    pTarget[rect.Width * y + x] = pSource[(rect.Y + y) * this.BitmapSize.Width + rect.X + x];
                }
            }
        }

        #endregion

    }
}

/*
 * Snapshot types for undo. ValuesUndoData stores an array of doubles, used for the four effect
 * values and for a crop selection. DrawingUndoData stores a rectangle together with its 4-byte
 * pixels, and BitmapUndoData stores a whole bitmap. Box and Unbox turn a snapshot into raw bytes
 * and back, and ApplyUndo writes the snapshot into the target.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RestorePhotoLibrary.ViewModel
{
  public abstract class ValuesUndoData : IUndoData
  {
    protected double[] values;

    public byte[] Box()
    {
      // For example, four doubles box to 32 bytes.
      var data = new byte[values.Length * sizeof(double)];
      Buffer.BlockCopy(values, 0, data, 0, data.Length);
      return data;
    }

    public void Unbox(byte[] data, int offset, int length)
    {
      // The number of values is derived from the byte count: 48 bytes give 6 doubles.
      values = new double[length / sizeof(double)];
      Buffer.BlockCopy(data, offset, values, 0, length);
    }

    public abstract void ApplyUndo(IUndoTarget target);
  }

  public class EffectUndoData : ValuesUndoData
  {
    public EffectUndoData()
    {
    }

    public EffectUndoData(IPhotoEffectProperties properties)
    {
      // The order is fixed, because ApplyUndo reads the values back by index 0 to 3.
      values = new[] { properties.Brightness, properties.Contrast, properties.Saturation, properties.Sharpness };
    }

    public override void ApplyUndo(IUndoTarget target)
    {
      var properties = target.EffectProperties;
      // The four setters run inside the LockUndo scope.
      using (properties.LockUndo())
      {
        properties.Brightness = values[0];
        properties.Contrast = values[1];
        properties.Saturation = values[2];
        properties.Sharpness = values[3];
      }
    }
  }

  public class DrawingUndoData : IUndoData
  {
    /// <summary>
    /// Header of four ints, 16 bytes: X, Y, Width, Height.
    /// </summary>
    private const int RectLength = 4 * sizeof(int);

    protected Int32Rect rect;

    protected byte[] pixels;

    public DrawingUndoData()
    {
    }

    public unsafe DrawingUndoData(Int32Rect rect, byte* pixels, int length)
    {
      this.rect = rect;
      this.pixels = new byte[length];
      Marshal.Copy((IntPtr)pixels, this.pixels, 0, length);
    }

    public byte[] Box()
    {
      // Layout: the 16-byte rectangle followed by the pixels; a 10x2 rectangle gives 16 + 80 = 96
      // bytes.
      var data = new byte[RectLength + pixels.Length];
      Buffer.BlockCopy(new[] { rect.X, rect.Y, rect.Width, rect.Height }, 0, data, 0, RectLength);
      Buffer.BlockCopy(pixels, 0, data, RectLength, pixels.Length);
      return data;
    }

    public void Unbox(byte[] data, int offset, int length)
    {
      var values = new int[4];
      Buffer.BlockCopy(data, offset, values, 0, RectLength);
      rect = new Int32Rect(values[0], values[1], values[2], values[3]);
      pixels = new byte[length - RectLength];
      Buffer.BlockCopy(data, offset + RectLength, pixels, 0, pixels.Length);
    }

    public virtual void ApplyUndo(IUndoTarget target)
    {
      // The stride assumes 4 bytes per pixel, as in Bgra32: a rectangle 10 pixels wide gives a
      // stride of 40.
      target.Bitmap.WritePixels(rect, pixels, rect.Width * 4, 0);
    }
  }

  public class BitmapUndoData : DrawingUndoData
  {
    public BitmapUndoData()
    {
    }

    public BitmapUndoData(WriteableBitmap bitmap)
    {
      rect = new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
      pixels = new byte[rect.Width * rect.Height * 4];
      bitmap.CopyPixels(pixels, rect.Width * 4, 0);
    }

    public override void ApplyUndo(IUndoTarget target)
    {
      // The target gets a new bitmap at the saved size, so the restored size can differ from the
      // current one before the pixels are written back over its full rectangle.
      target.Bitmap = new WriteableBitmap(rect.Width, rect.Height, 96, 96, PixelFormats.Bgra32, null);
      base.ApplyUndo(target);
    }
  }

  public class CropUndoData : ValuesUndoData
  {
    public CropUndoData()
    {
    }

    public CropUndoData(SelectionBase applied, CropShape shape)
    {
      // A null selection is stored as zeros; the shape always goes last, at index 5, as a double.
      values = applied == null
        ? new[] { 0, 0, 0, 0, 0, (double)shape }
        : new[] { applied.Left, applied.Top, applied.Width, applied.Height, applied.Angle, (double)shape };
    }

    public override void ApplyUndo(IUndoTarget target)
    {
      var shape = (CropShape)values[5];
      // Unidentified resets the cropping; any other shape rebuilds the selection and restores
      // position, size and angle from indexes 0 to 4.
      if (shape == CropShape.Unidentified)
      {
        target.Cropping.Reset();
      }
      else
      {
        target.Cropping.SetSelection(shape);
        target.Cropping.Selection.ApplySelection(values[0], values[1], values[2], values[3], values[4]);
      }

      // The crop mask is reapplied in both cases.
      target.ApplyCropMask();
    }
  }
}

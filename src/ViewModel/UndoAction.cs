/*
 * Defines the undo contracts. An IUndoData snapshot boxes to bytes and can be applied back to an
 * IUndoTarget, and an IUndoAction carries its Format name so it can be rebuilt from bytes.
 * UndoActionGroup bundles several actions and boxes each one as a record of format string, 64-bit
 * length and bytes. Its Unbox reverses this through Create, which maps each format name back to a
 * new empty action. Format names must be ones that Create knows, or NotSupportedException is
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;

namespace RestorePhotoLibrary.ViewModel
{
  public interface IUndoTarget
  {
    WriteableBitmap Bitmap { get; set; }

    IPhotoEffectProperties EffectProperties { get; }

    CropViewModel Cropping { get; }

    void ApplyCropMask();
  }

  public interface IPhotoEffectProperties
  {
    double Brightness { get; set; }

    double Contrast { get; set; }

    double Saturation { get; set; }

    double Sharpness { get; set; }

    /// <summary>
    /// EffectUndoData restores the four values while holding the returned scope.
    /// </summary>
    IDisposable LockUndo();
  }

  public interface IUndoData
  {
    byte[] Box();

    void Unbox(byte[] data, int offset, int length);

    void ApplyUndo(IUndoTarget target);
  }

  public interface IUndoAction
  {
    string Format { get; }

    bool IsEmpty { get; }

    bool IsFrozen { get; }

    void Freeze();

    void Apply(IUndoTarget target);

    /// <summary>
    /// Returns the number of bytes written, which UndoManager records as the entry's length.
    /// </summary>
    long Box(Stream stream);

    void Unbox(byte[] data);
  }

  public interface IUndoAction<T> : IUndoAction
    where T : IUndoData
  {
    void PushFrame(T data);
  }

  public abstract class UndoAction : IUndoAction
  {
    public abstract string Format { get; }

    public abstract bool IsEmpty { get; }

    public bool IsFrozen { get; protected set; }

    public void Freeze()
    {
      IsFrozen = true;
    }

    public abstract void Apply(IUndoTarget target);

    public abstract long Box(Stream stream);

    public abstract void Unbox(byte[] data);

    /// <summary>
    /// Turns a stored Format string back into a new, empty action: "UndoActionGroup" gives a new
    /// group, and any unknown name throws.
    /// </summary>
    internal static IUndoAction Create(string format)
    {
      switch (format)
      {
        case nameof(EffectUndoData):
          return new UndoAction<EffectUndoData>();
        case nameof(DrawingUndoData):
          return new UndoAction<DrawingUndoData>();
        case nameof(BitmapUndoData):
          return new UndoAction<BitmapUndoData>();
        case nameof(CropUndoData):
          return new UndoAction<CropUndoData>();
        case nameof(UndoActionGroup):
          return new UndoActionGroup();
        default:
          throw new NotSupportedException(format);
      }
    }
  }

  public class UndoActionGroup : UndoAction
  {
    private readonly List<IUndoAction> actions = new List<IUndoAction>();

    public override string Format
    {
      get
      {
        return nameof(UndoActionGroup);
      }
    }

    public override bool IsEmpty
    {
      get
      {
        // All returns true on an empty list, so a group with no actions counts as empty and
        // UndoManager.Push drops it.
        return actions.All(i => i.IsEmpty);
      }
    }

    public void Combine(IUndoAction action)
    {
      actions.Add(action);
    }

    public override void Apply(IUndoTarget target)
    {
      foreach (var action in actions)
      {
        action.Apply(target);
      }
    }

    public override long Box(Stream stream)
    {
      long start = stream.Position;
      // leaveOpen is true, so the caller's stream, such as UndoManager's file, stays open after
      // the writer is disposed.
      using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
      {
        foreach (var action in actions)
        {
          // Each action is boxed into its own buffer first, so its length is known before the
          // record header is written.
          using (var buffer = new MemoryStream())
          {
            action.Box(buffer);
            // Write(string) writes a length-prefixed UTF-8 string, and Write(long) writes 8 bytes,
            // matching ReadString and ReadInt64 in Unbox.
            writer.Write(action.Format);
            writer.Write(buffer.Length);
            // GetBuffer can be longer than the data, so only Length bytes are written.
            writer.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
          }
        }
      }

      // The byte count is measured from the starting position, not from the start of the stream.
      return stream.Position - start;
    }

    public override void Unbox(byte[] data)
    {
      using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
      {
        // Reads records until the data runs out, appending each rebuilt action in the order it was
        // stored.
        while (reader.BaseStream.Position < data.Length)
        {
          var action = Create(reader.ReadString());
          action.Unbox(reader.ReadBytes((int)reader.ReadInt64()));
          actions.Add(action);
        }
      }

      // A group rebuilt from bytes is frozen.
      IsFrozen = true;
    }
  }
}

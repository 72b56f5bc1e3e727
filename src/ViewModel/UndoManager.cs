/*
 * Keeps undo history on disk. Each pushed action is boxed onto the end of a temporary file, and a
 * stack holds its format, offset and length. Undo pops the newest entry, reads its bytes back,
 * cuts the file at that entry's offset, rebuilds the action through UndoAction.Create and applies
 * it to the target. Because entries are taken last-in-first-out, the cut removes only the entry
 * just undone.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RestorePhotoLibrary.ViewModel
{
  public class UndoManager : IDisposable
  {
    private readonly IUndoTarget target;

    /// <summary>
    /// DeleteOnClose removes the temporary file when it is disposed, and FileShare.None keeps other
    /// openers out.
    /// </summary>
    private readonly FileStream file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);

    private readonly Stack<(string format, long offset, long length)> actions = new Stack<(string format, long offset, long length)>();

    public UndoManager(IUndoTarget target)
    {
      this.target = target;
    }

    public event EventHandler NewAction;

    public bool HasAny
    {
      get
      {
        return actions.Count > 0;
      }
    }

    public void Push(IUndoAction action)
    {
      // A null or empty action is ignored and raises no NewAction.
      if (action == null || action.IsEmpty)
      {
        return;
      }

      // Every entry is appended at the current end of the file.
      long offset = file.Seek(0, SeekOrigin.End);
      long length = action.Box(file);
      actions.Push((action.Format, offset, length));

      NewAction?.Invoke(this, EventArgs.Empty);
    }

    public void Undo()
    {
      if (!HasAny)
      {
        return;
      }

      var entry = actions.Pop();
      var data = new byte[entry.length];
      file.Position = entry.offset;
      // Read can return fewer bytes than requested, so reading repeats until the whole entry is
      // in.
      for (int read = 0; read < data.Length;)
      {
        read += file.Read(data, read, data.Length - read);
      }

      // Cutting the file here discards the popped entry, so the next Push starts at this offset.
      file.SetLength(entry.offset);

      var action = UndoAction.Create(entry.format);
      action.Unbox(data);
      action.Apply(target);
    }

    public void ClearStack()
    {
      actions.Clear();
      // Empties both the stack and the file, so they stay in step.
      file.SetLength(0);
    }

    public void Dispose()
    {
      file.Dispose();
    }
  }
}

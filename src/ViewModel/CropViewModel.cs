/*
 * Keeps the crop state for one bitmap. It tracks the active shape tool, a SelectionBase subclass
 * created when CurrentShape is set. It also holds the mask geometry and the selection last
 * committed by SetMask. SetMask turns the active selection into a mask and closes the tool.
 * SetSelection reopens a tool positioned on the committed selection. CanSetMask is recomputed each
 * time the active selection raises SelectionChanged.
 */
using FTM.Shared;
using FTM.Shared.ViewModels;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace RestorePhotoLibrary.ViewModel
{
  public class CropViewModel : ViewModelBase
  {
    /// <summary>
    /// Selection and shape committed by the last SetMask. GetCropGeometry falls back to them when
    /// no tool is open, and GetUndoState captures them.
    /// </summary>
    private SelectionBase _appliedSelection;
    private CropShape _appliedShape;
    public BitmapSource TargetBitmap
    {
      get { return _bitmap; }
      set
      {
        _bitmap = value;
        RaisePropertyChanged("TargetBitmap");
        RaisePropertyChanged("HasShapeTool");
        RaisePropertyChanged("RealBitmapSize");
        // Assigning a bitmap clears the shape tool, the mask and the committed selection through
        // Reset.
        Reset();
        Selection?.UpdateBitmapSize(value);
      }
    }

    public Rect RealBitmapSize { get { return _bitmap != null ? new Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight) : Rect.Empty; } }
    private BitmapSource _bitmap;

    public SelectionBase Selection
    {
      get { return Get<SelectionBase>("Selection"); }
      private set
      {
        // The old selection is unsubscribed first, so a discarded tool can no longer change
        // CanSetMask.
        if (Selection != null)
        {
          Selection.SelectionChanged -= Selection_SelectionChanged;
        }
        if (value != null)
        {
          value.SelectionChanged += Selection_SelectionChanged;
        }
        Set(value, "Selection");
        RaisePropertyChanged("HasShapeTool");
      }
    }

    private void Selection_SelectionChanged(object sender, EventArgs e)
    {
      CanSetMask = EvaluateCanSetMask(Selection.GetGeometry());
    }

    public Geometry MaskGeometry
    {
      get { return Get<Geometry>("MaskGeometry"); }
      private set
      {
        Set(value, "MaskGeometry");
        RaisePropertyChanged("IsMasked");
      }
    }

    public void Reset()
    {
      CurrentShape = CropShape.Unidentified;
      MaskGeometry = null;
      _appliedSelection = null;
      _appliedShape = CropShape.Unidentified;
    }

    public CropShape CurrentShape
    { 
      get { return _currentShape; }
      // Every assignment builds a fresh selection, even when the same shape is set again. The
      // selection constructors read TargetBitmap's pixel size, so the bitmap must be set before
      // choosing any shape other than Unidentified.
      set
      {
        _currentShape = value;
        switch(_currentShape)
        {
          case CropShape.Round:
            Selection = new RoundSelection(TargetBitmap);
            break;
          case CropShape.RoundedSquare:
            Selection = new RoundedSquareSelection(TargetBitmap);
            break;
          case CropShape.Square:
            Selection = new SquareSelection(TargetBitmap);
            break;
          case CropShape.Unidentified:
            Selection = null;
            break;
          default:
            throw new NotSupportedException();
        }
        RaisePropertyChanged("CurrentShape");
      }
    }
    private CropShape _currentShape;

    public bool HasShapeTool { get { return Selection != null; } }
    public bool IsMasked { get { return MaskGeometry != null; } }
    public bool CanSetMask
    {
      get { return Get<bool>("CanSetMask"); }
      private set { Set(value, "CanSetMask"); }
    }

    /// <summary>
    /// Uses the open tool if there is one, otherwise the committed selection, and returns null when
    /// neither exists.
    /// </summary>
    public Geometry GetCropGeometry()
    {
      var selection = Selection ?? _appliedSelection;
      return selection?.GetGeometry();
    }

    public void SetMask()
    {
      if (Selection != null)
      {
        // The mask is the image rectangle with the selection shape excluded, so it covers
        // everything outside the crop. The geometry is cloned so later edits to the live tool do
        // not move the mask.
        RectangleGeometry imageRect = new RectangleGeometry(RealBitmapSize);
        MaskGeometry = new CombinedGeometry(imageRect, Selection.GetGeometry().Clone())
        {
          GeometryCombineMode = GeometryCombineMode.Exclude
        };
      }
      else
      {
        MaskGeometry = null;
      }
      // The committed selection is kept even though setting CurrentShape to Unidentified next
      // clears Selection and unsubscribes it.
      _appliedSelection = Selection;
      _appliedShape = CurrentShape;
      CurrentShape = CropShape.Unidentified;
    }


    private CombinedGeometry cg;
    /// <summary>
    /// When a selection was committed earlier, the new tool takes over its bounds and angle, so
    /// re-editing starts from the applied crop.
    /// </summary>
    public void SetSelection(CropShape shape)
    {
      CurrentShape = shape;
      if (_appliedSelection != null)
      {
        Selection?.ApplySelection(_appliedSelection.Left, _appliedSelection.Top, _appliedSelection.Width, _appliedSelection.Height, _appliedSelection.Angle);
      }
      CanSetMask = Selection != null ? EvaluateCanSetMask(Selection.GetGeometry()): false;
    }


    /// <summary>
    /// Intersects the crop with the image rectangle and rounds the area. For a 100x100 image the
    /// result is true only for an overlap of 1 to 9999 pixels: the crop must touch the image but
    /// not cover all of it. The CombinedGeometry is created once and reused.
    /// </summary>
    private bool EvaluateCanSetMask(Geometry cropGeometry)
    {
      if (cropGeometry == null)
        return false;

      if (cg == null)
      {
        cg = new CombinedGeometry();
        cg.GeometryCombineMode = GeometryCombineMode.Intersect;
      }

      cg.Geometry1 = new RectangleGeometry(RealBitmapSize);
      cg.Geometry2 = cropGeometry;
      var area = Math.Round(cg.GetArea());
      return area > 0 // Check on complete irrelevant

        && area < RealBitmapSize.Height * RealBitmapSize.Width; // check on mask by complete rect
    }

    public IUndoAction GetUndoState()
    {
      // The undo snapshot holds the committed selection and shape, not the open tool.
      return new UndoAction<CropUndoData>(new CropUndoData(_appliedSelection, _appliedShape));
    }

    public void KeyInput(Key key, KeyStates keyStates)
    {
      // Arrow keys move the open selection by one pixel through the Left and Top setters, which
      // raise SelectionChanged. All other keys are ignored.
      if (Selection == null)
        return;

      switch (key)
      {
        case Key.Up:
          Selection.Top -= 1;
          break;
        case Key.Down:
          Selection.Top += 1;
          break;
        case Key.Left:
          Selection.Left -= 1;
          break;
        case Key.Right:
          Selection.Left += 1;
          break;
      }
    }
  }
}

/*
 * Holds the shared state of crop selections. Left, Top, Width and Height are in bitmap pixels and
 * Angle is in degrees, all stored through ViewModelBase Get/Set. The public setters round or
 * normalize the value. On a real change they call UpdateGeometryGroup, so subclasses rebuild their
 * geometry, and then raise SelectionChanged. ApplySelection writes all five values at once and
 * rebuilds geometry without raising SelectionChanged. The cursor properties swap resize cursors
 * when the angle turns the handles sideways.
 */
using FTM.Shared;
using FTM.Shared.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RestorePhotoLibrary.ViewModel
{
  public abstract class SelectionBase : ViewModelBase
  {
    public event EventHandler SelectionChanged;

    public abstract Geometry GetGeometry();

    public bool AllowRotation { get; set; } = true;

    /// <summary>
    /// Starts with a rectangle inset by 5% of the shorter side, rounded; for 1000x600 that is
    /// 30,30,940,540. Set is used instead of the setters, so UpdateGeometryGroup does not run here,
    /// before a subclass has created its geometry.
    /// </summary>
    protected SelectionBase(BitmapSource targetBitmap)
    {
      UpdateBitmapSize(targetBitmap);
      double offset = Math.Round(Math.Min(targetBitmap.PixelWidth * 0.05, targetBitmap.PixelHeight * 0.05));
      Set(offset, "Left");
      Set(offset, "Top");
      Set(targetBitmap.PixelWidth - offset * 2, "Width");
      Set(targetBitmap.PixelHeight - offset * 2, "Height");
    }

    #region Public properties
    public bool Symmetric { get; set; }
    public double MinWidth { get { return 10; } }
    public double MinHeight { get { return 10; } }
    public Rect RealBitmapSize { get; protected set; }

    public void UpdateBitmapSize(BitmapSource bitmap)
    {
      RealBitmapSize = new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
      RaisePropertyChanged("RealBitmapSize");
    }

    public virtual double Left
    {
      get { return Get<double>("Left"); }
      set
      {
        // Rounds to whole pixels with Math.Round's default to-even rule, so 2.5 becomes 2.
        // Geometry is rebuilt and listeners notified only when the rounded value differs.
        value = Math.Round(value, 0);
        if (Get<double>("Left") != value)
        {
          Set(value, "Left");
          OnSelectionChanged();
        }
      }
    }
    public virtual double Top
    {
      get { return Get<double>("Top"); }
      set
      {
        value = Math.Round(value, 0);
        if (Get<double>("Top") != value)
        {
          Set(value, "Top");
          OnSelectionChanged();
        }
      }
    }
    public virtual double Width
    {
      get { return Get<double>("Width"); }
      set
      {
        value = Math.Round(value, 0);
        if (Get<double>("Width") != value)
        {
          Set(value, "Width");
          OnSelectionChanged();
        }
      }
    }
    public virtual double Height
    {
      get { return Get<double>("Height"); }
      set
      {
        value = Math.Round(value, 0);
        if (Get<double>("Height") != value)
        {
          Set(value, "Height");
          OnSelectionChanged();
        }
      }
    }
    public virtual double Angle
    {
      get { return Get<double>("Angle"); }

      set
      {
        // For inputs of -360 and above the result lies in 0..360; -30 becomes 330 and 370 becomes
        // 10.
        value = (value + 360) % 360;
        if (Get<double>("Angle") != value)
        {
          Set(value, "Angle");
          OnSelectionChanged();
          // The cursor properties depend on Angle, so they are re-raised with it.
          RaisePropertyChanged("NSCursor");
          RaisePropertyChanged("WECursor");
          RaisePropertyChanged("SizeNWSE");
          RaisePropertyChanged("SizeNESW");
        }
      }
    }
    #endregion

    protected virtual void OnSelectionChanged()
    {
      UpdateGeometryGroup();
      SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void UpdateGeometryGroup() { }

    /// <summary>
    /// Writes the values unrounded and unnormalized and raises no SelectionChanged. Listeners such
    /// as CanSetMask in CropViewModel are not refreshed by this call.
    /// </summary>
    public void ApplySelection(double x, double y, double width, double height, double angle)
    {
      Set(x, "Left");
      Set(y, "Top");
      Set(width, "Width");
      Set(height, "Height");
      Set(angle, "Angle");
      UpdateGeometryGroup();
    }

    /// <summary>
    /// Inverted for angles from 45 to 135 and for angles above 225 up to 315. At 90 degrees the
    /// side handle shows SizeNS instead of SizeWE.
    /// </summary>
    private bool IsCursorInverted { get { return !(Angle > 315) && !(Angle < 45) && !(Angle > 135 && Angle <= 225); } }
    public Cursor WECursor { get { return IsCursorInverted ? Cursors.SizeNS : Cursors.SizeWE; } }
    public Cursor NSCursor { get { return IsCursorInverted ? Cursors.SizeWE : Cursors.SizeNS; } }
    public Cursor SizeNWSE { get { return IsCursorInverted ? Cursors.SizeNESW : Cursors.SizeNWSE; } }
    public Cursor SizeNESW { get { return IsCursorInverted ? Cursors.SizeNWSE : Cursors.SizeNESW; } }
  }
}

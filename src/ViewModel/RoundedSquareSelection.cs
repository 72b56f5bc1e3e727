/*
 * A rounded-corner rectangular crop selection backed by a RectangleGeometry that rotates about its
 * centre. The corner radius is recalculated from the current size on each geometry update.
 */
using FTM.Shared;
using FTM.Shared.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RestorePhotoLibrary.ViewModel
{
  public class RoundedSquareSelection : SelectionBase
  {
    private RectangleGeometry _rectangleGeometry;

    public RoundedSquareSelection(System.Windows.Media.Imaging.BitmapSource bitmap) : base(bitmap)
    {
      _rectangleGeometry = new RectangleGeometry(new Rect(Left, Top, Width, Height));
      _rectangleGeometry.Transform = new RotateTransform(0.0);
      _rectangleGeometry.RadiusX = _rectangleGeometry.RadiusY = CornerRadius = CalculateCornerRadius();
    }

    /// <summary>
    /// Copies the bounds and angle of an existing selection. A null selection keeps the default
    /// inset rectangle.
    /// </summary>
    public RoundedSquareSelection(System.Windows.Media.Imaging.BitmapSource bitmap, SelectionBase selection) : this(bitmap)
    {
      if (selection != null)
      {
        ApplySelection(selection.Left, selection.Top, selection.Width, selection.Height, selection.Angle);
      }
    }

    protected override void UpdateGeometryGroup()
    {
      // The rectangle, rotation pivot and corner radii are all updated together, so the corners
      // scale with the size.
      CornerRadius = CalculateCornerRadius();
      _rectangleGeometry.Rect = new Rect(Left, Top, Width, Height);
      (_rectangleGeometry.Transform as RotateTransform).CenterX = Left + Width / 2;
      (_rectangleGeometry.Transform as RotateTransform).CenterY = Top + Height / 2;
      (_rectangleGeometry.Transform as RotateTransform).Angle = Angle;
      _rectangleGeometry.RadiusX = _rectangleGeometry.RadiusY = CornerRadius;
    }
    public override Geometry GetGeometry()
    {
      return _rectangleGeometry;
    }
    public double CornerRadius
    {
      get { return Get<double>("CornerRadius"); }
      private set { Set(value, "CornerRadius"); }
    }
    /// <summary>
    /// The radius is 4% of the shorter side, so a 500x300 selection gets 12.
    /// </summary>
    private double CalculateCornerRadius()
    {
      return (Math.Min(Width, Height) * 0.04);
    }
  }
}

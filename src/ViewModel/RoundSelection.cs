/*
 * A circular crop selection. An EllipseGeometry follows the base rectangle's size, centre and
 * angle, with its rotation pivot kept at the centre. Constructors either centre a circle on the
 * bitmap or fit one inside an existing selection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RestorePhotoLibrary.ViewModel
{
  public class RoundSelection : SelectionBase
  {
    private EllipseGeometry _ellipseGeometry;
    private double _diameter;
    /// <summary>
    /// For a 1000x600 bitmap the base inset gives 940x540. The diameter is 540, so the circle lands
    /// at Left 230 and Top 30.
    /// </summary>
    private RoundSelection(System.Windows.Media.Imaging.BitmapSource bitmap, bool center) : base(bitmap)
    {
      _ellipseGeometry = new EllipseGeometry(new Rect(Left, Top, Width, Height));
      _ellipseGeometry.Transform = new RotateTransform(0);

      if (center)
      {
        double diameter = Math.Min(Width, Height);

        ApplySelection(bitmap.PixelWidth / 2 - diameter / 2, bitmap.PixelHeight / 2 - diameter / 2, diameter, diameter, 0);
      }
    }

    public RoundSelection(System.Windows.Media.Imaging.BitmapSource bitmap) : this(bitmap, true)
    {
    }

    /// <summary>
    /// Fits the largest circle into the given selection, centred along the longer side, and keeps
    /// its angle. A 200x100 selection at (10,10) gives a diameter of 100 at (60,10).
    /// </summary>
    public RoundSelection(System.Windows.Media.Imaging.BitmapSource bitmap, SelectionBase selection) : this(bitmap, selection == null)
    {
      if (selection != null)
      {
        double diameter = Math.Min(selection.Width, selection.Height);
        double offsetX = selection.Left + (diameter < selection.Width ? (selection.Width - diameter) / 2 : 0);
        double offsetY = selection.Top + (diameter < selection.Height ? (selection.Height - diameter) / 2 : 0);

        ApplySelection(offsetX, offsetY, diameter, diameter, selection.Angle);
      }
    }

    public double Diameter
    {
      get { return _diameter; }
      set
      {
        _diameter = value;
        RaisePropertyChanged("Diameter");
      }
    }

    protected override void UpdateGeometryGroup()
    {
      _ellipseGeometry.RadiusX = Width / 2;
      _ellipseGeometry.RadiusY = Height / 2;
      _ellipseGeometry.Center = new Point(Left + Width / 2, Top + Height / 2);
      (_ellipseGeometry.Transform as RotateTransform).CenterX = Left + Width / 2;
      (_ellipseGeometry.Transform as RotateTransform).CenterY = Top + Height / 2;
      (_ellipseGeometry.Transform as RotateTransform).Angle = Angle;
      // Diameter is the shorter side of the bounding rectangle.
      Diameter = Height < Width ? Height : Width;
    }

    public override Geometry GetGeometry()
    {
      return _ellipseGeometry;
    }
  }
}

/*
 * A plain rectangular crop selection. A RectangleGeometry takes the base bounds and turns about
 * its own centre by Angle. The second constructor copies the bounds and angle of another selection
 * when one is given.
 */
using FTM.Shared;
using FTM.Shared.ViewModels;
using System.Windows;
using System.Windows.Media;

namespace RestorePhotoLibrary.ViewModel
{
  public class SquareSelection : SelectionBase
  {
    private RectangleGeometry _rectangleGeometry;

    public SquareSelection(System.Windows.Media.Imaging.BitmapSource bitmap) : base(bitmap)
    {
      _rectangleGeometry = new RectangleGeometry(new Rect(Left, Top, Width, Height));
      _rectangleGeometry.Transform = new RotateTransform(0.0);
    }
    public SquareSelection(System.Windows.Media.Imaging.BitmapSource bitmap, SelectionBase selection) : this(bitmap)
    {
      if (selection != null)
      {
        ApplySelection(selection.Left, selection.Top, selection.Width, selection.Height, selection.Angle);
      }
    }


    protected override void UpdateGeometryGroup()
    {
      _rectangleGeometry.Rect = new Rect(Left, Top, Width, Height);
      var rotateTransform = (RotateTransform)_rectangleGeometry.Transform;
      // The pivot follows the rectangle's centre, so rotating turns the shape in place instead of
      // swinging it around the origin.
      rotateTransform.CenterX = Left + Width / 2;
      rotateTransform.CenterY = Top + Height / 2;
      rotateTransform.Angle = Angle;
    }
    public override Geometry GetGeometry()
    {
      return _rectangleGeometry;
    }
  }
}

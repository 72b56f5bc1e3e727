/*
 * Crop selection shapes; Unidentified stands for no crop applied.
 */
namespace RestorePhotoLibrary.ViewModel
{
  public enum CropShape
  {
    Unidentified,
    Round,
    RoundedSquare,
    Square
  }
}

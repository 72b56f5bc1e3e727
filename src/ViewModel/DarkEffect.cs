/*
 * Three dark-effect levels; Low comes first, so default(DarkEffect) is Low.
 */
namespace RestorePhotoLibrary.ViewModel
{
  public enum DarkEffect
  {
    Low,
    Middle,
    High
  }
}

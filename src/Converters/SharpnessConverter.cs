using System;
using FTM.Shared;
using RestorePhotoLibrary.ViewModel;

namespace RestorePhotoLibrary.Converters
{
    /// <summary>
    /// Maps kSharpnessRange onto the visible slider range.
    /// </summary>
    class SharpnessConverter : ScalingConverter
    {
        protected override Tuple<double, double, double> SrcRange
        {
            get
            {
                return PhotoEffectViewModel.kSharpnessRange;
            }
        }
    }
}

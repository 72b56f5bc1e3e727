/*
 * Maps contrast between PhotoEffectViewModel.kContrastRange and the visible slider range, using
 * ScalingConverter's two-part linear scaling.
 */
using System;
using FTM.Shared;
using RestorePhotoLibrary.ViewModel;

namespace RestorePhotoLibrary.Converters
{
    internal class ContrastConverter : ScalingConverter
    {
        protected override Tuple<double, double, double> SrcRange
        {
            get
            {
                return PhotoEffectViewModel.kContrastRange;
            }
        }
    }
}

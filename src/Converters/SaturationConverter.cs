/*
 * Maps saturation between PhotoEffectViewModel.kSaturationRange and the visible slider range,
 * using ScalingConverter's two-part linear scaling.
 */
using System;
using FTM.Shared;
using RestorePhotoLibrary.ViewModel;

namespace RestorePhotoLibrary.Converters
{
    public class SaturationConverter : ScalingConverter
    {
        protected override Tuple<double, double, double> SrcRange
        {
            get
            {
                return PhotoEffectViewModel.kSaturationRange;
            }
        }
    }
}

/*
 * A base class for converters that map an effect value to a slider position and back. Each range
 * is a triple of (low, middle, high). Values below the middle are scaled linearly between the two
 * lower points, and values above it between the two upper points. Because of this the middles
 * always line up, even when the two halves of a range have different widths. Subclasses only
 * supply SrcRange; DstRange defaults to the view model's visible slider range.
 */
using System;
using System.Windows.Data;

namespace RestorePhotoLibrary.Converters
{
    public abstract class ScalingConverter : IValueConverter
    {
        protected abstract Tuple<double, double, double> SrcRange
        {
            get;
        }
        protected virtual Tuple<double, double, double> DstRange
        {
            get
            {
                return RestorePhotoLibrary.ViewModel.PhotoEffectViewModel.kVisibleSliderRange;
            }
        }

        /// <summary>
        /// For example, with SrcRange (-1, 0, 2) and DstRange (-100, 0, 100), the value 1 becomes
        /// Scale(1, 0, 2, 0, 100) = 50 and -0.5 becomes -50. Values are not clamped: 3 becomes 150.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // A boxed int does not unbox to double?, so any non-double input, including null,
            // returns the boxed int 0, not a double.
            double? dval = value as double?;
            if (dval == null)
            {
                return 0;
            }
            if (dval < this.SrcRange.Item2)
            {
                return Scale(dval.Value, this.SrcRange.Item1, this.SrcRange.Item2, this.DstRange.Item1, this.DstRange.Item2);
            }
            else if (dval > this.SrcRange.Item2)
            {
                return Scale(dval.Value, this.SrcRange.Item2, this.SrcRange.Item3, this.DstRange.Item2, this.DstRange.Item3);
            }
            else
            {
                return DstRange.Item2;
            }
        }

        /// <summary>
        /// Reverses Convert with the roles of the two ranges swapped. Using the example ranges
        /// above, 50 maps back to 1.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double? dval = value as double?;
            if (dval == null)
            {
                return 0;
            }
            if (dval < this.DstRange.Item2)
            {
                return Scale(dval.Value, this.DstRange.Item1, this.DstRange.Item2, this.SrcRange.Item1, this.SrcRange.Item2);
            }
            else if (dval > this.DstRange.Item2)
            {
                return Scale(dval.Value, this.DstRange.Item2, this.DstRange.Item3, this.SrcRange.Item2, this.SrcRange.Item3);
            }
            else
            {
                return SrcRange.Item2;
            }
        }
        /// <summary>
        /// Plain linear interpolation. A source range of zero width returns 0, not mindest, so it
        /// never divides by zero.
        /// </summary>
        protected static double Scale(double srcval, double minsrc, double maxsrc, double mindest, double maxdest)
        {
            double differSrc = maxsrc - minsrc;
            if (differSrc == 0)
                return 0;
            double result = (srcval - minsrc) / differSrc * (maxdest - mindest) + mindest;
            return result;
        }
        /// <summary>
        /// Creates a fresh converter of type T and runs ConvertBack, which turns a slider position
        /// back into an effect value. The input is always a double here, so the (double) cast never
        /// sees the int 0 fallback.
        /// </summary>
        public static double ScaleSliderValue<T>(double sliderValue) where T : ScalingConverter, new()
        {
            T converter = new T();
            return (double)converter.ConvertBack(sliderValue, sliderValue.GetType(), null, System.Globalization.CultureInfo.InvariantCulture);
        }

    }
}

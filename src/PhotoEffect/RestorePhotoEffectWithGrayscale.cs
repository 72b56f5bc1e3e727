/*
 * A variant of RestorePhotoEffect that switches to RestorePhotoEffectWithGrayscale.ps and adds
 * Factor at shader register c5, with a default of 0. The base constructor runs first and loads the
 * plain shader. This constructor then replaces that shader and pushes all six constant values
 * again, so the new shader receives every register.
 */
using System.Windows.Media.Effects;
using System.Windows;

namespace RestorePhotoLibrary.PhotoEffect
{
    class RestorePhotoEffectWithGrayscale : RestorePhotoEffect
    {
        #region effect parameters

        /// <summary>
        /// Register 5 follows the base class's registers 0 to 4, so the grayscale shader has to
        /// read Factor from c5.
        /// </summary>
        public static readonly DependencyProperty FactorProperty =
            DependencyProperty.Register("Factor", typeof(double), typeof(RestorePhotoEffectWithGrayscale), new UIPropertyMetadata(0.0, PixelShaderConstantCallback(5)));

        public double Factor
        {
            get { return (double)GetValue(FactorProperty); }
            set { SetValue(FactorProperty, value); }
        }

        #endregion

        #region constructor

        public RestorePhotoEffectWithGrayscale()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = MakePackUri("RestorePhotoEffectWithGrayscale.ps");
            this.PixelShader = pixelShader;

            // Update each DependencyProperty that's registered with a shader register
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
            UpdateShaderValue(InputSizeProperty);
            UpdateShaderValue(AmountProperty);
            UpdateShaderValue(SaturationValueProperty);
            UpdateShaderValue(FactorProperty);
        }

        #endregion
    }
}

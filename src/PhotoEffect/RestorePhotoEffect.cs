/*
 * A pixel shader effect that loads RestorePhotoEffect.ps and passes it brightness, contrast, input
 * size, an amount, and saturation. Each of these dependency properties is tied to a shader
 * constant register through PixelShaderConstantCallback, so setting one updates the value the
 * shader sees. The image sampler Input uses sampler register 0. The constructor pushes every
 * property's current value once, because the callbacks only fire on a change and the default
 * values would otherwise never reach the shader.
 */
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows;

namespace RestorePhotoLibrary.PhotoEffect
{
    public class RestorePhotoEffect : BasePhotoEffect
    {
        #region effect parameters

        /// <summary>
        /// Input is the brush the shader samples from. Nearest-neighbor sampling reads exact pixels
        /// without blending neighbours.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty
            ("Input",
             typeof(RestorePhotoEffect),
             0, SamplingMode.NearestNeighbor);

        /// <summary>
        /// Brightness goes to constant register c0 with a default of -0.2. These register numbers
        /// must match the ones the compiled shader reads.
        /// </summary>
        public static readonly DependencyProperty BrightnessProperty =
        DependencyProperty.Register("Brightness",
                                    typeof(double),
                                    typeof(RestorePhotoEffect),
                                    new UIPropertyMetadata(-0.2, PixelShaderConstantCallback(0)));

        /// <summary>
        /// Contrast goes to register c1 with a default of 1.5.
        /// </summary>
        public static readonly DependencyProperty ContrastProperty =
           DependencyProperty.Register("Contrast",
                                    typeof(double),
                                    typeof(RestorePhotoEffect),
                                    new UIPropertyMetadata(1.5, PixelShaderConstantCallback(1)));

        /// <summary>
        /// InputSize goes to register c2 as a width and height pair. It stays at 1024 by 768 until
        /// a caller sets the real image size.
        /// </summary>
        public static readonly DependencyProperty InputSizeProperty =
            DependencyProperty.Register("InputSize",
                                     typeof(Size),
                                     typeof(RestorePhotoEffect),
                                     new UIPropertyMetadata(new Size(1024, 768), PixelShaderConstantCallback(2)));

        /// <summary>
        /// Amount goes to register c3 with a default of 1.0; SaturationValue below goes to c4, also
        /// with a default of 1.0.
        /// </summary>
        public static readonly DependencyProperty AmountProperty =
            DependencyProperty.Register("Amount",
                                     typeof(double),
                                     typeof(RestorePhotoEffect),
                                     new UIPropertyMetadata(1.0, PixelShaderConstantCallback(3)));

        public static readonly DependencyProperty SaturationValueProperty =
           DependencyProperty.Register("SaturationValue",
                                    typeof(double),
                                    typeof(RestorePhotoEffect),
                                    new UIPropertyMetadata(1.0, PixelShaderConstantCallback(4)));

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public double Brightness
        {
            get { return (double)GetValue(BrightnessProperty); }
            set { SetValue(BrightnessProperty, value); }
        }

        public double Contrast
        {
            get { return (double)GetValue(ContrastProperty); }
            set { SetValue(ContrastProperty, value); }
        }

        public Size InputSize
        {
            get { return (Size)GetValue(InputSizeProperty); }
            set { SetValue(InputSizeProperty, value); }
        }

        public double Amount
        {
            get { return (double)GetValue(AmountProperty); }
            set { SetValue(AmountProperty, value); }
        }

        public double SaturationValue
        {
            get { return (double)GetValue(SaturationValueProperty); }
            set { SetValue(SaturationValueProperty, value); }
        }
        #endregion

        #region constructor

        public RestorePhotoEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = MakePackUri("RestorePhotoEffect.ps");
            this.PixelShader = pixelShader;

            // Update each DependencyProperty that's registered with a shader register
            UpdateShaderValue(InputProperty);
            // One call is needed for each register-backed property; a property missing from this
            // list keeps the shader's value unset until it is first changed.
            UpdateShaderValue(BrightnessProperty);
            UpdateShaderValue(ContrastProperty);
            UpdateShaderValue(InputSizeProperty);
            UpdateShaderValue(AmountProperty);
            UpdateShaderValue(SaturationValueProperty);
        }

        #endregion
    }
}

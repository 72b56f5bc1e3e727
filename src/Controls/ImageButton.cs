/*
 * A Button subclass that holds three bitmaps, for the normal, mouse-over and pressed looks, plus a
 * stretch mode for drawing them. The static constructor registers the four dependency properties.
 * It also points the default style key at ImageButton, so the control is styled by a style keyed
 * to its own type and not by Button's style. The code here does not pick a bitmap for each state;
 * it only stores the values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RestorePhotoLibrary.Controls
{
    public class ImageButton : Button
    {
        /// <summary>
        /// These fields are assigned in the static constructor, which runs before any instance
        /// exists, so they are always registered before the wrappers below use them.
        /// </summary>
        public static readonly DependencyProperty BitmapStretchProperty;
        public static readonly DependencyProperty BitmapNormalProperty;
        public static readonly DependencyProperty BitmapOverProperty;
        public static readonly DependencyProperty BitmapPressedProperty;

        static ImageButton()
        {
            // BitmapStretch defaults to Uniform, and the three bitmaps default to null.
            BitmapStretchProperty = DependencyProperty.Register("BitmapStretch", typeof(Stretch), typeof(ImageButton), new PropertyMetadata(Stretch.Uniform));
            BitmapNormalProperty = DependencyProperty.Register("BitmapNormal", typeof(BitmapSource), typeof(ImageButton));
            BitmapOverProperty = DependencyProperty.Register("BitmapOver", typeof(BitmapSource), typeof(ImageButton));
            BitmapPressedProperty = DependencyProperty.Register("BitmapPressed", typeof(BitmapSource), typeof(ImageButton));

            // Without this override, WPF would keep applying Button's default style to this
            // control.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(ImageButton),
                new FrameworkPropertyMetadata(typeof(ImageButton)));
        }

        public Stretch BitmapStretch
        {
            get
            {
                return (Stretch)GetValue(BitmapStretchProperty);
            }
            set
            {
                SetValue(BitmapStretchProperty, value);
            }
        }
        public BitmapSource BitmapNormal
        {
            get
            {
                return (BitmapSource)GetValue(BitmapNormalProperty);
            }
            set
            {
                SetValue(BitmapNormalProperty, value);
            }
        }
        public BitmapSource BitmapOver
        {
            get
            {
                return (BitmapSource)GetValue(BitmapOverProperty);
            }
            set
            {
                SetValue(BitmapOverProperty, value);
            }
        }
        public BitmapSource BitmapPressed
        {
            get
            {
                return (BitmapSource)GetValue(BitmapPressedProperty);
            }
            set
            {
                SetValue(BitmapPressedProperty, value);
            }
        }
    }
}

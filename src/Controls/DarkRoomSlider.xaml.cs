/*
 * A user control that shows a header and a slider value, keeping a formatted text copy of that
 * value and reporting slider drags to the effect properties of its data context. Setting Value
 * runs a change callback that rewrites ValueText, so ValueText follows Value and never the other
 * way round. The two drag handlers forward drag start and drag completion to
 * DarkRoomViewModel.EffectProperties. They do nothing when the data context is another type or has
 * no EffectProperties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RestorePhotoLibrary.ViewModel;

namespace RestorePhotoLibrary.Controls
{
    /// <summary>
    /// Interaction logic for DarkRoomSlider.xaml
    /// </summary>
    public partial class DarkRoomSlider : UserControl
    {
        #region Public Properties
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(DarkRoomSlider));

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Defaults to "0", which matches how the default Value of 0.0 would be formatted, because
        /// the change callback does not run until Value first changes.
        /// </summary>
        public static readonly DependencyProperty ValueTextProperty =
            DependencyProperty.Register("ValueText", typeof(string), typeof(DarkRoomSlider), new PropertyMetadata("0"));

        public string ValueText
        {
            get
            {
                return (string)GetValue(ValueTextProperty);
            }
            set
            {
                SetValue(ValueTextProperty, value);
            }
        }

        /// <summary>
        /// Registered without metadata, so Maximum and Minimum both start at 0.0 and are not
        /// checked against each other or against Value.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(DarkRoomSlider));

        public double Maximum
        {
            get
            {
                return (double)GetValue(MaximumProperty);
            }
            set
            {
                SetValue(MaximumProperty, value);
            }
        }

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(DarkRoomSlider));

        public double Minimum
        {
            get
            {
                return (double)GetValue(MinimumProperty);
            }
            set
            {
                SetValue(MinimumProperty, value);
            }
        }

        /// <summary>
        /// Runs on every change of Value and rewrites ValueText with at most one decimal place,
        /// using the invariant culture so the separator is always a period whatever the user's
        /// locale.
        /// </summary>
        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DarkRoomSlider slider = d as DarkRoomSlider;
            if (slider == null)
            {
                return;
            }

            // The property is typed double, so a boxed double arrives here; the HasValue guard
            // only skips any other kind of value.
            double? t = e.NewValue as double?;
            if (!t.HasValue)
            {
                return;
            }

            string formatString = "0.#";
            // A plus sign is added only if the value is still positive after rounding to one
            // decimal. For example, 2.46 becomes "+2.5", 0.04 rounds to 0 and becomes "0" rather
            // than "+0", and -1.24 becomes "-1.2".
            if (t.Value > 0 && Math.Round(t.Value, 1) > 0)
            {
                formatString = "+0.#";
            }

            slider.ValueText = t.Value.ToString(formatString, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The default of 0.0 and the change callback are set together here; the callback is what
        /// keeps ValueText in step.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(DarkRoomSlider), new PropertyMetadata(0.0, OnValuePropertyChanged));

        public double Value
        {
            get
            {
                return (double)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        #endregion

        #region Constructor
        public DarkRoomSlider()
        {
            this.InitializeComponent();
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Together with Slider_DragCompleted this brackets one drag for the effect properties.
        /// Both handlers look up the view model on each event, so a data context that changes
        /// between start and completion is picked up.
        /// </summary>
        void Slider_DragStarted(object sender, DragStartedEventArgs e)
        {
            DarkRoomViewModel viewModel = this.DataContext as DarkRoomViewModel;
            if (viewModel == null || viewModel.EffectProperties == null)
            {
                return;
            }

            viewModel.EffectProperties.OnSliderDragStarted();
        }

        private void Slider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            DarkRoomViewModel viewModel = this.DataContext as DarkRoomViewModel;
            if (viewModel == null || viewModel.EffectProperties == null)
            {
                return;
            }

            viewModel.EffectProperties.OnSliderDragCompleted();
        }
        #endregion
    }
}

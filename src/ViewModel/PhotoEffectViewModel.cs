/*
 * Holds the photo adjustment values that drive a RestorePhotoEffect and a BlurEffect through
 * two-way bindings made in the constructor. Each setter clamps its value into a fixed range.
 * Sharpness is not bound itself; it is split into Amount for positive values and BlurRadius for
 * negative ones. For undo, PrepareUndo snapshots the whole state before the first change of a
 * gesture and then blocks further snapshots. Slider drags and dark presets afterwards publish that
 * snapshot through ActionExecuted.
 */
using FTM.Shared.ViewModels;
using RestorePhotoLibrary.Converters;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Effects;
using RestorePhotoLibrary.PhotoEffect;

namespace RestorePhotoLibrary.ViewModel
{
  public class PhotoEffectViewModel : ViewModelBase, IPhotoEffectProperties
  {
        #region default values

        private static readonly double kDefaultAmount = 0;
        private static readonly double kDefaultBlur = 0;
        /// <summary>
        /// Defaults are the middle item of each range: brightness 0, contrast 1 and saturation 1.
        /// </summary>
        private static double kDefaultBrightness => kBrightnessRange.Item2;
        private static double kDefaultContrast => kContrastRange.Item2;
        private static double kDefaultSaturation => kSaturationRange.Item2;

        /// <summary>
        /// Preset values in slider units. The properties below turn them into effect values through
        /// ScaleSliderValue with the matching converter.
        /// </summary>
        private static double kLowDarkBrightnessSliderValue = -0.5;
        private static double kLowDarkContrastSliderValue = 1.3;

        private static double kMiddleDarkBrightnessSliderValue = -1;
        private static double kMiddleDarkContrastSliderValue = 2.5;

        private static double kHighDarkBrightnessSliderValue = -1.5;
        private static double kHighDarkContrastSliderValue = 3.5;

        private static double kLowDarkBrightness => ScalingConverter.ScaleSliderValue<BrightnessConverter>(kLowDarkBrightnessSliderValue);
        private static double kLowDarkContrast => ScalingConverter.ScaleSliderValue<ContrastConverter>(kLowDarkContrastSliderValue);
        private static readonly double kLowDarkAmount = 0;
        private static readonly double kLowDarkSaturation = 1;

        private static double kMiddleDarkBrightness => ScalingConverter.ScaleSliderValue<BrightnessConverter>(kMiddleDarkBrightnessSliderValue);
        private static double kMiddleDarkContrast => ScalingConverter.ScaleSliderValue<ContrastConverter>(kMiddleDarkContrastSliderValue);
        private static readonly double kMiddleDarkAmount = 0;
        private static readonly double kMiddleDarkSaturation = 1;

        private static double kHighDarkBrightness => ScalingConverter.ScaleSliderValue<BrightnessConverter>(kHighDarkBrightnessSliderValue);
        private static double kHighDarkContrast => ScalingConverter.ScaleSliderValue<ContrastConverter>(kHighDarkContrastSliderValue);
        private static readonly double kHighDarkAmount = 0;
        private static readonly double kHighDarkSaturation = 1;

        #endregion
        #region Built-in ranges and visible slider bounds
        /// <summary>
        /// Three-item ranges are minimum, default and maximum. Setters clamp to Item1..Item3.
        /// </summary>
        public static readonly Tuple<double, double, double> kBrightnessRange = new Tuple<double, double, double>(-0.6, 0, 0.45);
    public static readonly Tuple<double, double, double> kContrastRange = new Tuple<double, double, double>(0.2, 1, 3);
    public static readonly Tuple<double, double, double> kSharpnessRange = new Tuple<double, double, double>(-1.7, 0, 0.7);
    public static readonly Tuple<double, double, double> kSaturationRange = new Tuple<double, double, double>(0, 1, 2);
    /// <summary>
    /// Two-item ranges hold only a minimum and a maximum.
    /// </summary>
    public static readonly Tuple<double, double> kAmountRange = new Tuple<double, double>(0, 2);
    public static readonly Tuple<double, double> kBlurRange = new Tuple<double, double>(0, 30);

    public static readonly Tuple<double, double, double> kVisibleSliderRange = new Tuple<double, double, double>(-10, 0, 10);
    public double MaxVisibleSliderValue { get { return kVisibleSliderRange.Item3; } }
    public double MinVisibleSliderValue { get { return kVisibleSliderRange.Item1; } }

    #endregion

    /// <summary>
    /// Suspends undo snapshots while it exists. Dispose always sets UndoEnabled back to true,
    /// whatever it was before.
    /// </summary>
    private struct UndoLocker : IDisposable
    {
      private PhotoEffectViewModel parent;
      public UndoLocker(PhotoEffectViewModel parent)
      {
        this.parent = parent;
        parent.UndoEnabled = false;
      }
      public void Dispose()
      {
        parent.UndoEnabled = true;
      }
    }
    /// <summary>
    /// Clamps into the range. For brightness, 0.6 becomes 0.45 and -1 becomes -0.6.
    /// </summary>
    private static double TrimValueToRange(double value, Tuple<double, double, double> minMaxRange)
    {
        return Math.Max(minMaxRange.Item1, Math.Min(minMaxRange.Item3, value));
    }
    private static double TrimValueToRange(double value, Tuple<double, double> minMaxRange)
    {
        return Math.Max(minMaxRange.Item1, Math.Min(minMaxRange.Item2, value));
    }
    public event EventHandler<IUndoAction<EffectUndoData>> ActionExecuted;

    internal void ApplyEffect(DarkEffect darkEffect)
    {
      // DarkEffect values other than Low, Middle and High change nothing.
      switch (darkEffect)
      {
        case DarkEffect.Low:
          LowDelta();
          break;
        case DarkEffect.Middle:
          MiddleDelta();
          break;
        case DarkEffect.High:
          HighDelta();
          break;
      }
    }
    public RestorePhotoEffect PhotoEffect { get; private set; } = new RestorePhotoEffect();
    public BlurEffect BlurEffect { get; private set; } = new BlurEffect();

    private double _saturation = kDefaultSaturation, _brightness = kDefaultBrightness, _contrast = kDefaultContrast,
                  _sharpness = kDefaultAmount, _amount = kDefaultAmount, _blurRadius = kDefaultBlur;
    private bool UndoEnabled = true;
    private IUndoAction<EffectUndoData> undoAction;
    /// <summary>
    /// Used as the shader's InputSize until something assigns a real size.
    /// </summary>
    private Size _inputSize = new Size(1024, 768);
    public PhotoEffectViewModel()
    {
      // Each binding is TwoWay and updates on PropertyChanged, so values written by the effect
      // side also pass through the clamping setters here. Saturation binds to
      // SaturationValueProperty.
      SetBinding(PhotoEffect, "Amount", RestorePhotoEffect.AmountProperty);
      SetBinding(PhotoEffect, "Brightness", RestorePhotoEffect.BrightnessProperty);
      SetBinding(PhotoEffect, "Contrast", RestorePhotoEffect.ContrastProperty);
      SetBinding(PhotoEffect, "InputSize", RestorePhotoEffect.InputSizeProperty);
      SetBinding(PhotoEffect, "Saturation", RestorePhotoEffect.SaturationValueProperty);
      SetBinding(BlurEffect, "BlurRadius", BlurEffect.RadiusProperty);
    }
    private void SetBinding(DependencyObject target, string path, DependencyProperty property)
    {
      var binding = new Binding(path);
      binding.Source = this;
      binding.Mode = BindingMode.TwoWay;
      binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      BindingOperations.SetBinding(target, property, binding);
    }

    public double Saturation
    {
      get { return _saturation; }
      set
      {
        var toSet = TrimValueToRange(value, kSaturationRange);
        // An unchanged value returns before PrepareUndo, so setting the same value does not create
        // an undo snapshot.
        if (_saturation == toSet)
          return;
        PrepareUndo();
        _saturation = toSet;
        RaisePropertyChanged("Saturation");
      }
    }
    public event Action SliderDragStartedEvent;
    public double Brightness
    {
      get { return _brightness; }
      set
      {
        var toSet = TrimValueToRange(value, kBrightnessRange);
        if (_brightness == toSet)
          return;
        PrepareUndo();
        _brightness = toSet;
        RaisePropertyChanged("Brightness");
      }
    }
    public double Contrast
    {
      get { return _contrast; }
      set
      {
        var toSet = TrimValueToRange(value, kContrastRange);
        if (_contrast == toSet)
          return;
        PrepareUndo();
        _contrast = toSet;
        RaisePropertyChanged("Contrast");
      }
    }
    public double Sharpness
    {
      get { return _sharpness; }
      set
      {
        double toSet = TrimValueToRange(value, kSharpnessRange);
        // Unlike the other setters there is no equality check, so PrepareUndo runs even when the
        // value is unchanged.
        PrepareUndo();

        if (toSet == 0)
        {
          BlurRadius = 0;
          Amount = 0;
          _sharpness = toSet;
          RaisePropertyChanged("Sharpness");
          return;
        }

        // The factor is 0.7 / 30 * 100, about 2.333. A sharpness of -1.7 gives a BlurRadius of
        // about 3.97 and an Amount of 0. A sharpness of 0.5 gives an Amount of 0.5 and a
        // BlurRadius of 0.
        double negativeKoeff = kSharpnessRange.Item3 / kBlurRange.Item2 * 100;
        BlurRadius = toSet<0? -toSet * negativeKoeff: 0;
        Amount = toSet>0? toSet: 0;

        _sharpness = toSet;
        RaisePropertyChanged("Sharpness");
      }
    }
    public double Amount
    {
      get { return _amount; }
      set
      {
        // Amount and BlurRadius never call PrepareUndo. Their undo state comes from Sharpness or
        // ApplyDelta.
        var toSet = TrimValueToRange(value, kAmountRange);
        if (_amount == toSet)
          return;
        _amount = toSet;
        RaisePropertyChanged("Amount");
      }
    }
    public double BlurRadius
    {
      get { return _blurRadius; }
      set
      {
        var toSet = TrimValueToRange(value, kBlurRange);
        if (_blurRadius == toSet)
          return;
        _blurRadius = toSet;
        RaisePropertyChanged("BlurRadius");
      }
    }
    public Size InputSize
    {
      get
      {
        return _inputSize;
      }
      set
      {
        _inputSize = value;
        RaisePropertyChanged("InputSize");
      }
    }

    /// <summary>
    /// Adds the deltas to the current values instead of assigning them, and each sum is clamped by
    /// its setter. One snapshot is taken before the changes, snapshots are blocked during them, and
    /// the snapshot is then published.
    /// </summary>
    private void ApplyDelta(double deltaB, double deltaC, double deltaA, double deltaS)
    {
      PrepareUndo();
      UndoEnabled = false;
      Brightness += deltaB;
      Contrast += deltaC;
      Amount += deltaA;
      Saturation += deltaS;
      UndoEnabled = true;
      ActionExecuted?.Invoke(this, undoAction);
    }

    private void LowDelta()
    {
      // Each delta is the preset minus the default, so starting from defaults the result equals
      // the preset; from other values everything shifts by the same amount. The amount and
      // saturation deltas are 0 - 0 and 1 - 1, so only brightness and contrast change.
      ApplyDelta(kLowDarkBrightness - kDefaultBrightness,
                 kLowDarkContrast - kDefaultContrast,
                 kLowDarkAmount - kDefaultAmount,
                 kLowDarkSaturation - kDefaultSaturation);
    }

    private void MiddleDelta()
    {
      ApplyDelta(kMiddleDarkBrightness - kDefaultBrightness,
                 kMiddleDarkContrast - kDefaultContrast,
                 kMiddleDarkAmount - kDefaultAmount,
                 kMiddleDarkSaturation - kDefaultSaturation);
    }

    private void HighDelta()
    {
      ApplyDelta(kHighDarkBrightness - kDefaultBrightness,
                 kHighDarkContrast - kDefaultContrast,
                 kHighDarkAmount - kDefaultAmount,
                 kHighDarkSaturation - kDefaultSaturation);
    }

    /// <summary>
    /// Restores every default with snapshots blocked and raises no ActionExecuted. Setting
    /// Sharpness to 0 also zeroes Amount and BlurRadius.
    /// </summary>
    public void ResetDefault()
    {
      UndoEnabled = false;
      Brightness = kDefaultBrightness;
      Contrast = kDefaultContrast;
      Sharpness = kDefaultAmount;
      Saturation = kDefaultSaturation;
      BlurRadius = kDefaultBlur;
      UndoEnabled = true;
    }

    /// <summary>
    /// Only the first call after undo is enabled captures state. It then disables further captures,
    /// so later changes in the same gesture cannot overwrite the state from before the gesture.
    /// </summary>
    public void PrepareUndo()
    {
      if (!UndoEnabled)
        return;
      undoAction = new UndoAction<EffectUndoData>(new EffectUndoData(this));
      UndoEnabled = false;
    }

    /// <summary>
    /// Builds a new snapshot of the current values, separate from the pending undoAction.
    /// </summary>
    public IUndoAction<EffectUndoData> GetUndoState()
    {
      return new UndoAction<EffectUndoData>(new EffectUndoData(this));
    }
    public void OnSliderDragStarted()
    {
      SliderDragStartedEvent?.Invoke();
      // State is captured before the drag moves any value, and snapshots stay blocked until
      // OnSliderDragCompleted.
      PrepareUndo();
      UndoEnabled = false;
    }
    public void OnSliderDragCompleted()
    {
      UndoEnabled = true;
      // Publishes the state from before the drag, then clears it so the next gesture starts fresh.
      ActionExecuted?.Invoke(this, undoAction);
      undoAction = null;
    }
    public IDisposable LockUndo()
    {
      // Meant for a using block: snapshots are suppressed until the returned object is disposed.
      return new UndoLocker(this);
    }
  }
}

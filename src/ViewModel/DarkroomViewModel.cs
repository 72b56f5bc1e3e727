/*
 * Holds the photo editing session for one media item: the working bitmap, a reference copy of the
 * original, crop masking, photo effects, flaw-fix brush tools and an undo stack. UndoAction<T>
 * stores undo frames as byte arrays and can write them to a stream with a fixed-size text header
 * per frame, or read them back. The view model opens a media item by loading its image (or a tap
 * file's image) as a writable BGRA bitmap, creates a backup if none exists, and sends edits to the
 * undo manager. On Done it either cancels, reverts to the original or renders the cropped,
 * effect-applied image and passes it to the parent; closing always clears the undo stack and tool
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FTM.Shared;
using FTM.Shared.AlbumWalk.Interfaces;
using FTM.Shared.Controls.ImageProcessing;
using FTM.Shared.ViewModels;
using System.Linq;
using System.Windows.Input;
using RestorePhotoLibrary.ViewModel.FlawFixTools;

namespace RestorePhotoLibrary.ViewModel
{
  /// <summary>
  /// A list of undo frames of one data type T. Frames are either added in memory with PushFrame
  /// until the action is frozen, or read back by Unbox from a serialized buffer.
  /// </summary>
  public class UndoAction<T> : UndoAction, IUndoAction<T>
    where T : IUndoData, new()
  {
    /// <summary>
    /// "Frame;L=" is 8 characters, followed by a 10-digit length, for 18 in total.
    /// </summary>
    private const int HeaderLength = 18;

    /// <summary>
    /// In-memory frames, newest on top. Box pops and writes them, so after Box this stack is empty.
    /// </summary>
    private Stack<byte[]> frames = new Stack<byte[]>();

    /// <summary>
    /// Frames read by Unbox, as slices of the buffer passed in. The buffer is not copied, so it
    /// must stay unchanged while this action lives.
    /// </summary>
    private Stack<(byte[] data, int offset, int length)> unboxedFrames = new Stack<(byte[] data, int offset, int length)>();

    public UndoAction()
    {
    }

    /// <summary>
    /// Builds a one-frame action and freezes it at once, so no more frames can be pushed.
    /// </summary>
    public UndoAction(T singleFrame)
      : this()
    {
      frames.Push(singleFrame.Box());
      Freeze();
    }

    public override string Format
    {
      get
      {
        return typeof(T).Name;
      }
    }

    public override bool IsEmpty
    {
      get
      {
        return !frames.Any() && !unboxedFrames.Any();
      }
    }

    /// <summary>
    /// Writes every frame back into the target while its bitmap is locked. Both sources are
    /// enumerated with the newest frame first. A Stack enumerates from the top, and Unbox pushed
    /// frames in stream order (newest first), so Reverse restores that order.
    /// </summary>
    public override void Apply(IUndoTarget target)
    {
      WriteableBitmap bmp = target.Bitmap;
      bmp.Lock();

      var frameSource = unboxedFrames.Any() ? unboxedFrames.Reverse() : frames.Select(i => (i, 0, i.Length));
      foreach (var f in frameSource)
      {
        var data = new T();
        data.Unbox(f.Item1, f.Item2, f.Item3);
        data.ApplyUndo(target);
      }

      bmp.Unlock();
    }

    /// <summary>
    /// Allowed only before the action is frozen.
    /// </summary>
    public void PushFrame(T data)
    {
      if (IsFrozen)
      {
        throw new InvalidOperationException("Cannot add frame when the object is frozen.");
      }

      frames.Push(data.Box());
    }

    /// <summary>
    /// Serializes and removes each in-memory frame, newest first, and returns the number of bytes
    /// written, headers included. Example: a 1234-byte frame is written as "Frame;L=0000001234"
    /// followed by its 1234 bytes, adding 1252 to the result.
    /// </summary>
    public override long Box(Stream stream)
    {
      if (!IsFrozen)
      {
        throw new InvalidOperationException();
      }

      long len = 0;
      while (frames.Count > 0)
      {
        var frame = frames.Pop();
        var dataMarker = "Frame;L=" + $"{frame.Length:000000000#}";
        // Guards the fixed header size that Unbox relies on when it reads 18 bytes per header.
        if (dataMarker.Length != HeaderLength)
        {
          throw new Exception("Wrong header format!");
        }

        stream.Write(Encoding.UTF8.GetBytes(dataMarker), 0, HeaderLength);
        stream.Write(frame, 0, frame.Length);

        len += frame.Length + HeaderLength;
      }

      return len;
    }

    /// <summary>
    /// Reads each header, parses the 10 digits after the 8-character prefix, records the slice that
    /// follows and jumps past it. The loop stops once 18 bytes or fewer remain, so any trailing
    /// bytes too short for a frame are ignored.
    /// </summary>
    public override void Unbox(byte[] data)
    {
      int position = 0;
      while (data.Length - position > HeaderLength)
      {
        var str = Encoding.UTF8.GetString(data, position, HeaderLength);
        int length = int.Parse(str.Substring(8, 10));
        unboxedFrames.Push((data, position + HeaderLength, length));
        position += HeaderLength + length;
      }

      // A read-back action is treated as complete, so PushFrame on it throws.
      IsFrozen = true;
    }
  }

  public class LocationChangedEventArgs : EventArgs
  {
    public LocationChangedEventArgs((double Latitude, double Longitude) oldLocation, (double Latitude, double Longitude) newLocation)
    {
      OldLocation = oldLocation;
      NewLocation = newLocation;
    }
    public (double Latitude, double Longitude) OldLocation { get; }

    public (double Latitude, double Longitude) NewLocation { get; }
  }

  /// <summary>
  /// View model for the darkroom editor. It is also the IUndoTarget that undo actions write back
  /// into.
  /// </summary>
  public class DarkRoomViewModel : ViewModelBase, IDarkRoom, IDisposable, IUndoTarget
  {
    private const int DefaultBrushSize = 30;
    /// <summary>
    /// Range of the zoom slider shown through MinScaleValue and MaxScaleValue.
    /// </summary>
    internal static readonly (double Min, double Max) kScaleSliderRange = (0.5, 3);
    private MyFamily.Shared.Interfaces.IMedia _media;

    /// <summary>
    /// True when the current session created the backup. This decides whether the backup is deleted
    /// on close and when revert is offered.
    /// </summary>
    private bool backupCreated;

    private IDarkRoomParent _parent;

    private DarkRoomTool activeTab;

    /// <summary>
    /// True right after a revert. Any new undo action or undo clears it, and DoneExecute uses it to
    /// ask the parent for a revert instead of applying a render.
    /// </summary>
    private bool reverted;

    public double MaxScaleValue => kScaleSliderRange.Max;

    public double MinScaleValue => kScaleSliderRange.Min;

    public UndoManager UndoManager { get; private set; }

    public List<FlawFixToolBase> FlawFixTools => Get<List<FlawFixToolBase>>();

    private FlawFixToolBase LastUsedFlawFixTool { get; set; }

    public PhotoEffectViewModel EffectProperties { get; } = new PhotoEffectViewModel();

    public const double kDefaultScaleFactor = 1;
    private double _actualScaleFactor = kDefaultScaleFactor;
    private double _scaleFactor = kDefaultScaleFactor;
    private Geometry _bitmapClipGeometry;

    public DarkRoomViewModel(IDarkRoomParent callback)
    {
      this._parent = callback;
      this.Cropping = new CropViewModel();

      this.UndoManager = new UndoManager(this);
      this.UndoManager.NewAction += this.UndoManager_NewAction;

      EffectProperties.ActionExecuted += this.EffectProperties_ActionExecuted;

      InitFlawFixTools();
    }

    public bool IsOpened
    {
      get => Get<bool>();
      // Acts only on a real change, so OnOpened and OnClosing each run once per transition.
      private set
      {
        if (Get<bool>() == value)
        {
          return;
        }

        Set(value);
        if (value)
        {
          this.OnOpened();
        }
        else
        {
          this.OnClosing();
        }

        RevertToOriginalCommand.RaiseCanExecuteChanged();
      }
    }

    public bool IsRepairToolExpanded
    {
      get
      {
        return true;
      }

      set
      {
        // Setting false clears the active tab in the same way as the other tab flags.
        this.ActivateTab(value ? DarkRoomTool.Repair : DarkRoomTool.None);
      }
    }

    public bool IsCropToolExpanded
    {
      get
      {
        return activeTab == DarkRoomTool.Crop;
      }

      set
      {
        this.ActivateTab(value ? DarkRoomTool.Crop : DarkRoomTool.None);
      }
    }

    public bool IsFixFlawExpanded
    {
      get
      {
        return activeTab == DarkRoomTool.FixFlaw;
      }

      set
      {
        this.ActivateTab(value ? DarkRoomTool.FixFlaw : DarkRoomTool.None);
      }
    }

    /// <summary>
    /// Switches the editor tab. When leaving Fix Flaw, the active brush tool is remembered and
    /// deactivated, and it is reactivated when Fix Flaw is entered again. The mask flag is on only
    /// while the Crop tab is open. Clip geometry and margin are re-raised because their getters
    /// hide the clip while cropping.
    /// </summary>
    private void ActivateTab(DarkRoomTool tool)
    {
      if (activeTab == tool)
      {
        return;
      }

      activeTab = tool;

      this.RaisePropertyChanged(nameof(IsRepairToolExpanded));
      this.RaisePropertyChanged(nameof(IsCropToolExpanded));
      this.RaisePropertyChanged(nameof(IsFixFlawExpanded));

      if (tool == DarkRoomTool.FixFlaw)
      {
        if (LastUsedFlawFixTool != null)
        {
          ActivateFlawFixToolCommandExecute(LastUsedFlawFixTool);
        }
      }
      else
      {
        if (ActiveFlawFixTool != null)
        {
          LastUsedFlawFixTool = ActiveFlawFixTool;
          ActiveFlawFixTool.Deactivate();
          ActiveFlawFixTool = null;
        }
      }

      // Setting IsMasked also refreshes the mask and unmask command states.
      this.IsMasked = tool == DarkRoomTool.Crop;

      RaisePropertyChanged(nameof(BitmapClipGeometry));
      RaisePropertyChanged(nameof(BitmapClipMargin));
    }

    public bool IsMasked
    {
      get => Get<bool>();
      set
      {
        Set(value);
        RefreshCropButtons();
      }
    }

    /// <summary>
    /// True only while a media item is set and its file name is recognized as a tap document.
    /// </summary>
    public bool IsTapDocument => this._media != null && FTM.Shared.ImageUtils.IsTap(this._media.Filename);

    public IAlbumWalkTapFile GetTapFile()
    {
      if (!this.IsTapDocument)
      {
        return null;
      }

      // Tap documents keep their image in a pooled tap file object, looked up by the media item.
      return this._parent.AlbumWalkTapFilePool[this._media];
    }

    private void EffectProperties_ActionExecuted(object sender, IUndoAction<EffectUndoData> e)
    {
      this.UndoManager.Push(e);
    }

    /// <summary>
    /// Any new undo step enables Undo and cancels the reverted state, because the image now differs
    /// from the original again.
    /// </summary>
    private void UndoManager_NewAction(object sender, EventArgs e)
    {
      UndoCommand.RaiseCanExecuteChanged();

      reverted = false;
      RevertToOriginalCommand.RaiseCanExecuteChanged();
    }

    public WriteableBitmap Bitmap
    {
      get => Get<WriteableBitmap>();
      // A new bitmap moves the active brush tool onto it and updates the effect input size and the
      // crop target. A null bitmap leaves the tool deactivated.
      set
      {
        this.Set(value);
        this.RaisePropertyChanged(nameof(Bitmap));
        ActiveFlawFixTool?.Deactivate();
        if (value != null)
        {
          ActiveFlawFixTool?.Activate(Bitmap);

          EffectProperties.InputSize = new Size(value.PixelWidth, value.PixelHeight);
        }
        Cropping.TargetBitmap = value;
      }
    }

    public BitmapSource BitmapOriginal
    {
      get => Get<BitmapSource>();
      set => this.Set(value);
    }

    /// <summary>
    /// Does nothing if a session is already open. The media item is stored first because
    /// IsTapDocument and GetBackupPath depend on it. IsOpened is set last so OnOpened can check and
    /// create the backup for the loaded item.
    /// </summary>
    public void Open(MyFamily.Shared.Interfaces.IMedia m)
    {
      if (this.IsOpened)
      {
        return;
      }

      this._media = m;
      EffectProperties.ResetDefault();

      this.ScaleFactor = kDefaultScaleFactor;

      if (this.IsTapDocument)
      {
        // Tap documents load from the tap file's image path instead of the media file name.
        this.Bitmap = this.LoadBitmapInternal(this.GetTapFile().ImageFilePath).ToWritable();
      }
      else
      {
        this.Bitmap = this.LoadBitmapInternal(this._media.Filename).ToWritable();
      }

      // The reference image comes from the backup when one exists, and otherwise from the current
      // file.
      this.BitmapOriginal = this.LoadBitmapInternal(GetBackupPath(m));

      this.IsOpened = true;

      this.RevertToOriginalCommand.RaiseCanExecuteChanged();
    }

    void IDarkRoom.SwitchTo(DarkRoomTool tool)
    {
      this.ActivateTab(tool);
    }

    /// <summary>
    /// Picks the best source for the original image. For normal media this is the backup path, or
    /// the file itself when the backup path is empty. For tap documents it is the tap backup image,
    /// or the current image. Any exception falls back to the media file name.
    /// </summary>
    private string GetBackupPath(MyFamily.Shared.Interfaces.IMedia media)
    {
      try
      {
        if (!this.IsTapDocument)
        {
          string backupPath = media.Backuper.GetBackupPath();

          if (!string.IsNullOrEmpty(backupPath))
          {
            return backupPath;
          }
          else
          {
            return media.Filename;
          }
        }
        else
        {
          var tapfile = this.GetTapFile();

          if (tapfile.HasBackup)
          {
            return tapfile.BackupStoryImageFilePath;
          }

          return tapfile.ImageFilePath;
        }
      }
      catch
      {
      }

      return media.Filename;
    }

    /// <summary>
    /// Loads an image and converts it to Bgra32 when needed, so every working bitmap has the same
    /// pixel layout.
    /// </summary>
    internal BitmapSource LoadBitmapInternal(string path)
    {
      BitmapSource value = FTM.Shared.Controls.ImageProcessing.ImageUtils.ImageFromFile(path);
      if (value.Format != PixelFormats.Bgra32)
      {
        value = new FormatConvertedBitmap(value, PixelFormats.Bgra32, null, 0.0);
      }

      return value;
    }

    public void Save()
    {
      this.DoneExecute();
    }

    public RelayCommand<DarkEffect> RepairCommand
    {
      get
      {
        return Get<RelayCommand<DarkEffect>>()
               ?? CreateCommand<DarkEffect>(RepairExecute);
      }
    }

    private void RepairExecute(DarkEffect value)
    {
      EffectProperties.ApplyEffect(value);
    }

    public RelayCommand RevertToOriginalCommand
    {
      get
      {
        return Get<RelayCommand>()
               ?? CreateCommand(RevertToOriginalExecute, RevertToOriginalCanExecute);
      }
    }

    /// <summary>
    /// Revert is offered when not already reverted and either the backup existed before this
    /// session or edits have been made. Example: a backup created on open with an empty undo stack
    /// gives false, because the file still matches the backup. Normal media also need an existing
    /// backup, and any exception disables the command.
    /// </summary>
    public bool RevertToOriginalCanExecute()
    {
      if (this.IsTapDocument)
      {
        return !this.reverted &&
             (
               (this.backupCreated && this.UndoManager.HasAny) ||
               !this.backupCreated
             );
      }
      
      try
      {
        return this._media?.Backuper?.IsBackupExists() == true && 
         !this.reverted && 
         (
           (this.backupCreated && this.UndoManager.HasAny) ||
           !this.backupCreated
         );
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Pushes the current bitmap, crop state and effect state as one undo group, so a single Undo
    /// cancels the whole revert. It then resets cropping and effects and reloads the original
    /// image.
    /// </summary>
    private void RevertToOriginalExecute()
    {
      try
      {
        var undoSet = new UndoActionGroup();
        undoSet.Combine(new UndoAction<BitmapUndoData>(new BitmapUndoData(this.Bitmap)));
        undoSet.Combine(this.Cropping.GetUndoState());
        undoSet.Combine(this.EffectProperties.GetUndoState());
        this.UndoManager.Push(undoSet);


        Cropping.Reset();
        this.BitmapClipGeometry = null;

        // The parent decides whether the original is reloaded from disk or copied from the
        // BitmapOriginal loaded at open.
        if (_parent.HasOriginalBitmap(_media))
        {
          Bitmap = LoadBitmapInternal(GetBackupPath(_media)).ToWritable();
        }
        else
        {
          Bitmap = BitmapOriginal.Clone().ToWritable();
        }

        EffectProperties.ResetDefault();

        this.reverted = true;

        RevertToOriginalCommand.RaiseCanExecuteChanged();
      }
      catch (Exception x)
      {
        MessageBox.Show(x.Message);
      }
    }

    public RelayCommand HelpCommand
    {
      get
      {
        var value = Get<RelayCommand>();
        if (value == null)
        {
          value = CreateCommand(this._parent.ShowHelp);
        }

        return value;
      }
    }

    public RelayCommand UndoCommand
    {
      get
      {
        return Get<RelayCommand>()
               ?? CreateCommand(UndoExecute, () => UndoManager.HasAny);
      }
    }

    private void UndoExecute()
    {
      this.UndoManager.Undo();

      reverted = false;
      RevertToOriginalCommand.RaiseCanExecuteChanged();

      UndoCommand.RaiseCanExecuteChanged();
    }

    public RelayCommand DoneCommand
    {
      get
      {
        return Get<RelayCommand>()
               ?? CreateCommand(DoneExecute);
      }
    }


    /// <summary>
    /// Finishes the session. A pending crop selection is applied first when the Crop tab is open.
    /// The parent then gets one of three results: cancel when nothing was changed, revert when the
    /// last step was a revert, or the rendered image. IsOpened becomes false before the undo check,
    /// so OnClosing still sees the edits and keeps a newly made backup. The cleanup after the try
    /// runs even when saving fails.
    /// </summary>
    private void DoneExecute()
    {
      try
      {
        if (!this.IsOpened)
        {
          return;
        }

        if (Cropping.HasShapeTool && Cropping.CanSetMask && IsCropToolExpanded)
        {
          this.MaskExecute();
        }

        this.IsOpened = false;

        if (!UndoManager.HasAny)
        {
          _parent.Cancel();
        }
        else if (reverted)
        {
          _parent.RevertToOriginal(_media);
        }
        else
        {
          _parent.ApplyChanges(_media, RenderImage());
        }
      }
      catch (Exception x)
      {
        MessageBox.Show(x.Message);
      }

      this.BitmapClipGeometry = null;
      this.Cropping.Reset();

      this.UndoManager.ClearStack();
      UndoCommand.RaiseCanExecuteChanged();

      this.reverted = false;
      this.RevertToOriginalCommand.RaiseCanExecuteChanged();
    }

    public RelayCommand<CropShape> CropToolButtonCommand
    {
      get
      {
        return Get<RelayCommand<CropShape>>()
          ?? CreateCommand<CropShape>(CropToolButtonExecute);
      }
    }

    /// <summary>
    /// Crop shapes are ignored for bitmaps smaller than 10 pixels on either side.
    /// </summary>
    private void CropToolButtonExecute(CropShape shape)
    {
      if (Bitmap.PixelWidth < 10 ||
          Bitmap.PixelHeight < 10)
      {
        return;
      }

      Cropping.SetSelection(shape);
      RefreshCropButtons();
    }

    public RelayCommand MaskCommand
    {
      get
      {
        return Get<RelayCommand>()
          ?? CreateCommand(MaskExecute, () => this.Cropping?.Selection != null);
      }
    }

    public RelayCommand UnMaskCommand
    {
      get
      {
        return Get<RelayCommand>()
          ?? CreateCommand(UnMaskExecute, () => Cropping.MaskGeometry != null);
      }
    }

    /// <summary>
    /// Saves the crop state before masking, so Undo brings back the unmasked selection.
    /// </summary>
    private void MaskExecute()
    {
      UndoManager.Push(Cropping.GetUndoState());
      IsMasked = true;
      Cropping.SetMask();
      BitmapClipGeometry = Cropping.GetCropGeometry();
      RefreshCropButtons();
      RevertToOriginalCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Hidden while the Crop tab is open, so the whole image stays visible for editing the
    /// selection.
    /// </summary>
    public Geometry BitmapClipGeometry
    {
      get
      {
        return IsCropToolExpanded ? null : _bitmapClipGeometry;
      }

      private set
      {
        _bitmapClipGeometry = value;
        if (value != null)
        {
          BitmapClipPadding = GetCropMargin();
        }

        RaisePropertyChanged(nameof(BitmapClipGeometry));
        RaisePropertyChanged(nameof(BitmapClipPadding));
        RaisePropertyChanged(nameof(BitmapClipMargin));
      }
    }

    public Thickness BitmapClipPadding { get; private set; }

    /// <summary>
    /// Negative margin split equally on each side, sized by the masked-off area times the display
    /// scale. Example: width 1000, clip left 100 and right 800 give 100 + 200 = 300 pixels; at
    /// scale 1.5 this is 450, so left and right are each -225.
    /// </summary>
    public Thickness BitmapClipMargin
    {
      get
      {
        if (IsCropToolExpanded || _bitmapClipGeometry == null)
        {
          return new Thickness();
        }

        double maskWidth = Math.Max(0, _bitmapClipGeometry.Bounds.Left) + Math.Max(0, Bitmap.PixelWidth - _bitmapClipGeometry.Bounds.Right);
        double maskHeight = Math.Max(0, _bitmapClipGeometry.Bounds.Top) + Math.Max(0, Bitmap.PixelHeight - _bitmapClipGeometry.Bounds.Bottom);

        return new Thickness(-(maskWidth * ActualScaleFactor) / 2.0, -(maskHeight * ActualScaleFactor) / 2.0, -(maskWidth * ActualScaleFactor) / 2.0, -(maskHeight * ActualScaleFactor) / 2.0);
      }
    }

    /// <summary>
    /// Saves the crop state before clearing it, so Undo restores the mask.
    /// </summary>
    private void UnMaskExecute()
    {
      UndoManager.Push(Cropping.GetUndoState());
      IsMasked = false;
      Cropping.Reset();
      this.BitmapClipGeometry = null;
      RefreshCropButtons();
    }

    /// <summary>
    /// Called when an undo action restores a crop mask. It redoes the visual masking but pushes no
    /// new undo step.
    /// </summary>
    void IUndoTarget.ApplyCropMask()
    {
      Cropping.SetMask();
      BitmapClipGeometry = Cropping.GetCropGeometry();
      RefreshCropButtons();
    }

    private void RefreshCropButtons()
    {
      MaskCommand?.RaiseCanExecuteChanged();
      UnMaskCommand?.RaiseCanExecuteChanged();
    }

    public RelayCommand CloseCommand
    {
      get
      {
        return Get<RelayCommand>()
          ?? CreateCommand(CloseExecute);
      }
    }

    /// <summary>
    /// Discards the session without saving. The parent is always told to cancel, and undo history
    /// and revert state are reset.
    /// </summary>
    private void CloseExecute()
    {
      if (!this.IsOpened)
      {
        return;
      }

      this.IsOpened = false;
      _parent.Cancel();

      this.BitmapClipGeometry = null;
      this.Cropping.Reset();

      this.UndoManager.ClearStack();
      UndoCommand.RaiseCanExecuteChanged();

      this.reverted = false;
      this.RevertToOriginalCommand.RaiseCanExecuteChanged();
    }

    IPhotoEffectProperties IUndoTarget.EffectProperties
    {
      get
      {
        return EffectProperties;
      }
    }

    public CropViewModel Cropping
    {
      get => Get<CropViewModel>();

      set => Set(value);
    }

    public FlawFixToolBase ActiveFlawFixTool
    {
      get => Get<FlawFixToolBase>();
      private set
      {
        this.Set(value);
        // A newly set tool takes on the current display scale at once.
        value?.SetScaleFactor(this.ActualScaleFactor);
      }
    }
    public ICommand ActivateFlawFixToolCommand
    {
      get
      {
        return this.Get<RelayCommand<FlawFixToolBase>>()
               ?? this.CreateCommand<FlawFixToolBase>(ActivateFlawFixToolCommandExecute);
      }
    }

    /// <summary>
    /// Swaps brush tools only when a different tool is chosen. The new tool gets the current brush
    /// size and the working bitmap before it becomes active. Passing null just deactivates the
    /// current tool.
    /// </summary>
    private void ActivateFlawFixToolCommandExecute(FlawFixToolBase tool)
    {
      if (this.ActiveFlawFixTool != tool)
      {
        ActiveFlawFixTool?.Deactivate();

        if (tool != null)
        {
          tool.SetBrushSize(FlawFixToolBrushSize);
          tool.Activate(this.Bitmap);
        }

        ActiveFlawFixTool = tool;
      }
    }

    public int FlawFixToolMaxBrushSize { get { return 80; } }
    public int FlawFixToolMinBrushSize { get { return 15; } }
    /// <summary>
    /// Unset means the default of 30. The setter rejects values outside 15 to 80 and passes the new
    /// size to the active tool.
    /// </summary>
    public int FlawFixToolBrushSize
    {
      get
      {
        var value = Get<int?>();
        if (value == null)
        {
          return DefaultBrushSize;
        }

        return value.GetValueOrDefault();
      }
      set
      {
        if (value < FlawFixToolMinBrushSize ||
            value > FlawFixToolMaxBrushSize)
        {
          throw new NotSupportedException();
        }

        Set(value);
        if (ActiveFlawFixTool != null)
        {
          ActiveFlawFixTool.SetBrushSize(value);
        }
      }
    }

    /// <summary>
    /// Creates the three tools only when none exist. OnClosing clears the list, so each open
    /// session gets fresh tool instances.
    /// </summary>
    private void InitFlawFixTools()
    {
      if (FlawFixTools == null)
      {
        var tools = new List<FlawFixToolBase>
        {
          new DustAndScratchTool(),
          new ShinyFaceTool(),
          new StampTool(),
        };

        Set(tools, nameof(FlawFixTools));
      }
    }

    public double ActualScaleFactor
    {
      get
      {
        return this._actualScaleFactor;
      }

      // Display scale. It is passed to every brush tool and also changes the clip margin, which
      // depends on it.
      set
      {
        _actualScaleFactor = value;
        if (FlawFixTools != null)
        {
          FlawFixTools.ForEach(i => i.SetScaleFactor(value));
        }

        RaisePropertyChanged();
        RaisePropertyChanged(nameof(BitmapClipMargin));
      }
    }

    public double ScaleFactor
    {
      get
      {
        return _scaleFactor;
      }
      set
      {
        // Rounded to one decimal, so 1.26 is stored as 1.3.
        _scaleFactor = Math.Round(value, 1);
        RaisePropertyChanged();
      }
    }

    public bool SplitView
    {
      get => Get<bool>();
      set
      {
        Set(value);
        // Leaving split view resets the zoom to 1.
        if (!value)
        {
          ScaleFactor = kDefaultScaleFactor;
        }
      }
    }

    /// <summary>
    /// Builds a visual tree for the final image: the bitmap, with the photo effect, clip and crop
    /// offset, inside a border with the blur effect. It renders that tree at the clamped crop size
    /// at 96 DPI. The background is opaque white unless the source file has alpha, and then it is
    /// transparent.
    /// </summary>
    private BitmapSource RenderImage()
    {
      bool containsAlpha = FTM.Shared.Controls.ImageProcessing.ImageUtils.HasAlphaChanel(!IsTapDocument ? _media.Filename : GetTapFile().ImageFilePath);

      var rectangle = new Rectangle
      {
        Fill = new ImageBrush(Bitmap),
        Effect = this.EffectProperties.PhotoEffect,
        Clip = _bitmapClipGeometry,
        Margin = GetCropMargin()
      };

      // Clamps the crop bounds to the bitmap. Example: bounds at (-50, 20) of size 600x400 on a
      // 500x300 bitmap give x 0, y 20, right 500, bottom 300, so the output is 500x280.
      Rect maskOffset = _bitmapClipGeometry != null ? _bitmapClipGeometry.Bounds : new Rect(new Size(Bitmap.PixelWidth, Bitmap.PixelHeight));
      double maskRight = Math.Min(Bitmap.PixelWidth, maskOffset.Right);
      double maskBottom = Math.Min(Bitmap.PixelHeight, maskOffset.Bottom);
      maskOffset.X = Math.Max(0, maskOffset.X);
      maskOffset.Y = Math.Max(0, maskOffset.Y);
      maskOffset.Width = maskRight - maskOffset.X;
      maskOffset.Height = maskBottom - maskOffset.Y;

      var container = new Border
      {
        Background = new SolidColorBrush(Color.FromArgb((byte)(containsAlpha ? 0 : 0xFF), 0xFF, 0xFF, 0xFF)),
        Effect = this.EffectProperties.BlurEffect,
        Child = rectangle
      };

      container.Measure(maskOffset.Size);
      container.Arrange(new Rect(maskOffset.Size));

      var outputBitmap = new RenderTargetBitmap((int)maskOffset.Size.Width, (int)maskOffset.Size.Height, 96, 96, PixelFormats.Pbgra32);
      outputBitmap.Render(container);

      return outputBitmap;
    }

    /// <summary>
    /// Negative margins that shift the image so the crop's top-left lands at the origin, with each
    /// side clamped at zero. Example: width 1000 with clip left 100 and right 800 gives a left of
    /// -100 and a right of -200.
    /// </summary>
    private Thickness GetCropMargin()
    {
      if (_bitmapClipGeometry == null)
      {
        return new Thickness();
      }

      double left = _bitmapClipGeometry.Bounds.Left, top = _bitmapClipGeometry.Bounds.Top, right = -_bitmapClipGeometry.Bounds.Right + Bitmap.PixelWidth, bottom = -_bitmapClipGeometry.Bounds.Bottom + Bitmap.PixelHeight;
      left = Math.Max(0, left);
      top = Math.Max(0, top);
      right = Math.Max(0, right);
      bottom = Math.Max(0, bottom);

      return new Thickness(-left, -top, -right, -bottom);
    }

    /// <summary>
    /// IsOpened is cleared before the media is dropped, so OnClosing still has the item for its
    /// backup check.
    /// </summary>
    void IDarkRoom.Close()
    {
      IsOpened = false;

      this._media = null;

      this.UndoManager.ClearStack();
      UndoCommand.RaiseCanExecuteChanged();

      this.reverted = false;
      this.RevertToOriginalCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// For normal media without a backup, a backup is created now and marked as made by this
    /// session. A tap document without a backup is only marked.
    /// </summary>
    private void OnOpened()
    {
      InitFlawFixTools();
      if (IsTapDocument)
      {
        if (!GetTapFile().HasBackup)
        {
          backupCreated = true;
        }
      }
      else
      {
        if (!_media.Backuper.IsBackupExists())
        {
          _media.Backuper.CreateBackup(false);
          backupCreated = true;
        }
      }
    }

    /// <summary>
    /// Resets all tool state and the brush size. A backup made by this session is deleted when
    /// nothing was edited, but only for normal media.
    /// </summary>
    private void OnClosing()
    {
      ActiveFlawFixTool?.Deactivate();

      Set((List<FlawFixToolBase>)null, nameof(FlawFixTools));
      ActiveFlawFixTool = null;
      LastUsedFlawFixTool = null;
      FlawFixToolBrushSize = DefaultBrushSize;

      if (!IsTapDocument && backupCreated && !UndoManager.HasAny)
      {
        _media.Backuper.DeleteBackup(false);
      }

      backupCreated = false;
    }

    public void Dispose()
    {
      UndoManager.Dispose();
    }
  }
}

/*
 * Code-behind that connects a DarkRoomViewModel, taken from the DataContext when the view loads,
 * to the photo surface. It copies ScaleFactor into ActualScaleFactor and redraws the crop outline
 * when the view model raises property changes, and it shows or hides a flaw-fix toolbar window
 * that follows IsFixFlawExpanded. Key and mouse input goes to the active flaw-fix tool, and each
 * finished stroke is pushed onto the undo manager. Dragging the outline moves the crop selection,
 * and the thumb resizes it. DataContext must be set before Loaded; Unloaded detaches the handlers
 * and closes the toolbar.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RestorePhotoLibrary.ViewModel;

namespace RestorePhotoLibrary.Controls
{
    /// <summary>
    /// Interaction logic for DarkRoomView.xaml
    /// </summary>
    public partial class DarkRoomView : UserControl
    {
        #region Private Fields
        /// <summary>
        /// Null until Loaded runs, so the handlers depend on Loaded having run first.
        /// </summary>
        private DarkRoomViewModel viewModel;
        private FlawFixToolBar toolBar;
        /// <summary>
        /// The mouse position on the photo when the outline was grabbed; with selectionStart it
        /// lets the selection move by the drag offset instead of jumping to the pointer.
        /// </summary>
        private Point dragStart;
        private Point selectionStart;
        #endregion

        #region Constructor
        public DarkRoomView()
        {
            this.InitializeComponent();
        }
        #endregion

        #region Event Handlers
        private void DarkRoomView_Loaded(object sender, RoutedEventArgs e)
        {
            this.viewModel = (DarkRoomViewModel)this.DataContext;
            this.viewModel.PropertyChanged += this.ViewModel_PropertyChanged;
            this.viewModel.Cropping.PropertyChanged += this.Cropping_PropertyChanged;
            // Copied once here because the PropertyChanged handler only sees later changes.
            this.viewModel.ActualScaleFactor = this.viewModel.ScaleFactor;
            this.SelectionOutline.Data = this.viewModel.Cropping.Selection?.GetGeometry();

            this.toolBar = new FlawFixToolBar(this.viewModel) { Owner = Window.GetWindow(this) };
            // Clearing the field lets the null-conditional Toggle and Close calls skip a window
            // that is already closed.
            this.toolBar.Closed += (s, args) => this.toolBar = null;
            this.toolBar.Toggle(this.viewModel.IsFixFlawExpanded);
        }

        private void DarkRoomView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching stops the view model, which may outlive this view, from calling back into
            // an unloaded view.
            this.viewModel.PropertyChanged -= this.ViewModel_PropertyChanged;
            this.viewModel.Cropping.PropertyChanged -= this.Cropping_PropertyChanged;
            this.toolBar?.Close();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DarkRoomViewModel.ScaleFactor))
            {
                this.viewModel.ActualScaleFactor = this.viewModel.ScaleFactor;
            }
            else if (e.PropertyName == nameof(DarkRoomViewModel.IsFixFlawExpanded))
            {
                this.toolBar?.Toggle(this.viewModel.IsFixFlawExpanded);
            }
        }

        private void Cropping_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CropViewModel.Selection))
            {
                this.SelectionOutline.Data = this.viewModel.Cropping.Selection?.GetGeometry();
            }
        }

        private void DarkRoomView_KeyDown(object sender, KeyEventArgs e)
        {
            if (this.viewModel.IsCropToolExpanded && this.viewModel.Cropping.Selection != null)
            {
                this.viewModel.Cropping.KeyInput(e.Key, e.KeyStates);
                // Left, Up, Right and Down are consecutive in the Key enum, so only the arrow keys
                // are marked handled; other keys continue to other handlers.
                e.Handled = e.Key >= Key.Left && e.Key <= Key.Down;
            }

            // The flaw-fix tool receives every key down and key up together with its key states,
            // even when the crop selection has already used the key.
            this.viewModel.ActiveFlawFixTool?.KeyInput(e.Key, e.KeyStates);
        }

        private void DarkRoomView_KeyUp(object sender, KeyEventArgs e)
        {
            this.viewModel.ActiveFlawFixTool?.KeyInput(e.Key, e.KeyStates);
        }

        private void Photo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Taking focus routes later keystrokes to this view's KeyDown and KeyUp handlers.
            this.Focus();
            var tool = this.viewModel.ActiveFlawFixTool;
            if (tool != null)
            {
                ((UIElement)sender).CaptureMouse();
                // The sender captures the mouse first, so Move and Up still arrive when the
                // pointer leaves the photo during a stroke.
                tool.Capture(e.GetPosition(this.Photo));
            }
        }

        private void Photo_MouseMove(object sender, MouseEventArgs e)
        {
            var tool = this.viewModel.ActiveFlawFixTool;
            if (tool != null && tool.IsCaptured)
            {
                tool.Draw(e.GetPosition(this.Photo));
            }
        }

        private void Photo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var tool = this.viewModel.ActiveFlawFixTool;
            if (tool != null && tool.IsCaptured)
            {
                ((UIElement)sender).ReleaseMouseCapture();
                // Release returns the stroke's undo action; Push drops a null or empty one.
                this.viewModel.UndoManager.Push(tool.Release(e.GetPosition(this.Photo)));
            }
        }

        private void SelectionOutline_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var selection = this.viewModel.Cropping.Selection;
            this.dragStart = e.GetPosition(this.Photo);
            this.selectionStart = new Point(selection.Left, selection.Top);
            this.SelectionOutline.CaptureMouse();
        }

        private void SelectionOutline_MouseMove(object sender, MouseEventArgs e)
        {
            var selection = this.viewModel.Cropping.Selection;
            if (this.SelectionOutline.IsMouseCaptured && selection != null)
            {
                // For example, a grab at (100,50) on a selection at (20,10), with the mouse now at
                // (130,45), gives an offset of (30,-5) and moves the selection to (50,5).
                Vector offset = e.GetPosition(this.Photo) - this.dragStart;
                selection.Left = this.selectionStart.X + offset.X;
                selection.Top = this.selectionStart.Y + offset.Y;
            }
        }

        private void SelectionOutline_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.SelectionOutline.ReleaseMouseCapture();
        }

        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var selection = this.viewModel.Cropping.Selection;
            // Clamped to the minimum: Width 80, MinWidth 50 and a change of -40 gives 50, not 40.
            selection.Width = Math.Max(selection.MinWidth, selection.Width + e.HorizontalChange);
            selection.Height = Math.Max(selection.MinHeight, selection.Height + e.VerticalChange);
        }
        #endregion
    }
}

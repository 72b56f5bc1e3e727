/*
 * A movable tool window bound to a DarkRoomViewModel that shows a round cursor, sized to the
 * flaw-fix brush, while one of its sliders is dragged. Each drag start and drag delta builds a new
 * cursor from FlawFixToolBrushSize and disposes the previous one on a worker thread. Drag
 * completion restores the arrow cursor and disposes the last round cursor. Toggle fades the window
 * in over 75 ms when it is shown, and when it is hidden it drops the opacity to zero and then
 * hides it.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using System.Windows;
using System;
using RestorePhotoLibrary.ViewModel.FlawFixTools;
using RestorePhotoLibrary.ViewModel;

namespace RestorePhotoLibrary.Controls
{
    /// <summary>
    /// Interaction logic for FlawFixToolBar.xaml
    /// </summary>
    public partial class FlawFixToolBar : Window
    {
        #region Private Properties
        private Cursor RoundCursor { get; set; }
        /// <summary>
        /// Casts the DataContext directly instead of using "as", so this throws if the data context
        /// is replaced with any other type.
        /// </summary>
        private DarkRoomViewModel ViewModel
        {
            get
            {
                return (DarkRoomViewModel)this.DataContext;
            }
        }
        #endregion

        #region Constructor
        public FlawFixToolBar(DarkRoomViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
        #endregion

        #region Event Handlers
        void Slider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            SetCursor((Slider)sender);
        }

        private void Slider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            ((Slider)sender).Cursor = Cursors.Arrow;
            RoundCursor?.Dispose();
        }

        /// <summary>
        /// Rebuilding the cursor on every delta picks up the current FlawFixToolBrushSize while the
        /// thumb moves.
        /// </summary>
        void Slider_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            SetCursor((Slider)sender);
        }

        /// <summary>
        /// WPF's DragMove only works while the left mouse button is down, which is why it is called
        /// from this handler.
        /// </summary>
        private void movable_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
        #endregion

        #region Private Methods
        void SetCursor(Slider slider)
        {
            // The old cursor is captured in a local before RoundCursor is reassigned, so the
            // background task disposes that cursor and not the new one.
            var currentCursor = RoundCursor;
            Task.Run(() =>
            {
                currentCursor?.Dispose();
            });
            
            slider.Cursor = RoundCursor = CursorHelper.CreateCircleCursor(this.ViewModel.FlawFixToolBrushSize);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Declared async void, so callers cannot await it, and the method returns at the first
        /// delay. Showing or hiding a window that is already in that state does nothing.
        /// </summary>
        public async void Toggle(bool show)
        {
            if (show)
            {
                if (!IsVisible)
                {
                    // Any running opacity animation is removed first, because an active animation
                    // would override the local Opacity value of 0.
                    BeginAnimation(OpacityProperty, null);
                    Opacity = 0;
                    Show();
                    // Waits 30 ms after Show, then animates Opacity from 0 to 1 over 75 ms.
                    await Task.Delay(30);
                    var storyBoard = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(75.0));
                    Storyboard.SetTargetProperty(storyBoard, new PropertyPath("Opacity"));
                    Storyboard.SetTarget(storyBoard, this);
                    this.BeginAnimation(OpacityProperty, storyBoard);
                }
            }
            else
            {
                if (IsVisible)
                {
                    // There is no fade-out: the opacity drops to 0 at once and the window is
                    // hidden 30 ms later.
                    BeginAnimation(OpacityProperty, null);
                    Opacity = 0;
                    await Task.Delay(30);
                    Hide();
                }
            }
        }
        #endregion
    }
}

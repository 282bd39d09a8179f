/*
 * Live camera page that runs the dynamic health check calibration. On load, it sets up a native
 * DirectX renderer at the camera image size, prepares native calibration and starts dispatcher
 * timers: rendering into a D3DImage every 30 ms, warmup progress, display adapter tracking every
 * 500 ms and size tracking every 200 ms. After warmup, a tap starts a 30 ms calibration timer that
 * steps the native routine until it is done, then stops capture and navigates to the good or bad
 * result page. Overlay and modal visibility pause calibration and shift its start by the paused
 * span, and unload stops every timer and destroys the renderer.
 */
namespace Intel.DS.CameraCalibrator.Views.Pages {
    using Properties;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using Controls;

    public partial class HealthCheckCalibration : Page {
        /// <summary>
        /// The warmup budget is 30 s less the time since Checklist3of3 started the camera, with a
        /// floor of 5 s.
        /// </summary>
        private const int WARMUP_TIME_MAX_MS = 30 * 1000;
        private const int WARMUP_TIME_MIN_MS =  5 * 1000;
        /// <summary>
        /// After 15 s of unpaused calibration that has not finished, the progress text switches to
        /// the move-slowly hint.
        /// </summary>
        private const int HINT_TIME_MS =       15 * 1000;

        /// <summary>
        /// Both values are in milliseconds: the warmup start tick and the warmup budget computed on
        /// load.
        /// </summary>
        private int m_warmupStart;
        private int m_warmupTime;

        /// <summary>
        /// The calibration start tick is moved forward by each paused span, so elapsed time
        /// excludes pauses. m_calibrationPaused holds the tick at which a pause began, or 0 when no
        /// pause is pending.
        /// </summary>
        private int m_calibrationStart;
        private int m_calibrationPaused;

        /// <summary>
        /// A tap starts calibration only when warmup is done and calibration is neither running nor
        /// paused. While paused, no native calibration steps run.
        /// </summary>
        private bool m_warmupIsDone;
        private bool m_calibrationIsRunning;
        private bool m_calibrationIsPaused;

        /// <summary>
        /// All five timers are created on load and stopped on unload, so each handler can assume
        /// its page elements are already set.
        /// </summary>
        private DispatcherTimer m_renderTimer;
        private DispatcherTimer m_warmupTimer;
        private DispatcherTimer m_calibrationTimer;
        private DispatcherTimer m_sizeTimer;
        private DispatcherTimer m_adapterTimer;

        private Foundation m_foundation;
        private Controls.Grid m_grid;
        private Image m_cameraImage;
        private D3DImage m_d3dImage;
        private Image m_warmupAnimation;
        private Panel m_warmupProgressBackground;
        private Panel m_warmupProgressForeground;
        private TextBlock m_warmupProgressText;
        private TextBlock m_calibrationProgressText;

        public HealthCheckCalibration() {
            InitializeComponent();
            Loaded += new RoutedEventHandler(HealthCheck_Loaded);
            Unloaded += new RoutedEventHandler(HealthCheck_Unloaded);
        }

        /// <summary>
        /// Visible sets the pause. Hidden adds the paused span to the start tick: start 1000,
        /// paused at 5000 and resumed at 8000 makes the start 4000, so elapsed time at 8000 is
        /// still 4000.
        /// </summary>
        private void Foundation_OverlayVisibilityChanged(object sender, RoutedEventArgs e) {
            if (e.OriginalSource is FrameworkElement senderElement) {
                if (senderElement.IsVisible) {
                    this.m_calibrationPaused = Environment.TickCount;
                    this.m_calibrationIsPaused = true;
                } else {
                    if (this.m_calibrationPaused > 0) {
                        this.m_calibrationStart += Environment.TickCount - this.m_calibrationPaused;
                        this.m_calibrationPaused = 0;
                    }
                    this.m_calibrationIsPaused = false;
                }
            }
        }

        /// <summary>
        /// Modals use the same pause accounting as overlays. This handler is attached in
        /// HealthCheck_Loaded and detached in HealthCheck_Unloaded.
        /// </summary>
        private void Foundation_ModalVisibilityChanged(object sender, RoutedEventArgs e) {
            if (e.OriginalSource is Modal senderModal) {
                if (senderModal.IsVisible) {
                    this.m_calibrationPaused = Environment.TickCount;
                    this.m_calibrationIsPaused = true;
                } else {
                    if (this.m_calibrationPaused > 0) {
                        this.m_calibrationStart += Environment.TickCount - this.m_calibrationPaused;
                        this.m_calibrationPaused = 0;
                    }
                    this.m_calibrationIsPaused = false;
                }
            }
        }

        private void Foundation_OnApplyFactoryDefaults(object sender, RoutedEventArgs e) {
            // Stop all the timers.
            this.m_adapterTimer.Stop();
            this.m_sizeTimer.Stop();
            this.m_calibrationTimer.Stop();
            this.m_warmupTimer.Stop();
            this.m_renderTimer.Stop();
        }

        private void Foundation_SizeChanged(Object sender, SizeChangedEventArgs e) {
            this.AdjustGridSize();
        }

        private void Foundation_Loaded(Object sender, RoutedEventArgs e) {
            // AdjustGridSize is called from both this handler and Grid_Loaded. It does nothing
            // until both elements are stored, so whichever loads second applies the width.
            this.m_foundation = sender as Foundation;
            this.AdjustGridSize();
        }

        private void HealthCheck_Loaded(Object sender, RoutedEventArgs e) {
            // Pause state is reset so a page that is loaded again does not inherit an old pause.
            this.m_calibrationPaused = 0;
            this.m_calibrationIsPaused = false;
            Foundation.ModalVisibilityChanged += new RoutedEventHandler(Foundation_ModalVisibilityChanged);

            CameraCalibratorDLL.SIZE size;
            // The renderer starts at the camera's native image size. SizeTimer_Tick later resizes
            // it to match the displayed image.
            Utils.CheckForApiErrors(CameraCalibratorDLL.dsGetImageSize(out size));
            Utils.CheckForApiErrors(CameraCalibratorDLL.dxInit());
            Utils.CheckForApiErrors(CameraCalibratorDLL.dxSetSize(size.width, size.height));
            Utils.CheckForApiErrors(CameraCalibratorDLL.dxSetAlpha(false));
            Utils.CheckForApiErrors(CameraCalibratorDLL.dxSetMSAASamples(0)); // Number of multisamples per pixel.
            Utils.CheckForApiErrors(CameraCalibratorDLL.dsInitDynamicCalibration());

            this.m_warmupIsDone = false;
            this.m_calibrationIsRunning = false;
            // This is 0 when Checklist3of3 never started the camera.
            Int32 warmupStart = App.Global.CameraWarmupStartTime;

            // Start the warmup process, the camera was already started but we want to ensure the user
            // keeps his hands off until the temperature is stable. 
            this.m_warmupStart = Environment.TickCount;

            // If intent starup time was not set, the camera was not even started, app was ran directly in health check mode,
            // in which case we wait the full warmup time. 
            // Otherwise, check how long ago camera warmup was initiated so do not wait unnecessarily. 
            if (warmupStart == 0) {
                this.m_warmupTime = WARMUP_TIME_MAX_MS;
            } else {
                // For example, if the camera started 12 000 ms before this load, the page waits 30
                // 000 - 12 000 = 18 000 ms. If it started 28 000 ms earlier, the result of 2 000
                // is raised to 5 000 below.
                this.m_warmupTime = WARMUP_TIME_MAX_MS - (this.m_warmupStart - warmupStart);

                // Pad with some extra time.
                if (this.m_warmupTime < WARMUP_TIME_MIN_MS) {
                    this.m_warmupTime = WARMUP_TIME_MIN_MS;
                }
            }

            // Timer to trigger on every screen refresh for graphics rendering
            this.m_renderTimer = new DispatcherTimer(DispatcherPriority.Render);
            this.m_renderTimer.Tick += new EventHandler(this.RenderTimer_Tick);
            this.m_renderTimer.Interval = new TimeSpan(0, 0, 0, 0, 30); // 30 ms intervals
            this.m_renderTimer.Start();

            // Timer to update progress bar
            this.m_warmupTimer = new DispatcherTimer(DispatcherPriority.Render);
            this.m_warmupTimer.Tick += new EventHandler(this.WarmupTimer_Tick);
            this.m_warmupTimer.Interval = new TimeSpan(0, 0, 0, 0, 30); // 30 ms intervals
            this.m_warmupTimer.Start();

            // Timer to start process, but not run until user interaction.
            this.m_calibrationTimer = new DispatcherTimer(DispatcherPriority.Render);
            this.m_calibrationTimer.Tick += new EventHandler(this.CalibrationTimer_Tick);
            this.m_calibrationTimer.Interval = new TimeSpan(0, 0, 0, 0, 30); // 30 ms intervals

            // Timer to update adapter
            this.m_adapterTimer = new DispatcherTimer();
            this.m_adapterTimer.Tick += new EventHandler(this.AdapterTimer_Tick);
            this.m_adapterTimer.Interval = new TimeSpan(0, 0, 0, 0, 500); // 500 ms intervals
            this.m_adapterTimer.Start();

            // Timer for size watching
            this.m_sizeTimer = new DispatcherTimer(DispatcherPriority.Render);
            this.m_sizeTimer.Tick += new EventHandler(this.SizeTimer_Tick);
            this.m_sizeTimer.Interval = new TimeSpan(0, 0, 0, 0, 200); // 200 ms intervals
            this.m_sizeTimer.Start();
        }

        private void HealthCheck_Unloaded(Object sender, RoutedEventArgs e) {
            // Every timer is stopped before dxDestroy, so no render or size tick can reach the
            // destroyed renderer.
            this.m_adapterTimer.Stop();
            this.m_sizeTimer.Stop();
            this.m_calibrationTimer.Stop();
            this.m_warmupTimer.Stop();
            this.m_renderTimer.Stop();
            // Removing a new delegate for the same method and target matches the one added on
            // load, so this page stops receiving modal events after it leaves.
            Foundation.ModalVisibilityChanged -= new RoutedEventHandler(Foundation_ModalVisibilityChanged);
            Utils.CheckForApiErrors(CameraCalibratorDLL.dxDestroy());
        }

        private void Grid_Loaded(Object sender, RoutedEventArgs e) {
            this.m_grid = sender as Controls.Grid;
            this.AdjustGridSize();
        }

        private void CameraImage_Loaded(Object sender, RoutedEventArgs e) {
            this.m_cameraImage = sender as Image;
            if (this.m_cameraImage != null) {
                // The image's Source is expected to be a D3DImage. For any other source type, the
                // field stays null.
                this.m_d3dImage = this.m_cameraImage.Source as D3DImage;
            }
        }

        private void AnimationImage_Loaded(Object sender, RoutedEventArgs e) {
            this.m_warmupAnimation = sender as Image;
            if (this.m_warmupAnimation != null) {
                AnimationManager.SetImage(this.m_warmupAnimation);
                AnimationManager.LoadAnimation("anim_movedevice", (Int32)Math.Round(this.m_warmupAnimation.Width), (Int32)Math.Round(this.m_warmupAnimation.Height));
            }
        }

        private void WarmupProgressBackground_Loaded(Object sender, RoutedEventArgs e) {
            this.m_warmupProgressBackground = sender as Panel;
        }

        private void WarmupProgressForeground_Loaded(Object sender, RoutedEventArgs e) {
            this.m_warmupProgressForeground = sender as Panel;
        }

        private void WarmupProgressText_Loaded(Object sender, RoutedEventArgs e) {
            this.m_warmupProgressText = sender as TextBlock;
        }

        private void CalibrationProgressText_Loaded(Object sender, RoutedEventArgs e) {
            this.m_calibrationProgressText = sender as TextBlock;
        }

        private void WarmupTimer_Tick(Object sender, EventArgs e) {
            // Update progress bar
            Int32 endTime = Environment.TickCount;
            // For example, with an 18 000 ms budget, 9 000 ms elapsed and a 400 px background, the
            // foreground is 400 * 9000 / 18000 = 200 px wide. The arithmetic is done in double
            // because ActualWidth is a double.
            Int32 elapsedTime = endTime - this.m_warmupStart;
            if (elapsedTime < this.m_warmupTime) {
                this.m_warmupProgressForeground.Width = this.m_warmupProgressBackground.ActualWidth * elapsedTime / this.m_warmupTime;
            } else {
                // Once the budget has elapsed, the bar is full, the tap prompt is shown, and the
                // done flag lets CatchAll_MouseUp start calibration. This timer then stops for
                // good.
                this.m_warmupProgressForeground.Width = this.m_warmupProgressBackground.ActualWidth;
                this.m_warmupProgressText.Text = Strings.Pages_HealthCheckCalibration_TapAnywhere;
                this.m_warmupIsDone = true;
                this.m_warmupTimer.Stop();
            }
        }

        private void CalibrationTimer_Tick(Object sender, EventArgs e) {
            // Each unpaused tick advances the native calibration by one step. While paused, no
            // native call is made and elapsed time does not advance.
            if (!this.m_calibrationIsPaused) {
                Boolean done;
                Boolean failed;

                Utils.CheckForApiErrors(CameraCalibratorDLL.dsDoDynamicCalibration(out done, out failed));
                // Elapsed time excludes pauses because the pause handlers shift
                // m_calibrationStart.
                Int32 elapsed = Environment.TickCount - this.m_calibrationStart;
                if (done) {
                    // The timer is stopped first so that no further step runs once the result is
                    // known.
                    this.m_calibrationTimer.Stop();

                    // Capture is stopped for both outcomes, before navigating to the page matching
                    // the failed flag.
                    Utils.CheckForApiErrors(CameraCalibratorDLL.dsStopCapture());
                    if (failed) {
                        NavigationManager.GoToPath("Views/Pages/HealthCheckBad.xaml");
                    } else {
                        NavigationManager.GoToPath("Views/Pages/HealthCheckGood.xaml");
                    }
                } else if (elapsed >= HINT_TIME_MS) {
                    this.m_calibrationProgressText.Text = Strings.Pages_HealthCheckCalibration_MoveSlowly;
                }
            }
        }

        private void AdapterTimer_Tick(Object sender, EventArgs e) {
            // The image's top-left corner in screen coordinates is passed every 500 ms, so moving
            // the window is picked up within half a second.
            CameraCalibratorDLL.POINT windowScreenPoint = new CameraCalibratorDLL.POINT(this.m_cameraImage.PointToScreen(new Point(0.0, 0.0)));
            Utils.CheckForApiErrors(CameraCalibratorDLL.dxSetAdapter(windowScreenPoint));
        }

        private void SizeTimer_Tick(Object sender, EventArgs e) {
            // Actual sizes are truncated to whole units. A zero dimension, as before layout, skips
            // the resize. For example, an image displayed at 640.7 x 480 compared with a 640 x 480
            // D3DImage makes no call.
            UInt32 width = (UInt32)(this.m_cameraImage.ActualWidth);
            UInt32 height = (UInt32)(this.m_cameraImage.ActualHeight);
            if (width > 0 && height > 0) {
                if (width != (UInt32)(this.m_d3dImage.Width) ||
                    height != (UInt32)(this.m_d3dImage.Height)) {
                    Utils.CheckForApiErrors(CameraCalibratorDLL.dxSetSize(width, height));
                }
            }
        }

        private void RenderTimer_Tick(Object sender, EventArgs e) {
            // Update camera image
            if (this.m_d3dImage.IsFrontBufferAvailable) {
                IntPtr backBuffer = IntPtr.Zero;
                Utils.CheckForApiErrors(CameraCalibratorDLL.dxGetBackBuffer(out backBuffer));
                // A zero pointer means the native side has no surface yet, and this frame is
                // skipped.
                if (backBuffer != IntPtr.Zero) {
                    // Between Lock and Unlock, the native side fills the texture from the camera
                    // and renders into the back buffer. The full-size dirty rect then makes WPF
                    // present the whole frame.
                    this.m_d3dImage.Lock();
                    this.m_d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backBuffer);
                    Utils.CheckForApiErrors(CameraCalibratorDLL.dxUpdateTextureWithDsImage());
                    Utils.CheckForApiErrors(CameraCalibratorDLL.dxRender());
                    this.m_d3dImage.AddDirtyRect(new Int32Rect(0, 0, this.m_d3dImage.PixelWidth, this.m_d3dImage.PixelHeight));
                    this.m_d3dImage.Unlock();
                }
            }
        }

        private void CatchAll_MouseUp(Object sender, MouseButtonEventArgs e) {
            // Start the calibration process only after the camera has stabilized from warming up and if not already started
            if (this.m_warmupIsDone && !this.m_calibrationIsPaused && !this.m_calibrationIsRunning) {
                // From here on, leaving the page requires confirmation.
                Foundation.EnableExitConfirmation(true);
                AnimationManager.StopAnimation();
                this.m_warmupAnimation.Visibility = Visibility.Collapsed;
                this.m_warmupProgressBackground.Visibility = Visibility.Collapsed;
                this.m_warmupProgressForeground.Visibility = Visibility.Collapsed;
                this.m_warmupProgressText.Visibility = Visibility.Collapsed;
                this.m_calibrationProgressText.Visibility = Visibility.Visible;

                // Start the timer that will going to be calling the C++ function that runs the calibration. 
                this.m_calibrationStart = Environment.TickCount;
                this.m_calibrationTimer.Start();
                this.m_calibrationIsRunning = true;
                e.Handled = false;
            } else {
                e.Handled = false;
            }
        }

        /// <summary>
        /// The grid is pinned to the resource minimum width when the foundation is at or below it:
        /// a 700 px foundation with an 800 px minimum fixes the grid at 800. Wider foundations
        /// clear the local width so the grid's normal sizing applies.
        /// </summary>
        private void AdjustGridSize() {
            if (this.m_foundation != null && this.m_grid != null) {
                Double minWidth = (Double)Application.Current.Resources["DS.Window.MinWidth"];
                if (this.m_foundation.ActualWidth <= minWidth) {
                    this.m_grid.Width = minWidth;
                }
                else {
                    this.m_grid.ClearValue(FrameworkElement.WidthProperty);
                }
            }
        }
    }
}

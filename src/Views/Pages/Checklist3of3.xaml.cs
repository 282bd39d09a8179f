/*
 * Last checklist step, which also starts the camera before the health check. On page load, a
 * long-running background task runs if the native camera is not initialized or not capturing: it
 * waits two seconds, initializes, starts capture and stores the start tick in global app state for
 * the next page's warmup calculation. Separately, loading the Next button starts a 100 ms
 * dispatcher timer. That timer enables the button and stops itself once capture is reported, so
 * the user can only move on while the camera is running.
 */
namespace Intel.DS.CameraCalibrator.Views.Pages {
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for Checklist3of3.xaml
    /// </summary>
    public partial class Checklist3of3 : Page {
        //
        // Members
        //

        private DispatcherTimer m_checkCameraTimer;
        private Image m_animationImage;
        private Button m_buttonNext;

        //
        // Base overrides
        //

        public Checklist3of3() {
            this.InitializeComponent();

            this.Loaded += delegate (object sender, RoutedEventArgs e) {
                // Warmup camera for the next stage, use Task to avoid UI lockup.
                this.Dispatcher.BeginInvoke((Action)async delegate () {
                    await Task.Factory.StartNew(() => {
                        Thread.CurrentThread.IsBackground = true;
                        // When the camera is already initialized and capturing, the stored warmup
                        // start time is left as it was, so the health check measures from the
                        // earlier start.
                        if (!CameraCalibratorDLL.dsIsInitialized() ||
                            !CameraCalibratorDLL.dsIsCapturing()) {
                            Thread.Sleep(2000);
                            Utils.CheckForApiErrors(CameraCalibratorDLL.dsInit());
                            Utils.CheckForApiErrors(CameraCalibratorDLL.dsStartCapture(false));
                            // This is the tick count in milliseconds. HealthCheckCalibration
                            // subtracts it from its own load tick to shorten its 30 s warmup.
                            App.Global.CameraWarmupStartTime = Environment.TickCount;
                        }
                    }, TaskCreationOptions.LongRunning);
                });
            };
        }

        //
        // Callbacks
        //

        private void AnimationImage_Loaded(Object sender, RoutedEventArgs e) {
            this.m_animationImage = sender as Image;
            AnimationManager.SetImage(this.m_animationImage);
            AnimationManager.LoadAnimation("ani_checklist03", (Int32)Math.Round(this.m_animationImage.Width), (Int32)Math.Round(this.m_animationImage.Height));
        }

        private void ButtonNext_Loaded(Object sender, RoutedEventArgs e) {
            this.m_buttonNext = sender as Button;

            // Setup timer to periodically check to detect camera access. An earlier poll is stopped
            // so that a second load leaves one timer running.
            if (this.m_checkCameraTimer != null) {
                this.m_checkCameraTimer.Stop();
            }
            this.m_checkCameraTimer = new DispatcherTimer(DispatcherPriority.Normal);
            this.m_checkCameraTimer.Tick += new EventHandler(this.CheckCameraTimer_Tick);
            this.m_checkCameraTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            this.m_checkCameraTimer.Start();
        }

        private void CheckCameraTimer_Tick(Object sender, EventArgs e) {
            // The timer runs on the UI thread, so the button can be enabled directly. Until
            // capture is reported, this check repeats every 100 ms.
            if (CameraCalibratorDLL.dsIsCapturing()) { // Activates the "Next" button when camera is detected.
                this.m_buttonNext.IsEnabled = true;
                this.m_checkCameraTimer.Stop();
            }
        }

        private void ButtonClickNext(Object sender, RoutedEventArgs e) {
            NavigationManager.GoToPath("Views/Pages/HealthCheckCalibration.xaml");
        }
    }
}

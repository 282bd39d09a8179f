/*
 * Page shown when the health check reports a problem. Apply shows a progress modal, then a
 * long-running background task calls the native apply routine. The task then polls every 100 ms
 * until the modal reports its progress done, and posts navigation to the completion page back to
 * the UI thread. Ignore and exit closes the window without applying anything.
 */
namespace Intel.DS.CameraCalibrator.Views.Pages {
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Controls;
    using Properties;

    public partial class HealthCheckBad : Page {
        private Foundation m_foundation;
        private Button m_buttonIgnoreAndExit;

        public HealthCheckBad() {
            InitializeComponent();
        }

        private void Foundation_Loaded(Object sender, RoutedEventArgs e) {
            this.m_foundation = sender as Foundation;
        }

        private void ButtonIgnoreAndExit_Loaded(Object sender, RoutedEventArgs e) {
            this.m_buttonIgnoreAndExit = sender as Button;
        }

        private async void ButtonClickApplyCalibration(Object sender, RoutedEventArgs e) {
            // Show progress modal.     
            Foundation.ShowProgress(Strings.Progress_ApplyingCalibration, App.Global.CALIBRATION_PROGRESS_SECONDS);

            // Apply calibration, use Task to avoid UI lockup.
            await Task.Factory.StartNew(() => {
                // Marking the thread as background means this polling loop cannot keep the process
                // alive if the app exits.
                Thread.CurrentThread.IsBackground = true;

                // Call API and check for errors.
                Utils.CheckForApiErrors(CameraCalibratorDLL.dsApplyDynamicCalibration());

                // Trigger completion transition.
                for (; ; ) {
                    // The wait continues until the progress modal finishes, even when the native
                    // apply returned earlier.
                    if (Foundation.IsProgressDone()) {
                        // Navigation touches WPF objects, so it is posted to the page's dispatcher
                        // instead of running on this worker thread. The path has no "?factory"
                        // suffix, so CalibrationComplete records the calibration time.
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (ThreadStart)delegate () {
                            NavigationManager.GoToPath("Views/Pages/CalibrationComplete.xaml");
                        });
                        break;
                    }
                    Thread.Sleep(100);
                }
            }, TaskCreationOptions.LongRunning);
        }

        private void ButtonClickIgnoreAndExit(Object sender, RoutedEventArgs e) {
            Foundation.CloseWindow();
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Intel.DS.CameraCalibrator.Controls;
using P = Intel.DS.CameraCalibrator.Properties;

namespace Intel.DS.CameraCalibrator.Views.Pages
{
    public partial class HealthCheckGood : Page
    {
        /// <summary>
        /// Ticks are taken from UtcNow, so the stored value does not depend on the machine's time
        /// zone or daylight saving changes.
        /// </summary>
        public HealthCheckGood()
        {
            InitializeComponent();
            // This runs whenever the page is constructed, so reaching this page is what records
            // the calibration time.
            Utils.Registry.SetLong(Utils.Registry.KEY_LAST_CALIBRATION, DateTime.UtcNow.Ticks);           // track when the last successful calibration ocurred
        }

        /// <summary>
        /// Handles Exit button being pressed
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">Arguments describing the event</param>
        private void ButtonClickExit(object sender, RoutedEventArgs e)
        {
            Foundation.CloseWindow();
        }

        /// <summary>
        /// Handles Apply Calibration Anyway? button being pressed
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">Arguments describing the event</param>
        private void ButtonClickApplyCalibrationAnyway(object sender, RoutedEventArgs e)
        {
            Foundation.ShowModal(P.Strings.Modal_ApplyCalibrationAnyway_Title, P.Strings.Modal_ApplyCalibrationAnyway_Text, P.Strings.Buttons_Yes, P.Strings.Buttons_No, ButtonClickModalApplyCalibrationAnywayYes, ButtonClickModalApplyCalibrationAnywayNo);
        }

        /// <summary>
        /// Handles Yes button being pressed when in confirm apply calibration anyway modal
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">Arguments describing the event</param>
        private async void ButtonClickModalApplyCalibrationAnywayYes(object sender, RoutedEventArgs e)
        {
            // The confirm modal is hidden first so it does not stay open while the progress
            // display is showing.
            Foundation.HideModal();
            Foundation.ShowProgress(P.Strings.Progress_ApplyingCalibration, App.Global.CALIBRATION_PROGRESS_SECONDS);
            // The apply call and the polling run off the UI thread so the window keeps redrawing
            // progress while the call blocks.
            await Task.Factory.StartNew(() =>
            {
                // As a background thread, this loop does not keep the process alive if the window
                // is closed while it is polling.
                Thread.CurrentThread.IsBackground = true;
                Utils.CheckForApiErrors(CameraCalibratorDLL.dsApplyDynamicCalibration());
                // This polls every 100 ms until the progress display reports done. It has no
                // timeout.
                while (true)
                {
                    // Navigation touches WPF objects, so it has to be marshalled back to the UI
                    // thread through the Dispatcher.
                    if (Foundation.IsProgressDone()) { Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { NavigationManager.GoToPath("Views/Pages/CalibrationComplete.xaml"); })); break; }
                    Thread.Sleep(100);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Handles No button being pressed when in confirm apply calibration anyway modal
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">Arguments describing the event</param>
        private void ButtonClickModalApplyCalibrationAnywayNo(object sender, RoutedEventArgs e)
        {
            Foundation.HideModal();
        }
    }
}

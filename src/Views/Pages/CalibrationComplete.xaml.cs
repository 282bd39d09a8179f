/*
 * Final page of the flow. Exit closes the window. When the factory text block loads, the
 * navigation path decides whether that block is shown or the current UTC tick count is written to
 * the registry as the last calibration time.
 */
namespace Intel.DS.CameraCalibrator.Views.Pages {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Controls;

    public partial class CalibrationComplete : Page {
        public CalibrationComplete() {
            InitializeComponent();
        }

        private void ButtonClickExit(Object sender, RoutedEventArgs e) {
            Foundation.CloseWindow();
        }

        private void TextBlock_FactoryCalibration_Loaded(Object sender, RoutedEventArgs e) {
            String path = NavigationManager.GetCurrentPath();
            // A path ending in "?factory" shows the factory notice and records nothing. Any other
            // path records the timestamp instead.
            if (path.EndsWith("?factory"))  {
                (sender as TextBlock).Visibility = Visibility.Visible;
            } else {
                // Track this calibration, but no need for factory calibration. 
                Utils.Registry.SetLong(Utils.Registry.KEY_LAST_CALIBRATION, DateTime.UtcNow.Ticks);
            }
        }
    }
}

/*
 * Hooks the template's minimize and close buttons, looked up by name when the template is applied,
 * to static MainWindow calls that minimize or close the window.
 */
using System.Windows;
using System.Windows.Controls;
using Intel.DS.CameraCalibrator.Views.Windows;

namespace Intel.DS.CameraCalibrator.Controls
{

    public class TitleBar : ContentControl
    {

        public override void OnApplyTemplate()
        {
            Button titleBarMinimizeButton = this.Template.FindName("TitleBarMinimize", this) as Button;
            Button titleBarCloseButton = this.Template.FindName("TitleBarClose", this) as Button;

            // A template lacking either named part still applies; that button simply gets no
            // handler.
            if (titleBarMinimizeButton != null)
            {
                titleBarMinimizeButton.Click += titleBarMinimizeButton_Click;
            }
            if (titleBarCloseButton != null)
            {
                titleBarCloseButton.Click += titleBarCloseButton_Click;
            }
        }

        private void titleBarMinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.MinimizeWindow();
        }

        private void titleBarCloseButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.CloseWindow();
        }

    }

}

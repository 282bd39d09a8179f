using System.Windows;
using System.Windows.Controls;

namespace Intel.DS.CameraCalibrator.Views.Pages
{
    public partial class Overview : Page
    {
        /// <summary>
        /// This is the wizard's entry page. Start leads to the first of the three checklist pages.
        /// </summary>
        public Overview()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handles Start button being pressed
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">Arguments describing the event</param>
        private void ButtonClickStart(object sender, RoutedEventArgs e)
        {
            NavigationManager.GoToPath("Views/Pages/Checklist1of3.xaml");
        }
    }
}

/*
 * First checklist step. When its image loads, the image is handed to the shared animation manager
 * along with an animation sized to the image, and Next navigates to the second checklist page.
 */
namespace Intel.DS.CameraCalibrator.Views.Pages {
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class Checklist1of3 : Page {
        //
        // Members
        //

        private Image m_animationImage;

        //
        // Base overrides
        //

        public Checklist1of3() {
            InitializeComponent();
        }

        //
        // Callbacks
        //

        private void AnimationImage_Loaded(Object sender, RoutedEventArgs e) {
            // The "as" cast yields null for a non-Image sender, and then no animation is loaded.
            this.m_animationImage = sender as Image;
            if (m_animationImage != null) {
                AnimationManager.SetImage(this.m_animationImage);
                // Width and Height are rounded before the integer cast, so a width of 240.6 is
                // passed as 241.
                AnimationManager.LoadAnimation("ani_checklist01", (Int32)Math.Round(this.m_animationImage.Width), (Int32)Math.Round(this.m_animationImage.Height));
            }
        }

        private void ButtonClickNext(Object sender, RoutedEventArgs e) {
            NavigationManager.GoToPath("Views/Pages/Checklist2of3.xaml");
        }
    }
}

/*
 * Second checklist step. When its image loads, the image is handed to the shared animation manager
 * along with an animation sized to the image, and Next navigates to the third checklist page.
 */
namespace Intel.DS.CameraCalibrator.Views.Pages {
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class Checklist2of3 : Page {
        //
        // Members
        //

        private Image m_animationImage;

        //
        // Base overrides
        //

        public Checklist2of3() {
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
                // Width and Height are rounded before the integer cast, so a height of 180.5 is
                // passed as 180, because Math.Round rounds halves to even.
                AnimationManager.LoadAnimation("ani_checklist02", (Int32)Math.Round(this.m_animationImage.Width), (Int32)Math.Round(this.m_animationImage.Height));
            }
        }

        private void ButtonClickNext(Object sender, RoutedEventArgs e) {
            NavigationManager.GoToPath("Views/Pages/Checklist3of3.xaml");
        }
    }
}

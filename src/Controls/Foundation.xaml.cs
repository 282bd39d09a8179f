/*
 * Page chrome control that wraps a page's content with back and more buttons, a drop-down menu and
 * a fading overlay frame, and forwards modal, progress and window calls to MainWindow. Template
 * parts are looked up once on the first layout pass. The Loaded handler then places the content
 * for fullscreen or not, sets chrome visibility, and may start camera library initialization on a
 * background thread. ShowOverlay loads a page into the overlay frame, and the frame's
 * LoadCompleted starts a 15 ms timer that fades it in; HideOverlay reuses the same timer to fade
 * it out, with m_overlayFadeIn choosing the direction. The more menu offers factory defaults,
 * help, about and exit, and factory defaults runs the calibration off the UI thread before
 * navigating to the completion page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Diagnostics;
using Intel.DS.CameraCalibrator.Views.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Windows.Shapes;
using Intel.DS.CameraCalibrator.Properties;

namespace Intel.DS.CameraCalibrator.Controls
{
    public partial class Foundation : ContentControl
    {
        #region Routed Events

        /// <summary>
        /// Bubbling event raised with the overlay frame as source when the frame becomes visible
        /// after its page loads, and again when a fade-out finishes; nothing is raised when a
        /// fade-in completes.
        /// </summary>
        private static readonly RoutedEvent overlayVisibilityChangedEvent = EventManager.RegisterRoutedEvent("OverlayVisibilityChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Foundation));

        public event RoutedEventHandler OverlayVisibilityChanged
        {
            add { if (value != null) AddHandler(overlayVisibilityChangedEvent, value); }
            remove { if (value != null) RemoveHandler(overlayVisibilityChangedEvent, value); }
        }

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Back and more buttons default to shown; changing either one after load re-runs
        /// InitializeChrome.
        /// </summary>
        private static readonly DependencyProperty backButtonProperty = DependencyProperty.Register("BackButton", typeof(bool), typeof(Foundation), new PropertyMetadata(true, OnBackButtonChanged));

        private static readonly DependencyProperty moreButtonProperty = DependencyProperty.Register("MoreButton", typeof(bool), typeof(Foundation), new PropertyMetadata(true, OnMoreButtonChanged));

        /// <summary>
        /// Defaults to false; a change after load moves the content presenter to its new grid
        /// placement.
        /// </summary>
        private static readonly DependencyProperty fullscreenProperty = DependencyProperty.Register("Fullscreen", typeof(bool), typeof(Foundation), new PropertyMetadata(false, OnFullscreenChanged));

        public bool BackButton
        {
            get { return (bool)GetValue(backButtonProperty); }
            set { SetValue(backButtonProperty, value); }
        }

        public bool MoreButton
        {
            get { return (bool)GetValue(moreButtonProperty); }
            set { SetValue(moreButtonProperty, value); }
        }

        public bool Fullscreen
        {
            get { return (bool)GetValue(fullscreenProperty); }
            set { SetValue(fullscreenProperty, value); }
        }

        #endregion

        #region Routed Event Args

        /// <summary>
        /// Bubbling event raised once the user confirms factory defaults, before the calibration
        /// call starts on its background thread.
        /// </summary>
        private static readonly RoutedEvent applyFactoryDefaultsEvent = EventManager.RegisterRoutedEvent("OnApplyFactoryDefaults", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Foundation));

        public event RoutedEventHandler OnApplyFactoryDefaults
        {
            add { if (value != null) AddHandler(applyFactoryDefaultsEvent, value); }

            remove { if (value != null) RemoveHandler(applyFactoryDefaultsEvent, value); }

        }

        #endregion
        #region Fields

        /// <summary>
        /// Polls every 100 ms after the more menu opens, until the camera library reports it is
        /// initialized, so the factory defaults button can be enabled.
        /// </summary>
        DispatcherTimer m_checkCameraTimer;
        /// <summary>
        /// Drives both fade directions; set to null when a fade completes, so ShowOverlay and
        /// HideOverlay can tell whether a fade is still running.
        /// </summary>
        DispatcherTimer m_overlayTimer;
        /// <summary>
        /// True while fading in, false while fading out; each overlay tick reads it.
        /// </summary>
        bool m_overlayFadeIn;
        Button m_buttonBack;
        Button m_buttonMore;
        Grid m_menuMore;
        Button m_buttonFactoryDefaults;
        ContentPresenter m_content;
        Rectangle m_overlayBackground;
        Frame m_overlayForeground;
        /// <summary>
        /// Template margins are captured once, so SetChromeOuterMargin always starts from them
        /// instead of compounding earlier adjustments.
        /// </summary>
        Thickness m_originalMarginBack;
        Thickness m_originalMarginMore;
        Thickness m_originalMarginMenu;

        #endregion

        #region Constructors
                
        public Foundation()
        {
            InitializeComponent();

            // Template parts are not available in the constructor, so they are fetched on layout
            // and used from Loaded.
            LayoutUpdated += Foundation_LayoutUpdated;
            Loaded += Foundation_Loaded;
        }

        #endregion

        #region Event Handling

        private void Foundation_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires repeatedly; m_content being null marks the first pass, so the
            // parts are looked up and the margins captured only once.
            if (m_content == null)
            {
                m_buttonBack = (Button)Template.FindName("buttonBack", this);
                m_buttonMore = (Button)Template.FindName("buttonMore", this);
                m_menuMore = (Grid)Template.FindName("menuMore", this);
                m_buttonFactoryDefaults = (Button)Template.FindName("buttonFactoryDefaults", this);
                m_content = (ContentPresenter)Template.FindName("content", this);
                m_overlayBackground = (Rectangle)Template.FindName("overlayBackground", this);
                m_overlayForeground = (Frame)Template.FindName("overlayForeground", this);
                
                // The overlay style and load handler are attached only at run time, so the
                // designer never fades the frame.
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    m_overlayForeground.Style = Application.Current.Resources["DS.Frame.Overlay"] as Style;
                    m_overlayForeground.LoadCompleted += Overlay_LoadCompleted;
                }

                // The originals must be read before SetChromeOuterMargin(0) changes them.
                m_originalMarginBack = m_buttonBack.Margin;
                m_originalMarginMore = m_buttonMore.Margin;
                m_originalMarginMenu = m_menuMore.Margin;

                SetChromeOuterMargin(0);
            }
        }

        private void Foundation_Loaded(object sender, RoutedEventArgs e)
        {
            AnimationManager.ClearAnimation();

            EnableExitConfirmation(false);
            // Fullscreen placement uses m_content, so it relies on the first layout pass having
            // already looked it up.
            InitializeFullscreen();

            if (MainWindow.IsBasicInitializationDone())
            {
                HideModal();
                HideProgress();
            }
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                m_content.Visibility = Visibility.Visible;
            }
            // Camera library initialization starts only at run time, only after MainWindow's basic
            // initialization, and only if the library is not already initialized.
            if (!DesignerProperties.GetIsInDesignMode(this) && MainWindow.IsBasicInitializationDone() && !CameraCalibratorDLL.dsIsInitialized())
            { 
                Dispatcher.BeginInvoke(new Action(async () => 
                {
                    // LongRunning gives the call its own thread. Marking that thread as background
                    // keeps it from holding the process open. It waits 2 s and then calls dsInit,
                    // whose result goes through Utils.CheckForApiErrors.
                    var task = Task.Factory.StartNew(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;

                        Thread.Sleep(2000);
                        Utils.CheckForApiErrors(CameraCalibratorDLL.dsInit());
                    }, TaskCreationOptions.LongRunning);
                    await task;
                }));
            }
            // Chrome visibility is queued on the dispatcher, so it is applied after the rest of
            // the Loaded handling.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                InitializeChrome();
            }));
        }

        private void Overlay_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                // The fade-in starts from zero opacity; Tag holds the remaining distance to full
                // opacity, starting at 1.
                m_overlayForeground.Opacity = 0;
                m_overlayForeground.Tag = 1d;
                m_overlayForeground.Visibility = Visibility.Visible;
                // The background rectangle mirrors the frame's opacity and visibility through both
                // fades.
                m_overlayBackground.Opacity = m_overlayForeground.Opacity;
                m_overlayBackground.Visibility = m_overlayForeground.Visibility;

                RaiseEvent(new RoutedEventArgs(overlayVisibilityChangedEvent, m_overlayForeground));

                // ShowOverlay has already stopped any earlier timer before loading the page, so
                // this timer drives the fade alone.
                m_overlayTimer = new DispatcherTimer(DispatcherPriority.Render);
                m_overlayTimer.Tick += OverlayTimer_Tick;
                m_overlayTimer.Interval = new TimeSpan(0, 0, 0, 0, 15);
                m_overlayTimer.Start();
            }
        }

        private void OverlayTimer_Tick(object sender, EventArgs e)
        {
            if (m_overlayFadeIn)
            {
                // Each fade-in tick halves the remaining distance, so opacity runs 0.5, 0.75,
                // 0.875 and passes 0.99 on the seventh tick, when Tag is 1/128. That is about 105
                // ms at 15 ms per tick.
                m_overlayForeground.Tag = (double)m_overlayForeground.Tag * 0.5d;
                m_overlayForeground.Opacity = 1d - (double)m_overlayForeground.Tag;

                if (m_overlayForeground.Opacity > 0.99d)
                {
                    m_overlayForeground.Opacity = 1;
                    m_overlayForeground.Tag = 0d;
                    m_overlayForeground.Visibility = Visibility.Visible;
                    m_overlayTimer.Stop();
                    m_overlayTimer = null;
                }
            }
            else
            {
                // Each fade-out tick halves the opacity; from 1 it drops below 0.01 on the seventh
                // tick, at 1/128.
                m_overlayForeground.Opacity *= 0.5d;

                if (m_overlayForeground.Opacity < 0.01d)
                {
                    // Resets Tag to 1 for the next fade-in, clears the frame's content once it is
                    // hidden, and then notifies listeners.
                    m_overlayForeground.Opacity = 0;
                    m_overlayForeground.Tag = 1d;
                    m_overlayForeground.Visibility = Visibility.Hidden;
                    m_overlayTimer.Stop();
                    m_overlayTimer = null;
                    m_overlayForeground.Content = null;

                    RaiseEvent(new RoutedEventArgs(overlayVisibilityChangedEvent, m_overlayForeground));
                }
            }
            m_overlayBackground.Opacity = m_overlayForeground.Opacity;
            m_overlayBackground.Visibility = m_overlayForeground.Visibility;
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Content presenter from the template; it is null until the first layout pass.
        /// </summary>
        public FrameworkElement ContentFrameworkElement
        {
            get
            {
                return m_content;
            }
        }
        #endregion

        #region Methods

        public void ShowOverlay(string path)
        {
            // Ignored for a null path, or while the overlay is already visible. That includes a
            // fade-in, because the frame is made visible as soon as its page loads.
            if (path != null && !m_overlayForeground.IsVisible)
            {
                if (m_overlayTimer != null)
                {
                    m_overlayTimer.Stop();
                    m_overlayTimer = null;
                }
                // In fullscreen, when the content spans the whole control, the overlay is narrowed
                // to clear both buttons plus 32 px. With 80 px outer margins and 40 px wide
                // buttons, a 1200 px content gives 1200 - 80 - 40 - 80 - 40 - 32 = 928.
                if (Fullscreen && ActualWidth == m_content.ActualWidth)
                    m_overlayForeground.Width = m_content.ActualWidth - m_buttonBack.Margin.Left - m_buttonBack.ActualWidth - m_buttonMore.Margin.Right - m_buttonMore.ActualWidth - 32d;
                else
                    m_overlayForeground.Width = m_content.ActualWidth;
                // The fade itself starts in Overlay_LoadCompleted once the frame finishes loading.
                m_overlayFadeIn = true;
                // The same path is refreshed rather than navigated to again; a different path is
                // taken as a relative URI.
                if (m_overlayForeground.Source != null && path.Equals(m_overlayForeground.Source.OriginalString))
                    m_overlayForeground.Refresh();
                else
                    m_overlayForeground.Navigate(new Uri(path, UriKind.Relative));
            }
        }

        public void HideOverlay()
        {
            // Only a visible overlay is faded out; any running fade is stopped, and the fade-out
            // starts from the current opacity.
            if (m_overlayForeground.IsVisible)
            {
                if (m_overlayTimer != null)
                {
                    m_overlayTimer.Stop();
                    m_overlayTimer = null;
                }
                m_overlayFadeIn = false;
                m_overlayTimer = new DispatcherTimer(DispatcherPriority.Render);
                m_overlayTimer.Tick += OverlayTimer_Tick;
                m_overlayTimer.Interval = new TimeSpan(0, 0, 0, 0, 15);
                m_overlayTimer.Start();
            }
        }

        public void ShowChrome()
        {
            // Hidden rather than Collapsed keeps the buttons' layout space, and the menu always
            // starts closed.
            m_buttonBack.Visibility = BackButton ? Visibility.Visible : Visibility.Hidden; 
            m_buttonMore.Visibility = MoreButton ? Visibility.Visible : Visibility.Hidden;
            m_menuMore.Visibility = Visibility.Hidden;
        }

        public void HideChrome()
        {
            m_buttonBack.Visibility = Visibility.Hidden;
            m_buttonMore.Visibility = Visibility.Hidden;
            m_menuMore.Visibility = Visibility.Hidden;
        }

        public void SetBackButtonOpacity(double opacity)
        {
            m_buttonBack.Opacity = opacity;
        }

        public void SetMoreButtonOpacity(double opacity)
        {
            m_buttonMore.Opacity = opacity;
        }

        /// <summary>
        /// Recomputes the outer margins from the saved originals: half the width left beside the
        /// content, less outerMargin and twice the inner margin, with a floor of 8. With
        /// ActualWidth 1200, content 1000, outerMargin 0 and back.Right 10, back.Left becomes
        /// max(8, 100 - 0 - 20) = 80.
        /// </summary>
        public void SetChromeOuterMargin(double outerMargin)
        {
            m_buttonBack.Margin = m_originalMarginBack;
            m_buttonMore.Margin = m_originalMarginMore;
            m_menuMore.Margin = m_originalMarginMenu;

            var back = m_buttonBack.Margin;
            var more = m_buttonMore.Margin;
            var menuMore = m_menuMore.Margin;
            var desiredMargin = (ActualWidth - m_content.ActualWidth) / 2d;

            back.Left = Math.Max(8d, desiredMargin - outerMargin - (back.Right * 2));
            more.Right = Math.Max(8d, desiredMargin - outerMargin - (more.Left * 2));
            // The menu's right edge follows the more button.
            menuMore.Right = more.Right;

            m_buttonBack.Margin = back;
            m_buttonMore.Margin = more;
            m_menuMore.Margin = menuMore;
        }

        /// <summary>
        /// The factory defaults button is enabled here whatever the camera state; ButtonClickMore
        /// checks it again when the menu opens.
        /// </summary>
        public void EnableChrome()
        {
            m_buttonBack.IsEnabled = true;
            m_buttonMore.IsEnabled = true;
            m_buttonFactoryDefaults.IsEnabled = true;
        }

        public void DisableChrome()
        {
            m_buttonBack.IsEnabled = false;
            m_buttonMore.IsEnabled = false;
            m_buttonFactoryDefaults.IsEnabled = false;
        }

        #endregion

        #region Dependency Properties Callbacks

        /// <summary>
        /// Before Loaded the callback does nothing, because Foundation_Loaded applies the current
        /// values itself.
        /// </summary>
        private static void OnBackButtonChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var foundation = dependencyObject as Foundation;
            if (foundation.IsLoaded)
            {
                foundation.InitializeChrome();
            }
        }

        private static void OnMoreButtonChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var foundation = dependencyObject as Foundation;
            if (foundation.IsLoaded)
            {
                foundation.InitializeChrome();
            }
        }

        /// <summary>
        /// As with the button callbacks, a change before load is picked up by Foundation_Loaded.
        /// </summary>
        private static void OnFullscreenChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            var foundation = dependencyObject as Foundation;
            if (foundation.IsLoaded)
            {
                foundation.InitializeFullscreen();
            }
        }

        #endregion

        #region Dependency Properties Helpers

        private void InitializeChrome()
        {
            // Chrome is shown if either button is wanted; ShowChrome then hides whichever one is
            // turned off.
            if (BackButton || MoreButton)
            {
                ShowChrome();
            }
            else
            {
                HideChrome();
            }
        }

        private void InitializeFullscreen()
        {
            // Fullscreen stretches the content over rows 0 to 2 of column 1; otherwise it occupies
            // row 1 only.
            if (Fullscreen)
            {
                Grid.SetColumn(m_content, 1);
                Grid.SetRow(m_content, 0);
                Grid.SetColumnSpan(m_content, 1);
                Grid.SetRowSpan(m_content, 3);
            }
            else
            {
                Grid.SetColumn(m_content, 1);
                Grid.SetRow(m_content, 1);
                Grid.SetColumnSpan(m_content, 1);
                Grid.SetRowSpan(m_content, 1);
            }
        }

        #endregion

        #region MainWindow Functions

        /// <summary>
        /// These static members only forward to MainWindow, so pages can reach the window's modal,
        /// progress and close functions through this control.
        /// </summary>
        public static void EnableExitConfirmation(bool enable)
        {
            MainWindow.EnableExitConfirmation(enable);
        }

        public static void CloseWindow()
        {
            MainWindow.CloseWindow();
        }

        public static void MinimizeWindow()
        {
            MainWindow.MinimizeWindow();
        }

        /// <summary>
        /// Subscriptions are stored on MainWindow's event, not on this control.
        /// </summary>
        public static event RoutedEventHandler ModalVisibilityChanged
        {
            add { MainWindow.ModalVisibilityChanged += value; }
            remove { MainWindow.ModalVisibilityChanged -= value; }
        }

        public static void ShowModal(string title, string text, string positiveButtonText, string negativeButtonText, RoutedEventHandler positiveButtonClick, RoutedEventHandler negativeButtonClick)
        {
            // The short form passes no inline text and no progress indicator.
            ShowModal(title, text, null, false, positiveButtonText, negativeButtonText, positiveButtonClick, negativeButtonClick);
        }

        public static void ShowModal(string title, string text, List<Inline> textInlineCollection, bool progressVisibility, string positiveButtonText, string negativeButtonText, RoutedEventHandler positiveButtonClick, RoutedEventHandler negativeButtonClick)
        {
            MainWindow.ShowModal(title, text, textInlineCollection, progressVisibility, positiveButtonText, negativeButtonText, positiveButtonClick, negativeButtonClick);
        }

        public static void HideModal()
        {
            MainWindow.HideModal();
        }

        public static void EnableModal()
        {
            MainWindow.EnableModal();
        }

        public static void DisableModal()
        {
            MainWindow.DisableModal();
        }

        public static void ShowModalProgress()
        {
            MainWindow.ShowModalProgress();
        }

        public static void HideModalProgress()
        {
            MainWindow.HideModalProgress();
        }

        public static void SetModalProgress(double value)
        {
            MainWindow.SetModalProgress(value);
        }

        public static void ShowProgress(string text, int seconds)
        {
            MainWindow.ShowProgress(text, seconds);
        }

        public static void HideProgress()
        {
            MainWindow.HideProgress();
        }

        public static bool IsProgressDone()
        {
            return MainWindow.IsProgressDone();
        }

        #endregion

        #region Click Events

        /// <summary>
        /// Any mouse-up that reaches this handler closes the more menu.
        /// </summary>
        void CatchAll_MouseUp(object sender, MouseButtonEventArgs e)
        {
            m_menuMore.Visibility = Visibility.Hidden;
        }

        void ButtonClickBack(object sender, RoutedEventArgs e)
        {
            // While an overlay is shown, back dismisses it instead of navigating.
            if (!m_overlayForeground.IsVisible)
            {
                m_menuMore.Visibility = Visibility.Hidden;
                NavigationManager.GoBack();
            }
            else
            {
                HideOverlay();
            }
        }

        void ButtonClickMore(object sender, RoutedEventArgs e)
        {
            // Factory defaults are usable only once the camera library is initialized. Otherwise a
            // 100 ms poll enables the button later, and any earlier poll is stopped first so that
            // only one runs.
            m_buttonFactoryDefaults.IsEnabled = CameraCalibratorDLL.dsIsInitialized();
            if (!CameraCalibratorDLL.dsIsInitialized())
            {
                if (m_checkCameraTimer != null)
                    m_checkCameraTimer.Stop();
                m_checkCameraTimer = new DispatcherTimer(DispatcherPriority.Normal);
                m_checkCameraTimer.Tick += CheckCameraTimer_Tick;
                m_checkCameraTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                m_checkCameraTimer.Start();
            }
            m_menuMore.Visibility = Visibility.Visible;
        }

        void ButtonClickMoreFactoryDefaults(object sender, RoutedEventArgs e)
        {
            m_menuMore.Visibility = Visibility.Hidden;
            // The modal has a title only and an empty body; Yes runs the factory reset and No just
            // closes the modal.
            ShowModal(Strings.Modal_FactoryDefaults_Title, "", Strings.Buttons_Yes, Strings.Buttons_No, new RoutedEventHandler(ButtonClickModalFactoryDefaultsYes), new RoutedEventHandler(ButtonClickModalFactoryDefaultsNo));
        }

        void ButtonClickMoreHelp(object sender, RoutedEventArgs e)
        {
            m_menuMore.Visibility = Visibility.Hidden;
            ShowOverlay("Views/Pages/OverlayHelp.xaml");
        }

        void ButtonClickMoreAbout(object sender, RoutedEventArgs e)
        {
            m_menuMore.Visibility = Visibility.Hidden;

            // The about text is built as inlines: the version and supported cameras, then two
            // clickable link runs on separate lines.
            var textInlineCollection = new List<Inline>() {
                new Run(string.Format(Strings.Modal_About_Text, App.Global.Version, App.Global.SupportedCameras)),
                new LineBreak(),
            };

            var modalIntelLink = new Run(Strings.Modal_About_Link_Intel);
            modalIntelLink.MouseUp += MoreAboutLinkIntel_MouseUp;
            modalIntelLink.Style = (Style)Application.Current.Resources["DS.Run.Link"];
            textInlineCollection.Add(modalIntelLink);
            textInlineCollection.Add(new LineBreak());

            var modalAcknowledgementsLink = new Run(Strings.Modal_About_Link_Acknowledgements);
            modalAcknowledgementsLink.MouseUp += MoreAboutLinkAcknowledgements_MouseUp;
            modalAcknowledgementsLink.Style = (Style)Application.Current.Resources["DS.Run.Link"];
            textInlineCollection.Add(modalAcknowledgementsLink);

            // Only the OK button gets a handler; the negative button gets empty text and none.
            ShowModal(Strings.Application_Title, null, textInlineCollection, false, Strings.Buttons_OK, "", new RoutedEventHandler(ButtonClickModalAboutOk), null);
        }

        void MoreAboutLinkAcknowledgements_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the run's Tag refers to the run itself; otherwise the mouse-up is
            // left unhandled.
            if (((Run)sender).Tag == sender)
            {
                e.Handled = true;
                // The overlay is requested before the modal closes.
                ShowOverlay("Views/Pages/OverlayAcknowledgements.xaml");
                HideModal();
            }
        }

        void MoreAboutLinkIntel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (((Run)sender).Tag == sender)
            {
                e.Handled = true;
                try
                {
                    // The link text itself is passed to Process.Start, which hands it to the
                    // shell; exceptions from the launch are caught and ignored.
                    Process.Start(Strings.Modal_About_Link_Intel);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (Exception)
                {
                }
            }
        }

        void ButtonClickMoreExit(object sender, RoutedEventArgs e)
        {
            m_menuMore.Visibility = Visibility.Hidden;
            MainWindow.CloseWindow();
        }

        async void ButtonClickModalFactoryDefaultsYes(object sender, RoutedEventArgs e)
        {
            HideModal();
            // Progress is shown for the configured calibration time, and listeners of
            // OnApplyFactoryDefaults are notified before the library call.
            ShowProgress(Strings.Progress_ApplyingCalibration, App.Global.CALIBRATION_PROGRESS_SECONDS);
            RaiseEvent(new RoutedEventArgs(applyFactoryDefaultsEvent, this));
            // Runs on its own background thread. It applies factory calibration, polls
            // IsProgressDone every 100 ms, and once progress is done hands the navigation to the
            // UI thread.
            var task = Task.Factory.StartNew(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Utils.CheckForApiErrors(CameraCalibratorDLL.dsApplyFactoryCalibration());

                    while(true)
                    {
                        if (Foundation.IsProgressDone())
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                // If the factory completion page is already current it is
                                // refreshed; otherwise it is navigated to.
                                if (NavigationManager.GetCurrentPath().EndsWith("CalibrationComplete.xaml?factory"))
                                    NavigationManager.Refresh();
                                else
                                    NavigationManager.GoToPath("Views/Pages/CalibrationComplete.xaml?factory");
                            }));
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }, TaskCreationOptions.LongRunning);
            await task;
        }
        void ButtonClickModalFactoryDefaultsNo(object sender, RoutedEventArgs e)
        {
            HideModal();
        }
        
        void ButtonClickModalHelpOk(object sender, RoutedEventArgs e)
        {
            HideModal();
        }

        void ButtonClickModalAboutOk(object sender, RoutedEventArgs e)
        {
            HideModal();
        }

        void CheckCameraTimer_Tick(object sender, EventArgs e)
        {
            // Keeps ticking every 100 ms until the library is initialized, then enables the button
            // and stops.
            if (CameraCalibratorDLL.dsIsInitialized())
            {
                m_buttonFactoryDefaults.IsEnabled = true;
                m_checkCameraTimer.Stop();
            }
        }

        #endregion
    }
}

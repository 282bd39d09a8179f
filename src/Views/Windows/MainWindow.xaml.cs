/*
 * Hosts the application's single main window and gives static helpers that let any code drive its
 * shared modal dialog, its timed progress bar and its closing through the instance stored in
 * s_mainWindow. Startup runs as a chain. Loaded either shows the EULA modal or checks the DS API
 * DLL. Stage zero then opens the camera, stage one stops the DCM service and checks for updates,
 * and stage two starts capture and fades the splash screen. Background tasks reach the UI only
 * through Dispatcher.BeginInvoke, and the modal button handlers resume or end that chain.
 */
using Intel.DS.CameraCalibrator.Controls;
using Intel.DS.CameraCalibrator.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Intel.DS.CameraCalibrator.Views.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor. While it is null, every static helper does nothing or returns
        /// false, so calls made before the window exists are dropped silently.
        /// </summary>
        private static MainWindow s_mainWindow;

        /// <summary>
        /// Turns true only in stage two, after capture has been started and before the splash fade
        /// timer is created.
        /// </summary>
        public static bool IsBasicInitializationDone() => (s_mainWindow != null) ? s_mainWindow.m_isBasicInitializationDone : false;

        /// <summary>
        /// Goes through Close, so MainWindow_Closing still runs and may cancel the close with a
        /// confirmation modal.
        /// </summary>
        public static void CloseWindow()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.Close();
            }
        }

        public static void MinimizeWindow()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Controls whether MainWindow_Closing intercepts a close. The field starts false, so a
        /// close proceeds without a prompt until something enables it.
        /// </summary>
        public static void EnableExitConfirmation(bool enable)
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.m_exitConfirmationEnabled = enable;
            }
        }
        /// <summary>
        /// The handlers that the current ShowModal subscribed, kept so HideModal can unsubscribe
        /// exactly them. This keeps at most one pair attached to the modal's buttons at a time.
        /// </summary>
        private System.Windows.RoutedEventHandler m_currentModalPositiveButtonClick = null;
        private System.Windows.RoutedEventHandler m_currentModalNegativeButtonClick = null;

        /// <summary>
        /// Plain-text form of the full overload, with no inline text and no progress bar.
        /// </summary>
        public static void ShowModal(string title, string text, string positiveButtonText, string negativeButtonText, RoutedEventHandler positiveButtonClick, RoutedEventHandler negativeButtonClick)
        {
            ShowModal(title, text, null, false, positiveButtonText, negativeButtonText, positiveButtonClick, negativeButtonClick);
        }

        /// <summary>
        /// Hides any current modal first. HideModal and this method both queue work at Normal
        /// priority on the same dispatcher, which runs that work in order, so the old handlers are
        /// detached and the content cleared before the new content and handlers are applied.
        /// HideModal also queues EnableModal, so a new modal starts with both buttons enabled. This
        /// can be called from any thread because all UI access is dispatched.
        /// </summary>
        public static void ShowModal(string title, string text, List<System.Windows.Documents.Inline> textInlineCollection, bool progressVisible, string positiveButtonText, string negativeButtonText, RoutedEventHandler positiveButtonClick, RoutedEventHandler negativeButtonClick)
        {
            if (s_mainWindow != null)
            {
                HideModal();

                s_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    s_mainWindow.m_currentModalPositiveButtonClick = positiveButtonClick;
                    s_mainWindow.m_currentModalNegativeButtonClick = negativeButtonClick;
                    s_mainWindow.modal.Title = title;
                    
                    // Inline text, when given, replaces plain text, and Text stays as HideModal
                    // cleared it.
                    if (textInlineCollection != null)
                    {
                        s_mainWindow.modal.TextItems = textInlineCollection;
                    }
                    else
                    {
                        s_mainWindow.modal.Text = text;
                    }

                    // Reset to 0 even when the bar is hidden, so a later ShowModalProgress starts
                    // from empty.
                    s_mainWindow.modal.ProgressValue = 0;
                    s_mainWindow.modal.ProgressVisibility = progressVisible;
                    s_mainWindow.modal.PositiveButtonText = positiveButtonText;
                    s_mainWindow.modal.NegativeButtonText = negativeButtonText;
                    // These handlers stay attached until the next HideModal, or the HideModal
                    // inside the next ShowModal, removes them.
                    s_mainWindow.modal.PositiveButtonClick += positiveButtonClick;
                    s_mainWindow.modal.NegativeButtonClick += negativeButtonClick;
                    s_mainWindow.modal.Visibility = Visibility.Visible;
                    // The same event is raised for both showing and hiding, so listeners have to
                    // check the modal's Visibility to tell the two apart.
                    s_mainWindow.RaiseEvent(new RoutedEventArgs(modalVisibilityChangedEvent, s_mainWindow.modal));
                }));
            }
        }

        /// <summary>
        /// On the UI thread, clears the content, detaches the remembered handlers and hides the
        /// modal. It then queues EnableModal, so buttons disabled by DisableModal are enabled
        /// again.
        /// </summary>
        public static void HideModal()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    s_mainWindow.modal.Title = "";
                    s_mainWindow.modal.Text = null;
                    s_mainWindow.modal.PositiveButtonText = "";
                    s_mainWindow.modal.NegativeButtonText = "";
                    s_mainWindow.modal.ProgressValue = 0;
                    s_mainWindow.modal.ProgressVisibility = false;
                    if (s_mainWindow.m_currentModalPositiveButtonClick != null)
                    {
                        s_mainWindow.modal.PositiveButtonClick -= s_mainWindow.m_currentModalPositiveButtonClick;
                    }
                    if (s_mainWindow.m_currentModalNegativeButtonClick != null)
                    {
                        s_mainWindow.modal.NegativeButtonClick -= s_mainWindow.m_currentModalNegativeButtonClick;
                    }
                    s_mainWindow.m_currentModalPositiveButtonClick = null;
                    s_mainWindow.m_currentModalNegativeButtonClick = null;
                    s_mainWindow.modal.Visibility = Visibility.Hidden;
                    s_mainWindow.RaiseEvent(new RoutedEventArgs(modalVisibilityChangedEvent, s_mainWindow.modal));
                }));
            }

            // Queued after the hide work, so it runs once the modal is already hidden.
            EnableModal();
        }

        public static void EnableModal()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    s_mainWindow.modal.modalButtonPositive.IsEnabled = true;
                    s_mainWindow.modal.modalButtonNegative.IsEnabled = true;
                }));
            }
        }

        /// <summary>
        /// Disables both buttons without hiding the modal or detaching handlers. EnableModal, or
        /// the next HideModal, undoes it.
        /// </summary>
        public static void DisableModal()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    s_mainWindow.modal.modalButtonPositive.IsEnabled = false;
                    s_mainWindow.modal.modalButtonNegative.IsEnabled = false;
                }));
            }
        }

        public static void ShowModalProgress()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    s_mainWindow.modal.ProgressVisibility = true;
                }));
            }
        }

        public static void HideModalProgress()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    s_mainWindow.modal.ProgressVisibility = false;
                }));
            }
        }

        /// <summary>
        /// The value goes straight to the modal. The download path feeds it the fraction reported
        /// by the downloader, where 1 means the download completed.
        /// </summary>
        public static void SetModalProgress(double value)
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    s_mainWindow.modal.ProgressValue = value;
                }));
            }
        }

        /// <summary>
        /// Bubbling routed event registered on MainWindow and raised on the window itself, so
        /// handlers added to the window receive it.
        /// </summary>
        private static readonly RoutedEvent modalVisibilityChangedEvent = EventManager.RegisterRoutedEvent("ModalVisibilityChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindow));
        /// <summary>
        /// Static wrapper that adds handlers to the single window instance. A subscription made
        /// before the constructor has run, or one with a null handler, is ignored and is never
        /// delivered.
        /// </summary>
        public static event RoutedEventHandler ModalVisibilityChanged
        {
            add
            {
                if (s_mainWindow != null)
                {
                    if(value != null)
                    {
                        s_mainWindow.AddHandler(modalVisibilityChangedEvent, value);
                    }
                }
            }

            remove
            {
                if (s_mainWindow != null)
                {
                    if (value != null)
                    {
                        s_mainWindow.RemoveHandler(modalVisibilityChangedEvent, value);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a bar that fills linearly over the given number of seconds. It sets element
        /// properties and constructs a DispatcherTimer directly, so it must be called on the
        /// window's thread. A running timer is stopped and replaced, so a second call restarts from
        /// zero with the new text and duration. With 0 seconds, the first tick fills the bar and
        /// marks it done.
        /// </summary>
        public static void ShowProgress(string text, int seconds)
        {
            if (s_mainWindow != null)
            {
                if (s_mainWindow.m_progressTimer != null)
                {
                    s_mainWindow.m_progressTimer.Stop();
                }

                s_mainWindow.m_progressDone = false;
                // Duration in milliseconds. For example, 3 seconds gives 3000, so after 1500 ms
                // the bar is half the background's width.
                s_mainWindow.m_progressTimeMs = seconds * 1000;
                s_mainWindow.m_progressStart = Environment.TickCount;

                s_mainWindow.progressText.Text = text;
                s_mainWindow.progressBar.Width = 0;

                s_mainWindow.m_progressTimer = new DispatcherTimer(DispatcherPriority.Render);
                s_mainWindow.m_progressTimer.Tick += s_mainWindow.ProgressTimer_Tick;
                // Every 30 ms at Render priority, the width is recomputed from elapsed time rather
                // than increased step by step, so a late tick does not slow the bar down.
                s_mainWindow.m_progressTimer.Interval = new TimeSpan(0, 0, 0, 0, 30);
                s_mainWindow.m_progressTimer.Start();

                s_mainWindow.progress.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Marks the progress done even if its time has not elapsed, so IsProgressDone also turns
        /// true after an early hide.
        /// </summary>
        public static void HideProgress()
        {
            if (s_mainWindow != null)
            {
                s_mainWindow.m_progressDone = true;

                s_mainWindow.progress.Visibility = Visibility.Hidden;

                if (s_mainWindow.m_progressTimer != null)
                {
                    s_mainWindow.m_progressTimer.Stop();
                    s_mainWindow.m_progressTimer = null;
                }
            }
        }

        /// <summary>
        /// True after the full duration has elapsed or after HideProgress. False while a bar runs
        /// and before the window exists.
        /// </summary>
        public static bool IsProgressDone() => (s_mainWindow != null) ? s_mainWindow.m_progressDone : false;

        /// <summary>
        /// Set only after stage one has stopped the DCM service, so Closed restores the service
        /// only in that case. It also chooses between optional and mandatory wording and outcomes
        /// in the update flow.
        /// </summary>
        private bool m_isDcmInteractionDone;
        private bool m_isBasicInitializationDone;

        /// <summary>
        /// m_windowCanBeClosed lets the second Close, made after Yes in the exit modal, pass
        /// through MainWindow_Closing.
        /// </summary>
        private bool m_exitConfirmationEnabled;
        private bool m_windowCanBeClosed;

        /// <summary>
        /// Kept so the tick handler can stop and drop it once the splash is hidden.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_splashFadeTimer;

        private System.Windows.Threading.DispatcherTimer m_progressTimer;
        /// <summary>
        /// Shared by ShowProgress, ProgressTimer_Tick and HideProgress. m_progressStart is an
        /// Environment.TickCount reading in milliseconds.
        /// </summary>
        private bool m_progressDone;
        private int m_progressStart;
        private int m_progressTimeMs;

        /// <summary>
        /// Created anew for each download by ButtonClickModalSoftwareUpdateYes and cancelled by the
        /// downloading modal's button.
        /// </summary>
        private CancellationTokenSource m_downloadCancellationTokenSource;

        /// <summary>
        /// Publishes the instance to the static helpers before InitializeComponent, then wires the
        /// window events. It then initializes the animation, navigation and transition managers
        /// around mainFrame and opens the Overview page.
        /// </summary>
        public MainWindow()
        {
            s_mainWindow = this;

            InitializeComponent();
            m_isDcmInteractionDone = false;
            m_isBasicInitializationDone = false;
            m_windowCanBeClosed = false;

            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Closed += MainWindow_Closed;
            SizeChanged += MainWindow_SizeChanged;

            // Mirrors the transition image for right-to-left UI cultures, so transitions follow
            // the layout direction.
            transitionImage.FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

            AnimationManager.Initialize();
            NavigationManager.Initialize(mainFrame);
            TransitionManager.Initialize(mainFrame, transitionImage);

            NavigationManager.GoToPath(@"Views/Pages/Overview.xaml");
        }

        /// <summary>
        /// Writes the running version to the registry on every load. It then either asks for EULA
        /// acceptance, whose Accept button continues with checkDsApiDllVersion, or goes straight to
        /// that check.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Utils.Registry.SetString(Utils.Registry.KEY_INSTALLED_VERSION, App.Global.Version);

            if (!App.Global.AcceptedEULA)
            {
                ShowModal(Strings.Modal_EULA_Title, Strings.Modal_EULA_Text, Strings.Buttons_Accept, Strings.Buttons_Decline, ButtonClickModalEULAAccept, ButtonClickModalEULADecline);
            }
            else
            {
                checkDsApiDllVersion();
            }
        }

        /// <summary>
        /// Runs on a long-running task after a 2 second pause, and stage zero follows a successful
        /// DLL check. On a version error, it offers only Exit when the expected version is newer
        /// than the loaded DLL. Otherwise it checks for an application update and offers it as
        /// mandatory. With no update, and for any other API failure, an ApiException is thrown on
        /// the UI thread, so it surfaces there instead of staying captured in the task.
        /// </summary>
        private void checkDsApiDllVersion()
        {
            Task.Factory.StartNew(async () =>
            {
                Thread.Sleep(2000);

                CameraCalibratorDLL.DSAPIVersion apiVersion, actualDsApiDllVersion;
                var res = CameraCalibratorDLL.checkDsApiDll(out apiVersion, out actualDsApiDllVersion);
                // Both versions are stored before any branching, and the comparison below reads
                // them back from App.Global.
                App.Global.ActualDSAPIVersion = actualDsApiDllVersion;
                App.Global.ExpectedDSAPIVersion = apiVersion;
                if(!res)
                {
                    if (CameraCalibratorDLL.getLastAPIStatus() == CameraCalibratorDLL.APIStatus.API_DLL_VERSION_ERROR)
                    {
                        if (App.Global.ExpectedDSAPIVersion.IsNewerThan(App.Global.ActualDSAPIVersion))
                        {//if api version from studio is above the api dll version from studio
                            ShowModal(Strings.Modal_SoftwareUpdate_Available_Mandatory_Title, Strings.Modal_SoftwareUpdate_Available_DCM_Text, Strings.Buttons_Exit, null, ButtonClickModalSoftwareUpdateExit, null);
                        }
                        else
                        {//if api version from studio is below the api dll version from studio
                            await Utils.Update.CheckForUpdates();
                            var updateAvailable = Utils.Update.IsNewerVersionAvailable();
                            if (updateAvailable == Utils.Update.UpdateAvailable.Yes)
                            {
                                ShowModal(Strings.Modal_SoftwareUpdate_Available_Mandatory_Title, Strings.Modal_SoftwareUpdate_Available_Text, Strings.Buttons_Yes, Strings.Buttons_Exit, ButtonClickModalSoftwareUpdateYes, ButtonClickModalSoftwareUpdateExit);
                            }
                            else if (updateAvailable == Utils.Update.UpdateAvailable.YesButDcmIsOld)
                            {
                                ShowModal(Strings.Modal_SoftwareUpdate_Available_Mandatory_Title, Strings.Modal_SoftwareUpdate_Available_DCM_Text, Strings.Buttons_Exit, null, ButtonClickModalSoftwareUpdateExit, null);
                            }
                            else
                            {
                                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                    {
                                        throw new ApiException();
                                    }));
                            }
                        }
                    }
                    else
                    {
                        await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            throw new ApiException();
                        }));
                    }
                }
                else
                {
                    performInitializationStageZero();
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Initializes the library and tries to start capture, and stage one runs only if capture
        /// starts here. When the camera is reported as in use, a Busy modal appears. Its OK retries
        /// from stage one and its Exit closes without the exit prompt. Any other failure is passed
        /// to Utils.CheckForApiErrors(false).
        /// </summary>
        private void performInitializationStageZero()
        {
            Task.Factory.StartNew(() =>
            {
                Utils.CheckForApiErrors(CameraCalibratorDLL.dsInit());

                if (!CameraCalibratorDLL.dsStartCapture(false))
                {
                    if (CameraCalibratorDLL.getLastAPIStatus() == CameraCalibratorDLL.APIStatus.API_DS_ERROR && CameraCalibratorDLL.getLastDSStatus() == CameraCalibratorDLL.DSStatus.DS_HARDWARE_IN_USE)
                    {
                        ShowModal(Strings.Modal_Errors_Camera_Busy_Title, Strings.Modal_Errors_Camera_Busy_Text, Strings.Buttons_OK, Strings.Buttons_Exit, ButtonClickModalBusyOK, ButtonClickModalBusyExit);
                    }
                    else
                    {
                        Utils.CheckForApiErrors(false);
                    }

                    return;
                }
                performInitializationStageOne();
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Stops and disables the DCM service. If that fails, an UnexpectedException is thrown on
        /// the UI thread. On success it waits a second, marks the DCM interaction done and checks
        /// for updates. An available update offers Yes or No, an update that needs a newer DCM only
        /// shows OK, and otherwise stage two follows directly.
        /// </summary>
        private void performInitializationStageOne()
        {
            Task.Factory.StartNew(async () =>
            {
                // Affects only the thread running the code before the first await. After
                // CheckForUpdates, the rest may continue on a thread-pool thread.
                Thread.CurrentThread.IsBackground = true;

                var dcmStopResult = Utils.DcmService.SaveStopDisable();
                if (!dcmStopResult)
                {
                    await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        throw new UnexpectedException() { };
                    }));
                }
                else
                {
                    Thread.Sleep(1000);
                    m_isDcmInteractionDone = true;

                    await Utils.Update.CheckForUpdates();

                    var updateAvailable = Utils.Update.IsNewerVersionAvailable();
                    if (updateAvailable == Utils.Update.UpdateAvailable.Yes)
                    {
                        ShowModal(Strings.Modal_SoftwareUpdate_Available_Title, Strings.Modal_SoftwareUpdate_Available_Text, Strings.Buttons_Yes, Strings.Buttons_No, ButtonClickModalSoftwareUpdateYes, ButtonClickModalSoftwareUpdateNo);
                    }
                    else if (updateAvailable == Utils.Update.UpdateAvailable.YesButDcmIsOld)
                    {
                        ShowModal(Strings.Modal_SoftwareUpdate_Available_Title, Strings.Modal_SoftwareUpdate_Available_DCM_Text, Strings.Buttons_OK, null, ButtonClickModalSoftwareUpdateOk, null);
                    }
                    else
                    {
                        performInitializationStageTwo();
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Starts capture, records the warm-up start time and flags basic initialization. The
        /// update handlers check that flag before calling this method again. The splash fade timer
        /// is built through the dispatcher because a DispatcherTimer ticks on the dispatcher of the
        /// thread that constructs it.
        /// </summary>
        private void performInitializationStageTwo() //DCM is stopped, eula is accepted, software update is none.
        {
            Task.Factory.StartNew(async () =>
            {
                Utils.CheckForApiErrors(CameraCalibratorDLL.dsStartCapture(false));
                App.Global.CameraWarmupStartTime = Environment.TickCount;//initial value

                m_isBasicInitializationDone = true;

                await Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    m_splashFadeTimer = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Render);
                    m_splashFadeTimer.Tick += SplashFadeTimer_Tick;
                    m_splashFadeTimer.Interval = new TimeSpan(0, 0, 0, 0, 30);
                    m_splashFadeTimer.Start();
                }));
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// When the window is smaller than the DS.Window.MinWidth or DS.Window.MinHeight resource,
        /// scales all content down uniformly by the smaller ratio, so neither axis is clipped. For
        /// instance, with minimums of 1000 by 700 and a window of 800 by 700, the ratios are 0.8
        /// and 1.0 and the content is drawn at 0.8. The casts need both resources to hold doubles,
        /// otherwise an InvalidCastException is thrown.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double minWidth = (double)System.Windows.Application.Current.Resources["DS.Window.MinWidth"];
            double minHeight = (double)System.Windows.Application.Current.Resources["DS.Window.MinHeight"];

            if (this.ActualWidth < minWidth || this.ActualHeight < minHeight)
            {
                double scaleX = this.ActualWidth / minWidth;
                double scaleY = this.ActualHeight / minHeight;
                double value = Math.Min(scaleX, scaleY);
                windowContent.LayoutTransform = new ScaleTransform(value, value);
            }
            else
            {
                windowContent.LayoutTransform = new ScaleTransform(1, 1);
            }
        }

        /// <summary>
        /// With confirmation enabled and no earlier Yes, the close is cancelled and an exit modal
        /// is shown. Yes sets m_windowCanBeClosed and calls Close again, which then passes. No
        /// clears the flag and hides the modal.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (m_exitConfirmationEnabled && !m_windowCanBeClosed)
            {
                ShowModal(Strings.Modal_Exit_Title, "", Strings.Buttons_Yes, Strings.Buttons_No, ButtonClickModalExitYes, ButtonClickModalExitNo);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Stops capture, restores the DCM service only if stage one stopped it, and then destroys
        /// the library.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            Utils.CheckForApiErrors(CameraCalibratorDLL.dsStopCapture());
            if (m_isDcmInteractionDone)
            {
                Utils.DcmService.Restore();
            }
            Utils.CheckForApiErrors(CameraCalibratorDLL.dsDestroy());
        }

        /// <summary>
        /// Fades faster as the splash gets darker, using a factor of 0.9 above 0.3, 0.85 above 0.2,
        /// 0.8 above 0.1 and 0.75 below that. Starting from 1.0, this takes 12, 3, 3 and 8 ticks,
        /// reaching about 0.0089 after 26 ticks, roughly 0.8 s at the 30 ms interval. At that point
        /// the splash is hidden.
        /// </summary>
        private void SplashFadeTimer_Tick(object sender, EventArgs e)
        {
            if (splashScreen.Opacity > 0.3)
            {
                splashScreen.Opacity *= 0.9;
            }
            else if (splashScreen.Opacity > 0.2)
            {
                splashScreen.Opacity *= 0.85;
            }
            else if (splashScreen.Opacity > 0.1)
            {
                splashScreen.Opacity *= 0.8;
            }
            else
            {
                splashScreen.Opacity *= 0.75;
            }

            if (splashScreen.Opacity <= 0.01)
            {
                splashScreen.Visibility = Visibility.Hidden;
                // Restored to 1 after hiding, so showing the splash again starts fully opaque.
                splashScreen.Opacity = 1;
                m_splashFadeTimer.Stop();
                m_splashFadeTimer = null;
            }
        }

        /// <summary>
        /// Width equals the background width times the elapsed fraction. The multiplication comes
        /// first in double arithmetic, so the integer division does not truncate. Once the elapsed
        /// time reaches the duration, the bar is filled, marked done and the timer stops. The timer
        /// remains in m_progressTimer until ShowProgress replaces it or HideProgress clears it.
        /// </summary>
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            var diff = Environment.TickCount - m_progressStart;

            if (diff < m_progressTimeMs)
            {
                progressBar.Width = progressBarBackground.ActualWidth * diff / m_progressTimeMs;
            }
            else
            {
                progressBar.Width = progressBarBackground.ActualWidth;
                s_mainWindow.m_progressDone = true;
                m_progressTimer.Stop();
            }
        }

        private void ButtonClickModalExitYes(object sender, RoutedEventArgs e)
        {
            m_windowCanBeClosed = true;
            Close();
        }

        private void ButtonClickModalExitNo(object sender, RoutedEventArgs e)
        {
            m_windowCanBeClosed = false;
            HideModal();
        }

        /// <summary>
        /// Retries from stage one once the camera is free. Stage two then starts capture again.
        /// </summary>
        private void ButtonClickModalBusyOK(object sender, RoutedEventArgs e)
        {
            HideModal();
            performInitializationStageOne();
        }

        private void ButtonClickModalBusyExit(object sender, RoutedEventArgs e)
        {
            EnableExitConfirmation(false);
            CloseWindow();
        }

        /// <summary>
        /// Stores acceptance before continuing to the DLL check. Decline stores false and closes
        /// without the exit prompt.
        /// </summary>
        private void ButtonClickModalEULAAccept(object sender, RoutedEventArgs e)
        {
            App.Global.AcceptedEULA = true;
            HideModal();
            checkDsApiDllVersion();
        }

        private void ButtonClickModalEULADecline(object sender, RoutedEventArgs e)
        {
            App.Global.AcceptedEULA = false;
            EnableExitConfirmation(false);
            CloseWindow();
        }

        /// <summary>
        /// Starts a download behind a progress modal whose only button stops it. Before stage one
        /// has stopped the DCM service, the update counts as mandatory: the titles say so, the
        /// button reads Exit, and cancelling or failing closes the window. After that point,
        /// cancelling or failing hides the modal and continues to stage two if it has not run. A
        /// completed download closes the window and runs the downloaded file with /S /AUTOSTART.
        /// </summary>
        private async void ButtonClickModalSoftwareUpdateYes(object sender, RoutedEventArgs e)
        {
            m_downloadCancellationTokenSource = new CancellationTokenSource();

            ShowModal(m_isDcmInteractionDone ? Strings.Modal_SoftwareUpdate_Available_Title : Strings.Modal_SoftwareUpdate_Available_Mandatory_Title, Strings.Modal_SoftwareUpdate_Downloading_Text, null, true, null, m_isDcmInteractionDone ? Strings.Buttons_Cancel : Strings.Buttons_Exit, null, ButtonClickModalSoftwareUpdateDownloadingCancel);

            try
            {
                // UI work in this callback goes through the dispatcher, either directly or through
                // the dispatching static helpers. A final report with progress below 1 counts as a
                // failed download.
                await Utils.Update.DownloadLatestVersion((double progress, bool done, string filePath) =>
                {
                    this.Dispatcher.BeginInvoke(new Action(() => { SetModalProgress(progress); }));
                    if (done)
                    {
                        if (progress < 1)
                        {
                            ShowModal(Strings.Modal_SoftwareUpdate_Unable_Title, Strings.Modal_SoftwareUpdate_Unable_Text, null, m_isDcmInteractionDone ? Strings.Buttons_OK : Strings.Buttons_Exit, null, ButtonClickModalSoftwareUpdateUnableOK);
                        }
                        else
                        {
                            this.Dispatcher.BeginInvoke(new Action(() => { CloseWindow(); }));
                            System.Diagnostics.Process.Start(filePath, "/S /AUTOSTART");
                        }
                    }
                    else
                    {
                        // Cancellation is noticed either here, on a non-final report, or as the
                        // TaskCanceledException below, and both lead to the same outcome.
                        if (m_downloadCancellationTokenSource.IsCancellationRequested)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (m_isDcmInteractionDone)
                                {
                                    HideModal();
                                    if (!m_isBasicInitializationDone)
                                    {
                                        performInitializationStageTwo();
                                    }
                                }
                                else
                                {
                                    CloseWindow();
                                }
                            }));
                        }
                    }
                }, m_downloadCancellationTokenSource.Token);
            }
            catch (TaskCanceledException)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (m_isDcmInteractionDone)
                    {
                        HideModal();
                        if (!m_isBasicInitializationDone)
                        {
                            performInitializationStageTwo();
                        }
                    }
                    else
                    {
                        CloseWindow();
                    }
                }));
            }
        }

        /// <summary>
        /// Declines the optional update. The flag check keeps stage two from running a second time.
        /// </summary>
        private void ButtonClickModalSoftwareUpdateNo(object sender, RoutedEventArgs e)
        {
            HideModal();
            if (!m_isBasicInitializationDone)
            {
                performInitializationStageTwo();
            }
        }

        /// <summary>
        /// Acknowledges that the update needs a newer DCM and continues startup if stage two has
        /// not run yet.
        /// </summary>
        private void ButtonClickModalSoftwareUpdateOk(object sender, RoutedEventArgs e)
        {
            HideModal();
            if (!m_isBasicInitializationDone)
            {
                performInitializationStageTwo();
            }
        }

        /// <summary>
        /// Goes through Close, so MainWindow_Closing still applies.
        /// </summary>
        private void ButtonClickModalSoftwareUpdateExit(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        /// <summary>
        /// Only requests cancellation. The download callback or the TaskCanceledException handler
        /// then hides the modal or closes the window.
        /// </summary>
        private void ButtonClickModalSoftwareUpdateDownloadingCancel(object sender, RoutedEventArgs e)
        {
            m_downloadCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// After a failed download, continues to stage two when the update was optional, otherwise
        /// closes the window.
        /// </summary>
        private void ButtonClickModalSoftwareUpdateUnableOK(object sender, RoutedEventArgs e)
        {
            if (m_isDcmInteractionDone)
            {
                HideModal();
                if (!m_isBasicInitializationDone)
                {
                    performInitializationStageTwo();
                }
            }
            else
            {
                CloseWindow();
            }
        }
    }
}

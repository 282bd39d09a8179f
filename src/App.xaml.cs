/*
 * Starts the application as a single instance: a named global mutex blocks a second copy, which
 * brings the first copy's window to the front and exits. The first copy registers power-mode and
 * unhandled-exception handlers and stores the last-run time in the registry. Exceptions are passed
 * to HandleError. Suspend stops capture and resume refreshes navigation, but only once the main
 * window's basic initialization is done; otherwise either event shuts the app down. The nested
 * Global class holds shared static settings.
 */
using Intel.DS.CameraCalibrator.Views.Windows;
using Microsoft.Win32;
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;
using static Intel.DS.CameraCalibrator.Utils;
using static Intel.DS.CameraCalibrator.CameraCalibratorDLL;
using static Intel.DS.CameraCalibrator.Utils.Window;
using Intel.DS.CameraCalibrator.Properties;
using System.Windows;

#pragma warning disable 1591

namespace Intel.DS.CameraCalibrator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created with initial ownership requested; when another instance already holds it, this
        /// process does not own it, so the zero-timeout WaitOne below returns false.
        /// </summary>
        static Mutex SingletonMutex = new Mutex(true, "Global\\Intel Corporation RealSense CameraCalibrator Mutex X64");

        public App()
        {
            // Force application window layout to be in landscape
            LockRotationToLandscape();

            // Singleton process: if the program is already running - shutdown the current instance and
            // bring the main window of the other instance to the front 
            if (!SingletonMutex.WaitOne(TimeSpan.Zero, true))
            {
                BringToFront(Strings.Application_Title);
                Current.Shutdown();
                // Returning here skips the handler registration and the registry write, so the
                // exiting duplicate changes no shared state.
                return;
            }

            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            InitializeComponent();

            // Save the current UTC time as the time of the last run
            Utils.Registry.SetLong(Utils.Registry.KEY_LAST_RUN, DateTime.UtcNow.Ticks);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleError((Exception)e.ExceptionObject);

            // After reporting, the thread that raised the exception is aborted.
            Thread.CurrentThread.Abort();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Exact type comparison, so subclasses of these exceptions are not matched and stay
            // unhandled.
            if ((e.Exception.GetType() == typeof(ApiException)) || (e.Exception.GetType() == typeof(UnexpectedException)) || (e.Exception.GetType() == typeof(DllNotFoundException)))
            {
                e.Handled = true;

                HandleError(e.Exception);
            }
            else if (e.Exception.GetType() == typeof(ThreadAbortException))
            {
                // Thread aborts are marked handled without being reported.
                e.Handled = true;
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    // Stopping capture before sleep needs the camera setup done; without it, the
                    // app quits rather than resuming half-initialized.
                    if (Views.Windows.MainWindow.IsBasicInitializationDone())
                    {
                        CheckForApiErrors(dsStopCapture());
                    }
                    else
                    {
                        Current.Shutdown();
                    }
                    break;

                case PowerModes.Resume:
                    if (Views.Windows.MainWindow.IsBasicInitializationDone())
                    {
                        NavigationManager.Refresh();
                    }
                    else
                    {
                        Current.Shutdown();
                    }
                    break;
            }
        }

        public class Global
        {
            public static int CameraWarmupStartTime;

            public static DSAPIVersion ActualDSAPIVersion;
            public static DSAPIVersion ExpectedDSAPIVersion;
            public const int CALIBRATION_PROGRESS_SECONDS = 5;

            public static string SupportedCameras = "R200";

            // Major.Minor.Build (without Revision)
            public static string Version { get { return string.Format("{0}.{1}.{2}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build); } }
            /// <summary>
            /// Acceptance is tied to Major.Minor.Build: a stored "1.2.3" with a running version of
            /// "1.2.4" reads as false, so each new version asks again. Setting it to false stores
            /// an empty string.
            /// </summary>
            public static bool AcceptedEULA
            {
                get
                {
                    return Version.Equals(Utils.Registry.GetString(Utils.Registry.KEY_ACCEPTED_EULA));
                }
                set
                {
                    Utils.Registry.SetString(Utils.Registry.KEY_ACCEPTED_EULA, (value ? Version : ""));
                }
            }
        }
    }
}

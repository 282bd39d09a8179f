/*
 * Provides the calibrator's shared static helpers: error logging and alerts, native API result
 * checks, display DPI scale, signed-manifest verification, control of a Windows service, window
 * helpers, machine-wide registry settings, and update checks and downloads. On failure,
 * CheckForApiErrors throws ApiException; HandleError then reads the last native status, picks the
 * alert text, logs through LogError and shows the modal. Update.CheckForUpdates fetches a signed
 * manifest, checks it with Security.VerifyAndDecode and stores it in LastUpdateData;
 * IsNewerVersionAvailable and DownloadLatestVersion read that data, so the check must finish
 * first. DcmService.SaveStopDisable keeps the service's prior state in static fields that Restore
 * later replays.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Web.Script.Serialization;

using Intel.DS.CameraCalibrator.Controls;
using Intel.DS.CameraCalibrator.Properties;
using Microsoft.Win32;

namespace Intel.DS.CameraCalibrator
{
    /// <summary>
    /// Every member of Utils itself is static, and the nested classes group the helpers by concern,
    /// so no instance is ever needed.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Saves an error message to the common error log.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorDescription"></param>
        public static void LogError(string errorCode, string errorDescription)
        {
            // timestamp
            string timestamp = DateTime.Now.ToString();

            // calibrator version
            string vadj = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // DSAPI version
            string vdll = CameraCalibratorDLL.dsGetApiVersionString();

            // firmware version
            string vfw = CameraCalibratorDLL.dsGetFirmwareVersionString();

            // Only the file work is inside the try. The version queries above are not, so an
            // exception from the native calls reaches the caller instead of being swallowed.
            try
            {
                // get error log path
                string errorLogPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Intel\RealSense\CameraCalibrator";
                // CreateDirectory creates any missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(errorLogPath);

                // The header line is written only when the log is first created. Each call then
                // appends one block that starts with a blank line.
                if (!File.Exists(errorLogPath + @"\Errors.log"))
                {
                    File.WriteAllText(errorLogPath + @"\Errors.log", Strings.Application_Title + ": " + @"Errors.log" + Environment.NewLine);
                }

                // write to log
                File.AppendAllText(errorLogPath + @"\Errors.log",
                    Environment.NewLine +
                    "Timestamp: " + timestamp + Environment.NewLine +
                    "Application Version: " + vadj + Environment.NewLine +
                    "DSAPI Version: " + vdll + Environment.NewLine +
                    "DS Firmware Version: " + vfw + Environment.NewLine +
                    "Error Code: " + errorCode + Environment.NewLine +
                    "Error Description: " + errorDescription + Environment.NewLine);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Uniformly handles exceptions by showing a modal popup alert and logging the incident.
        /// </summary>
        /// <param name="exception"></param>
        public static void HandleError(Exception exception)
        {
            // Every branch except API_DS_RECOVERY_ERROR leaves this true, so the modal offers Exit
            // and closes the window. Only the recovery error gives an OK button that refreshes
            // navigation instead.
            bool criticalError = true;

            // exception was raised by a DSAPI call,
            // check API status and handle accordingly
            string errorCode, errorDescription, errorLiteral, errorExtraText = null;
            // This compares exact types, so a subclass of ApiException falls through to the
            // unknown-error branch.
            if (exception.GetType() == typeof(ApiException))
            {
                // The status is read after the fact from the native layer, so the message reflects
                // whatever DSAPI call ran last.
                var apiStatus = CameraCalibratorDLL.getLastAPIStatus();
                // With API_DS_ERROR the more specific device status becomes the logged code. Any
                // other API status is used as the code itself.
                if (apiStatus == CameraCalibratorDLL.APIStatus.API_DS_ERROR)
                {
                    var dsStatus = CameraCalibratorDLL.getLastDSStatus();
                    errorCode = dsStatus.ToString();
                    errorDescription = CameraCalibratorDLL.getLastErrorDescriptionString();
                    switch (dsStatus)
                    {
                        // Missing hardware and hardware errors share the not-detected title and
                        // show no detail text.
                        case CameraCalibratorDLL.DSStatus.DS_HARDWARE_MISSING:
                        case CameraCalibratorDLL.DSStatus.DS_HARDWARE_ERROR:
                            {
                                errorLiteral = Strings.Modal_Errors_Camera_Not_Detected_Title;
                                errorExtraText = null;
                            }
                            break;

                        // A busy device gets the generic title, with the busy text as its detail
                        // line.
                        case CameraCalibratorDLL.DSStatus.DS_HARDWARE_IN_USE:
                            {
                                errorLiteral = Strings.Modal_Errors_Unexpected_Error_Title;
                                errorExtraText = Strings.Modal_Errors_Camera_Busy_Title;
                            }
                            break;

                        default:
                            {
                                errorLiteral = Strings.Modal_Errors_Unexpected_Error_Title;
                                // The unexpected-error text is formatted with the status name, so
                                // the user sees which code was hit.
                                errorExtraText = String.Format(Strings.Modal_Errors_Unexpected_Error_Text, errorCode);
                            }
                            break;
                    }
                }
                else
                {
                    errorCode = apiStatus.ToString();
                    errorDescription = CameraCalibratorDLL.getLastErrorDescriptionString();
                    switch (apiStatus)
                    {
                        // This is the only non-critical case. The modal gets an OK button, and
                        // dismissing it refreshes the current page instead of exiting.
                        case CameraCalibratorDLL.APIStatus.API_DS_RECOVERY_ERROR:
                            {
                                criticalError = false;
                                errorLiteral = Strings.Modal_Errors_Missing_Recovery_Title;
                                errorExtraText = Strings.Modal_Errors_Missing_Recovery_Text;
                            }
                            break;

                        case CameraCalibratorDLL.APIStatus.API_DLL_ERROR:
                            {
                                errorLiteral = Strings.Modal_Errors_Missing_Dependencies_Title;
                                // A missing DLL reports "found none". The version-mismatch case
                                // below reports the version that was actually loaded.
                                errorExtraText = String.Format(Strings.Modal_Errors_Missing_Dependencies_Short_Text, CameraCalibratorDLL.CAMERA_CALIBRATOR_DSAPI_DLL_NAME) + Environment.NewLine + "[expected v" + App.Global.ExpectedDSAPIVersion.ToString() + ", found none]";
                            }
                            break;

                        case CameraCalibratorDLL.APIStatus.API_DLL_VERSION_ERROR:
                            {
                                errorLiteral = Strings.Modal_Errors_Missing_Dependencies_Title;
                                errorExtraText = String.Format(Strings.Modal_Errors_Missing_Dependencies_Text, CameraCalibratorDLL.CAMERA_CALIBRATOR_DSAPI_DLL_NAME) + Environment.NewLine + "[expected v" + App.Global.ExpectedDSAPIVersion.ToString() + ", found v" + App.Global.ActualDSAPIVersion.ToString() + "]";
                            }
                            break;

                        default:
                            {
                                errorLiteral = Strings.Modal_Errors_Unexpected_Error_Title;
                                errorExtraText = String.Format(Strings.Modal_Errors_Unexpected_Error_Text, errorCode);
                            }
                            break;
                    }
                }
            }
            // exception was raised by a DLL import
            else if (exception.GetType() == typeof(DllNotFoundException))
            {
                // This is raised when a P/Invoke target cannot be loaded. The log keeps the type,
                // message and stack trace, and the modal names the calibrator DLL rather than the
                // DSAPI DLL.
                errorCode = "DLL_NOT_FOUND_ERROR";
                errorDescription = exception.GetType().ToString() + ": " + exception.Message + Environment.NewLine + exception.StackTrace;
                errorLiteral = Strings.Modal_Errors_Missing_Dependencies_Title;
                errorExtraText = String.Format(Strings.Modal_Errors_Missing_Dependencies_Text, CameraCalibratorDLL.CAMERA_CALIBRATOR_DLL_NAME);
            }
            // unknown error class
            else
            {
                // Any other exception type lands here, with the same description format as above,
                // so the log always keeps the stack trace.
                errorCode = "UNKNOWN_ERROR";
                errorDescription = exception.GetType().ToString() + ": " + exception.Message + Environment.NewLine + exception.StackTrace;
                errorLiteral = Strings.Modal_Errors_Unexpected_Error_Title;
                errorExtraText = String.Format(Strings.Modal_Errors_Unexpected_Error_Text, errorCode);
            }

            // save event to log
            LogError(errorCode, errorDescription);

            // hide progress bar
            Foundation.HideProgress();

            // show modal popup
            Foundation.ShowModal(
                errorLiteral,
                errorExtraText,
                criticalError ? Strings.Buttons_Exit : Strings.Buttons_OK,
                null,
                criticalError
                    ? (sender, e) =>
                    {
                        // Exit confirmation is switched off before CloseWindow is called, so the
                        // close is not met by that confirmation.
                        Foundation.EnableExitConfirmation(false);
                        Foundation.CloseWindow();
                    }
                    : (RoutedEventHandler)((sender, e) => { NavigationManager.Refresh(); }),
                null);
        }


        /// <summary>
        /// Utility function to check the return value of a DSAPI call and throw an exception if necessary.
        /// </summary>
        /// <param name="apiResult"></param>
        /// <returns></returns>
        public static bool CheckForApiErrors(bool apiResult)
        {
            // False marks a failed call. True is returned unchanged, so calls can be wrapped
            // inline, as in if (Utils.CheckForApiErrors(call())).
            if (apiResult == false)
            {
                // This is the dispatcher of the application's UI thread, and it is compared
                // against the calling thread.
                var dispatcher = System.Windows.Application.Current.Dispatcher;
                if (!Thread.CurrentThread.Equals(dispatcher.Thread))
                {
                    // On a worker thread the exception is queued to be thrown on the UI thread.
                    // BeginInvoke returns at once, so the worker carries on to the abort below.
                    dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                    {
                        throw new ApiException();
                    }));
                }
                else
                {
                    // On the UI thread the exception is thrown directly, and nothing after it
                    // runs.
                    throw new ApiException();
                }
                
                // Only worker threads get here. Aborting the current thread raises an exception,
                // so the worker does not keep going after a failed call. In practice the return
                // below is reached only with true.
                if (!Thread.CurrentThread.Equals(dispatcher.Thread))
                {
                    Thread.CurrentThread.Abort();
                }
            }
            return apiResult;
        }

        /// <summary>
        /// Calculates current display Dots Per Inch scaling factor in relation to 96 DPI.
        /// </summary>
        /// <returns></returns>
        public static double GetDPIScale()
        {
            // 96 DPI is the 100% baseline. For example, DpiX 144 gives 1.5 and DpiX 120 gives
            // 1.25.
            double dpi = 96;

            // A throwaway 1×1 bitmap is the cheapest way to get a GDI+ Graphics, and its DpiX is
            // taken as the display's horizontal DPI.
            var dpiBitmap = new System.Drawing.Bitmap(1, 1);
            var dpiTest = System.Drawing.Graphics.FromImage(dpiBitmap);
            try
            {
                dpi = dpiTest.DpiX;
            }
            finally
            {
                // Both objects hold GDI+ handles. They are released in finally even if reading
                // DpiX throws, and in that case the exception still reaches the caller.
                dpiTest.Dispose();
                dpiBitmap.Dispose();
            }

            return dpi / 96;
        }

        /// <summary>
        /// Accepts a CMS-signed blob only when the signature checks out and the signer's subject
        /// matches one fixed name.
        /// </summary>
        public class Security
        {
            /// <summary>
            /// This is compared by exact string equality against the first signer certificate's
            /// subject distinguished name.
            /// </summary>
            private static string INTEL_SUBJECT_NAME = "CN=Intel(R) Software Development Products, O=Intel Corporation, L=Sample Town, S=CA, C=US";

            /// <summary>
            /// Checks if the message contains a valid signature
            /// and verifies that the signer is the expected publisher.
            /// </summary>
            /// <param name="message"></param>
            /// <returns>The message contents if the signature is valid; otherwise <c>null</c>.</returns>
            public static string VerifyAndDecode(byte[] message)
            {
                string json = null;

                try
                {
                    // SignedCms parses PKCS#7/CMS data. Decode throws on malformed input, and the
                    // catch below turns that into a null result.
                    var signedCms = new SignedCms();
                    signedCms.Decode(message);

                    // Passing false verifies the signature and also validates the signer
                    // certificate's chain. A failure throws and yields null.
                    signedCms.CheckSignature(false);

                    // check that the signer is the expected publisher
                    if (signedCms.SignerInfos[0].Certificate.SubjectName.Name.Equals(INTEL_SUBJECT_NAME))
                    {
                        // Only the first signer is checked, and with no signers the indexing
                        // throws and gives null. The signed payload is decoded as UTF-8 text.
                        json = Encoding.UTF8.GetString(signedCms.ContentInfo.Content);
                    }
                }
                catch (Exception) { }

                // The result is null for every failure: bad encoding, an invalid signature or
                // chain, or a different signer.
                return json;
            }
        }

        /// <summary>
        /// Stops and disables the service named by DCM_SERVICE_NAME while recording how it was set
        /// up, and later puts back that recorded state. The ServiceController class handles status,
        /// and the SCM P/Invoke calls handle the start type.
        /// </summary>
        public class DcmService 
        {
            const string DCM_SERVICE_NAME = "RealSenseDCMR200";
            /// <summary>
            /// This limits each WaitForStatus call. Past it, WaitForStatus throws
            /// System.ServiceProcess.TimeoutException.
            /// </summary>
            const int TIMEOUT_SECONDS = 30;

            /// <summary>
            /// These values are the Win32 SCM start-type codes, so they cast directly to and from
            /// dwStartType.
            /// </summary>
            private enum StartupTypeOptions : uint
            {
                BootStart = 0, SystemStart = 1, Automatic = 2, Manual = 3, Disabled = 4,
            }

            /// <summary>
            /// Sequential layout mirrors QUERY_SERVICE_CONFIG. The string fields are IntPtr because
            /// they point into the same buffer that QueryServiceConfig fills.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct QueryServiceConfigStruct 
            {
                public uint dwServiceType;
                public uint dwStartType;
                public uint dwErrorControl;
                public IntPtr lpBinaryPathName;
                public IntPtr lpLoadOrderGroup;
                public uint dwTagId;
                public IntPtr lpDependencies;
                public IntPtr lpServiceStartName;
                public IntPtr lpDisplayName;
            }

            /// <summary>
            /// These defaults apply if SaveStopDisable never ran. Restore would then set the start
            /// type to Automatic and start the service if it is not running.
            /// </summary>
            private static ServiceControllerStatus s_previousServiceStatus = ServiceControllerStatus.Running;
            private static StartupTypeOptions s_previousStartupType = StartupTypeOptions.Automatic;
            /// <summary>
            /// Win32 error codes. Either one on OpenService means there is no service to change,
            /// which callers count as success.
            /// </summary>
            private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
            private const int ERROR_INVALID_NAME = 123;
            private const uint SC_MANAGER_CONNECT = 0x1;
            private const uint SERVICE_QUERY_CONFIG = 0x1;
            private const uint SERVICE_CHANGE_CONFIG = 0x2;
            /// <summary>
            /// Passing this for a ChangeServiceConfig field leaves that setting as it is.
            /// </summary>
            private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;


            /// <summary>
            /// SetLastError=true makes Marshal.GetLastWin32Error meaningful after a failed
            /// OpenService.
            /// </summary>
            [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError=true)]
            static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

            [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError=true)]
            static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

            [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError=true)]
            static extern int QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, int cbBufSize, ref int pcbBytesNeeded);

            /// <summary>
            /// Null strings and IntPtr.Zero tell ChangeServiceConfig to leave those settings
            /// unchanged.
            /// </summary>
            [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError=true)]
            static extern int ChangeServiceConfig(IntPtr hService, uint nServiceType, 
                uint nStartType, uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, 
                [In] char[] lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

            [DllImport("advapi32.dll")]
            static extern int CloseServiceHandle(IntPtr hSCObject);


            /// <summary>
            /// Returns Automatic whenever anything fails: opening the SCM, opening the service, or
            /// querying its config.
            /// </summary>
            static private StartupTypeOptions GetServiceStartType(string serviceName)
            {
                StartupTypeOptions sto = StartupTypeOptions.Automatic;
                IntPtr sc_manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);

                if (sc_manager != IntPtr.Zero)
                {
                    // The open requests both query and change rights, so it fails, and Automatic
                    // is returned, unless the caller holds both.
                    IntPtr svc = OpenService(sc_manager, serviceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                    if (svc != IntPtr.Zero)
                    {
                        IntPtr ptr = IntPtr.Zero;
                        try
                        {
                            int bytesNeeded = 0;
                            QueryServiceConfigStruct qsc = new QueryServiceConfigStruct();

                            // The first call uses a zero-size buffer. It fails, but reports in
                            // bytesNeeded how much the config plus its strings require.
                            ptr = Marshal.AllocCoTaskMem(0);
                            QueryServiceConfig(svc, ptr, 0, ref bytesNeeded);
                            if (bytesNeeded > 0)
                            {
                                // The buffer is replaced with one of the reported size, and the
                                // second call fills it. A nonzero result means success.
                                Marshal.FreeCoTaskMem(ptr);
                                ptr = Marshal.AllocCoTaskMem(bytesNeeded);
                                int result = QueryServiceConfig(svc, ptr, bytesNeeded, ref bytesNeeded);
                                if (result != 0)
                                {
                                    qsc.lpBinaryPathName = IntPtr.Zero;
                                    qsc.lpDependencies = IntPtr.Zero;
                                    qsc.lpDisplayName = IntPtr.Zero;
                                    qsc.lpLoadOrderGroup = IntPtr.Zero;
                                    qsc.lpServiceStartName = IntPtr.Zero;

                                    // PtrToStructure copies the fixed fields out of the buffer.
                                    // The string pointers still point into ptr and are not valid
                                    // once it is freed, and only dwStartType is used.
                                    qsc = (QueryServiceConfigStruct)Marshal.PtrToStructure(ptr, qsc.GetType());
                                    sto = (StartupTypeOptions)qsc.dwStartType;
                                }
                            }
                        }
                        catch (Exception) {}
                        // The buffer and both handles are released even when an exception was
                        // swallowed. The service handle is closed before the manager handle.
                        if (ptr != IntPtr.Zero)
                        {
                            Marshal.FreeCoTaskMem(ptr);
                        }
                        CloseServiceHandle(svc);
                    }
                    CloseServiceHandle(sc_manager);
                }

                return sto;
            }


            /// <summary>
            /// Returns true on success, and also when the service does not exist or the name is
            /// invalid, since there is nothing to change. It returns false if the SCM cannot be
            /// opened, the service open fails for another reason, or the change call fails.
            /// </summary>
            static private bool ChangeServiceStartType(string serviceName, StartupTypeOptions startType)
            {
                bool isChanged = false;

                IntPtr sc_manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (sc_manager != IntPtr.Zero)
                {
                    IntPtr svc = OpenService(sc_manager, serviceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                    if (svc != IntPtr.Zero)
                    {
                        // Only the start type changes, every other setting is passed as no-change.
                        // A nonzero return means success.
                        isChanged = ChangeServiceConfig(svc, 
                            SERVICE_NO_CHANGE, (uint)startType, SERVICE_NO_CHANGE, 
                            null, null, IntPtr.Zero, null, null, null, null) != 0;
                        CloseServiceHandle(svc);
                    }
                    else
                    {
                        // The error is read immediately after OpenService, before any other
                        // P/Invoke call can overwrite it.
                        int gleResult = Marshal.GetLastWin32Error();
                        if (gleResult == ERROR_SERVICE_DOES_NOT_EXIST || gleResult == ERROR_INVALID_NAME)
                        {
                            isChanged = true;
                        }
                    }
                    CloseServiceHandle(sc_manager);
                }

                return isChanged;
            }

            /// <summary>
            /// Reapplies the saved start type, then drives the service back to its saved status.
            /// The result is true only if both steps succeed, or if the service is missing.
            /// </summary>
            static public bool Restore()
            {
                bool isRestored = false;

                // The start type is restored first. SaveStopDisable set Disabled, and a disabled
                // service cannot be started.
                isRestored = ChangeServiceStartType(DCM_SERVICE_NAME, s_previousStartupType);

                ServiceController sc = new ServiceController(DCM_SERVICE_NAME);
                try
                {
                    // Reading Status on a missing service throws InvalidOperationException
                    // wrapping Win32 error 1060. The filtered catch below handles that case.
                    if (sc.Status == s_previousServiceStatus)
                    {
                        isRestored &= true; // no change
                    }
                    else
                    {
                        TimeSpan ts = TimeSpan.FromSeconds(TIMEOUT_SECONDS);
                        // Each pending state is mapped to the command that leads toward it. For
                        // example, a saved StartPending issues Start.
                        switch (s_previousServiceStatus)
                        {
                            case ServiceControllerStatus.Paused:
                            case ServiceControllerStatus.PausePending:
                                sc.Pause();
                                break;

                            case ServiceControllerStatus.Running:
                            case ServiceControllerStatus.StartPending:
                            case ServiceControllerStatus.ContinuePending:
                                sc.Start();
                                break;

                            case ServiceControllerStatus.Stopped:
                            case ServiceControllerStatus.StopPending:
                                sc.Stop();
                                break;
                        }
                        // The wait targets the saved status itself. A timeout or a failed command
                        // throws into the catch-all, leaving isRestored with the start-type
                        // result.
                        sc.WaitForStatus(s_previousServiceStatus, ts);
                        isRestored &= sc.Status == s_previousServiceStatus;
                    }
                }
                catch (System.InvalidOperationException e) when ((e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == ERROR_SERVICE_DOES_NOT_EXIST)
                {
                    // A missing service counts as restored, because there was nothing to put back.
                    isRestored = true; // no service installed, no change required
                }
                catch (Exception) { }
                sc.Close();

                return isRestored;
            }

            /// <summary>
            /// Records the current start type and status, stops the service, and only then disables
            /// it. It returns true when all of that succeeded or no service is installed.
            /// </summary>
            static public bool SaveStopDisable()
            {
                bool isSaved = false;

                // The state is recorded before any change. A second call before Restore would
                // record Stopped and Disabled and overwrite the original values.
                s_previousStartupType = GetServiceStartType(DCM_SERVICE_NAME);
                // Running is set first, so a missing service or a failed Status read leaves
                // Running as the saved status.
                s_previousServiceStatus = ServiceControllerStatus.Running;

                ServiceController sc = new ServiceController(DCM_SERVICE_NAME);
                try
                {
                    s_previousServiceStatus = sc.Status;
                    // A service that is already stopped needs no stop. The start type is still set
                    // to Disabled below.
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        isSaved = true; // no change
                    }
                    else
                    {
                        TimeSpan ts = TimeSpan.FromSeconds(TIMEOUT_SECONDS);
                        // If Stop throws, or the wait times out, the catch-all leaves isSaved
                        // false, and the disable step is skipped.
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, ts);
                        isSaved = sc.Status == ServiceControllerStatus.Stopped;
                    }
                }
                catch (System.InvalidOperationException e) when ((e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == ERROR_SERVICE_DOES_NOT_EXIST)
                {
                    isSaved = true; // no service installed, no change required
                }
                catch (Exception) { }
                sc.Close();

                // The service is disabled only after a successful stop, or when no service exists.
                // A failed stop therefore leaves the start type untouched.
                if (isSaved)
                {
                    isSaved &= ChangeServiceStartType(DCM_SERVICE_NAME, StartupTypeOptions.Disabled);
                }

                return isSaved;
            }
        }

        /// <summary>
        /// Thin wrappers over user32 for raising a window by title and fixing display rotation.
        /// </summary>
        public class Window
        {
            /// <summary>
            /// These are the Win32 values ORIENTATION_PREFERENCE_LANDSCAPE and SW_SHOWMAXIMIZED.
            /// </summary>
            const int ORIENTATION_PREFERENCE_LANDSCAPE = 0x1;
            const int SW_SHOWMAXIMIZED = 3;
            
            [DllImport("user32.dll")]
            static extern bool SetDisplayAutoRotationPreferences(int pref);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

            [DllImport("user32.dll")]
            static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            [DllImport("user32.dll")]
            static extern bool SetForegroundWindow(IntPtr hWnd);

            public static void BringToFront(string windowName)
            {
                // A null class name makes FindWindow match a top-level window by exact title only.
                // If none is found, nothing happens.
                IntPtr hWnd = FindWindow(null, windowName);
                if (hWnd != IntPtr.Zero)
                {
                    // The window is maximized first and then brought to the foreground. The return
                    // values of both calls are ignored.
                    ShowWindow(hWnd, SW_SHOWMAXIMIZED);
                    SetForegroundWindow(hWnd);
                }
            }

            public static void LockRotationToLandscape()
            {
                // This sets the auto-rotation preference for the calling process. The return value
                // is ignored.
                SetDisplayAutoRotationPreferences(ORIENTATION_PREFERENCE_LANDSCAPE);
            }
        }

        /// <summary>
        /// Reads and writes named values under one HKEY_LOCAL_MACHINE subkey. Every registry
        /// exception is swallowed, so a failed write is silent and a failed read returns the
        /// default.
        /// </summary>
        public class Registry
        {
            const string PATH = @"Software\Intel\RealSense\CameraCalibrator";

            public const string KEY_INSTALLED_EXECUTABLE = "InstalledExecutable";
            public const string KEY_INSTALLED_VERSION = "InstalledVersion";
            public const string KEY_LAST_RUN = "LastRun";
            public const string KEY_LAST_CALIBRATION = "LastCalibration";
            public const string KEY_ACCEPTED_EULA = "AcceptedEULA";

            /// <summary>
            /// Strings are stored as REG_SZ and read back through GetString.
            /// </summary>
            public static void SetString(string key, string value)
            {
                Set(key, value, RegistryValueKind.String);
            }

            /// <summary>
            /// Values are stored as QWORD, so Get returns a boxed long that GetLong can unbox.
            /// </summary>
            public static void SetLong(string key, long value)
            {
                Set(key, value, RegistryValueKind.QWord);
            }

            private static void Set(string key, object value, RegistryValueKind kind)
            {
                try
                {
                    // CreateSubKey opens the key for writing, or creates it. Without rights on
                    // HKLM it throws, and the catch discards the write.
                    using (var regkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(PATH))
                    {
                        if (regkey != null)
                        {
                            regkey.SetValue(key, value, kind);
                        }
                    }
                }
                catch (Exception) { }
            }

            public static string GetString(string key)
            {
                // A missing value gives null. A stored value that is not a string throws
                // InvalidCastException here, outside Get's catch.
                return (string)Get(key, null);
            }

            public static long GetLong(string key)
            {
                // A missing key or value returns 0. A QWORD unboxes to long, but a DWORD would box
                // an int, and the unbox would throw.
                object value = Get(key, null);
                if (value != null)
                {
                    return (long)value;
                }
                return 0;
            }

            private static object Get(string key, object defaultValue)
            {
                object value = defaultValue;
                try
                {
                    // OpenSubKey opens the key read-only and returns null when the key is missing,
                    // so the default is kept.
                    using (var regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PATH))
                    {
                        if (regkey != null)
                        {
                            value = regkey.GetValue(key, defaultValue);
                        }
                    }
                }
                catch (Exception) { }
                return value;
            }
        }

        /// <summary>
        /// Checks a signed version manifest and downloads the newer installer. CheckForUpdates must
        /// complete first, because the other two methods read LastUpdateData.
        /// </summary>
        public class Update
        {
            /// <summary>
            /// The response body is a CMS-signed blob, and its content is JSON for UpdateData.
            /// </summary>
            const string UPDATE_URI = "https://updates.example/24959/eng/Version.json.signed";
            const int TIMEOUT_SECONDS = 30;

            /// <summary>
            /// JavaScriptSerializer fills these fields by matching JSON property names. version
            /// holds three parts, dsapi holds four, and url is the installer that
            /// DownloadLatestVersion fetches.
            /// </summary>
            public class UpdateData
            {
                public string version = "";
                public string dsapi = "";
                public string url = "";
                public string url32 = "";
            }

            public enum UpdateAvailable { No, Yes, YesButDcmIsOld };

            /// <summary>
            /// This holds the last verified manifest, or null when the last check failed or has not
            /// run.
            /// </summary>
            public static UpdateData LastUpdateData
            {
                get;
                set;
            }

            public static async Task CheckForUpdates()
            {
                // It is cleared first, so a failed check leaves null rather than stale data from
                // an earlier check.
                LastUpdateData = null;
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(TIMEOUT_SECONDS);
                    try
                    {
                        var response = await client.GetAsync(UPDATE_URI);
                        if (response.IsSuccessStatusCode)
                        {
                            var message = await response.Content.ReadAsByteArrayAsync();
                            // Only content whose signature and signer pass is parsed. Anything
                            // else leaves LastUpdateData null.
                            var json = Security.VerifyAndDecode(message);
                            if (json != null)
                            {
                                var serializer = new JavaScriptSerializer();
                                // A parse failure is swallowed by the catch below, and
                                // LastUpdateData stays null.
                                LastUpdateData = serializer.Deserialize<UpdateData>(json);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }

            /// <summary>
            /// Returns Yes only when the manifest's calibrator version is newer and its dsapi
            /// exactly equals the loaded DSAPI version. It returns YesButDcmIsOld when the
            /// calibrator is newer and the manifest's dsapi is newer than the loaded one, and No
            /// otherwise.
            /// </summary>
            public static UpdateAvailable IsNewerVersionAvailable()
            {
                bool isCalibratorUpdateAvailable = false;
                bool isDSAPIVersionMatching = false;
                bool isDcmUpdateAvailable = false;

                if (LastUpdateData != null && LastUpdateData.version != null && LastUpdateData.dsapi != null)
                {
                    // A version without exactly three dotted parts, such as "2.1", never counts as
                    // an update.
                    var vadjsplits = LastUpdateData.version.Split(new char[] { '.' });
                    if (vadjsplits != null && vadjsplits.Length == 3)
                    {
                        var vadj = Assembly.GetExecutingAssembly().GetName().Version;
                        // A null assembly version compares as 0.0.0. The assembly's revision
                        // number is ignored.
                        int major = vadj == null ? 0 : vadj.Major;
                        int minor = vadj == null ? 0 : vadj.Minor;
                        int build = vadj == null ? 0 : vadj.Build;
                        try
                        {
                            int updateMajor = Int32.Parse(vadjsplits[0]);
                            int updateMinor = Int32.Parse(vadjsplits[1]);
                            int updateBuild = Int32.Parse(vadjsplits[2]);

                            // Parts are compared in order major, minor, build. For example,
                            // running 2.1.5 against "2.1.7" finds an update, while "2.0.9" does
                            // not, even though 9 > 5.
                            if (updateMajor > major)
                            {
                                isCalibratorUpdateAvailable = true;
                            }
                            else if (updateMajor == major)
                            {
                                if (updateMinor > minor)
                                {
                                    isCalibratorUpdateAvailable = true;
                                }
                                else if (updateMinor == minor)
                                {
                                    if (updateBuild > build)
                                    {
                                        isCalibratorUpdateAvailable = true;
                                    }
                                }
                            }
                        }
                        catch (Exception) {}
                    }

                    // The dsapi string must have exactly four parts, major.minor.patch.build,
                    // matching the fields of ActualDSAPIVersion.
                    var vdllsplits = LastUpdateData.dsapi.Split(new char[] { '.' });
                    if (vdllsplits != null && vdllsplits.Length == 4)
                    {
                        try
                        {
                            uint updateMajor = UInt32.Parse(vdllsplits[0]);
                            uint updateMinor = UInt32.Parse(vdllsplits[1]);
                            uint updatePatch = UInt32.Parse(vdllsplits[2]);
                            uint updateBuild = UInt32.Parse(vdllsplits[3]);

                            isDSAPIVersionMatching =
                                updateMajor == App.Global.ActualDSAPIVersion.major &&
                                updateMinor == App.Global.ActualDSAPIVersion.minor &&
                                updatePatch == App.Global.ActualDSAPIVersion.patch &&
                                updateBuild == App.Global.ActualDSAPIVersion.build;

                            if (!isDSAPIVersionMatching)
                            {
                                if (updateMajor > App.Global.ActualDSAPIVersion.major)
                                {
                                    isDcmUpdateAvailable = true;
                                }
                                else if (updateMajor == App.Global.ActualDSAPIVersion.major)
                                {
                                    if (updateMinor > App.Global.ActualDSAPIVersion.minor)
                                    {
                                        isDcmUpdateAvailable = true;
                                    }
                                    else if (updateMinor == App.Global.ActualDSAPIVersion.minor)
                                    {
                                        if (updatePatch > App.Global.ActualDSAPIVersion.patch)
                                        {
                                            isDcmUpdateAvailable = true;
                                        }
                                        else if (updatePatch == App.Global.ActualDSAPIVersion.patch)
                                        {
                                            if (updateBuild > App.Global.ActualDSAPIVersion.build)
                                            {
                                                isDcmUpdateAvailable = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception) {}
                    }
                }

                if (isCalibratorUpdateAvailable)
                {
                    if (isDSAPIVersionMatching)
                    {
                        return UpdateAvailable.Yes;
                    }
                    if (isDcmUpdateAvailable)
                    {
                        return UpdateAvailable.YesButDcmIsOld;
                    }
                    // A newer calibrator whose manifest dsapi is older than the loaded one, or
                    // cannot be parsed, still yields No.
                    return UpdateAvailable.No;
                }
                return UpdateAvailable.No;
            }

            /// <summary>
            /// Reports progress through the delegate as (fraction 0..1, done, file path). The path
            /// is null on failure or cancellation, and reports during the copy come from a worker
            /// thread.
            /// </summary>
            public static async Task DownloadLatestVersion(Action<double, bool, string> downloadProgressDelegate, CancellationToken cancellationToken)
            {
                if (LastUpdateData != null)
                {
                    // The Uri is built before the try, so a null or malformed url throws to the
                    // caller instead of being reported through the delegate.
                    var downloadUri = new Uri(LastUpdateData.url);
                    try
                    {
                        // The file takes the last segment of the URL path as its name and is saved
                        // in the same per-user folder as Errors.log.
                        var filename = System.IO.Path.GetFileName(downloadUri.LocalPath);
                        var filepath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Intel\RealSense\CameraCalibrator";
                        Directory.CreateDirectory(filepath);
                        filepath = filepath + @"\" + filename;

                        // get size & download stream
                        var client = new HttpClient();
                        client.Timeout = TimeSpan.FromSeconds(TIMEOUT_SECONDS);
                        long fileSize = 0;
                        double progress = 0;
                        bool done = false;

                        // A HEAD request learns the size. A missing Content-Length gives 0, which
                        // selects the branch below that has no incremental progress.
                        await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, downloadUri)).ContinueWith((taskResponse) =>
                        {
                            HttpResponseMessage response = taskResponse.Result;
                            fileSize = response.Content.Headers.ContentLength.HasValue ? response.Content.Headers.ContentLength.Value : 0;
                        }, cancellationToken);

                        // The continuation only starts the copy task and returns. The awaited
                        // task, and so this method's Task, completes before the download does, so
                        // completion is signalled only through the delegate.
                        await client.GetStreamAsync(downloadUri).ContinueWith((taskStream) =>
                        {
                            Stream stream = taskStream.Result;
                            Task.Factory.StartNew(() =>
                            {
                                // The copy thread is marked background, so it does not keep the
                                // process alive on exit.
                                Thread.CurrentThread.IsBackground = true;
                                using (var fileStream = new FileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    try 
                                    {
                                        if (fileSize > 0)
                                        {
                                            // The copy runs asynchronously while this loop polls
                                            // every 30 ms. For example, 1,048,576 of 4,194,304
                                            // bytes written gives 0.25, and the first report is
                                            // always 0.
                                            var copy = stream.CopyToAsync(fileStream, 4096, cancellationToken);
                                            while (!done && !cancellationToken.IsCancellationRequested)
                                            {
                                                downloadProgressDelegate(progress, done, filepath);
                                                Thread.Sleep(30);
                                                // The fraction is taken after the sleep and reported
                                                // on the next pass. The loop also ends on
                                                // cancellation.
                                                progress = (double)fileStream.Position / fileSize;                                        
                                                done = copy.IsCompleted;                                        
                                            }
                                        }
                                        else // no size remote hence no incremental copy status
                                        {
                                            // Without a known size, a fixed 0.9 is reported once,
                                            // and then the copy blocks until the stream ends.
                                            downloadProgressDelegate(0.9, false, filepath);
                                            stream.CopyTo(fileStream);
                                            progress = 1;
                                            done = true;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // Any copy failure becomes a finished download at progress
                                        // 0, so the partial file is deleted below.
                                        progress = 0;
                                        done = true;
                                    }
                                }

                                // A cancelled download, or one that ended below 1, is discarded.
                                // For example, stopping at 3 MB of a 4 MB Content-Length gives
                                // 0.75, so the file is deleted and a null path is reported.
                                if (cancellationToken.IsCancellationRequested || (progress < 1 && done))
                                {
                                    if (File.Exists(filepath))
                                    {
                                        File.Delete(filepath);
                                    }
                                    filepath = null;
                                }
                                // sends 1 or multiple (if cancelled)
                                downloadProgressDelegate(progress, done, filepath);
                            }, cancellationToken);
                        }, cancellationToken);
                    }
                    catch (Exception)
                    {
                        // HEAD and GET failures are rethrown through Result inside the
                        // continuations and end up here, as does cancellation before a
                        // continuation ran. All of them are reported as finished with a null path.
                        downloadProgressDelegate(0, true, null);
                    }
                }
                else
                {
                    // Without a manifest from CheckForUpdates there is no URL, so failure is
                    // reported at once.
                    downloadProgressDelegate(0, true, null);
                }
            }
        }
    }
};

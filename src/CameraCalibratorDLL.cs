using System;
using System.Linq;
using System.Runtime.ExceptionServices;              // For HandleProcessCorruptedStateExceptions
using System.Runtime.InteropServices;                // For DllImport
using System.Windows;

namespace Intel.DS.CameraCalibrator
{
    /** A C# wrapper for the Depth Sensing C++ API. Functions tagged
      * with HandleProcessCorruptedStateExceptions will protect the
      * calling code from a crash in the called code by throwing
      * an AccessViolationException for the caller to catch. */
    public class CameraCalibratorDLL
    {
        /// <summary>
        /// Raw P/Invoke layer. Every entry point uses Cdecl, so changing the calling convention
        /// here must match the native exports or the stack is corrupted on return. Callers outside
        /// this file go through the outer static methods, which add the access-violation guard.
        /// </summary>
        internal class Wrapper
        {
            // Import the main V5 API from CameraCalibrator.dll.
            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool checkDsApiDll(out DSAPIVersion expectedVersion, out DSAPIVersion actualVersion);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern APIStatus getLastAPIStatus();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern DSStatus getLastDSStatus();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                private static extern IntPtr getLastErrorDescription();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                private static extern IntPtr dsGetApiVersion();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                private static extern IntPtr dsGetFirmwareVersion();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsInit();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsDestroy();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsIsInitialized();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsIsCapturing();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsStartCapture(bool useThird);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsStopCapture();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsInitDynamicCalibration();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsDoDynamicCalibration(out bool done, out bool calibrationNeeded);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsApplyDynamicCalibration();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsApplyFactoryCalibration();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dsGetImageSize(out SIZE imageSize);

            // Import the main V5 graphics API from CameraCalibrator.dll.
            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxInit();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxDestroy();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxSetSize(uint width, uint height);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxSetAlpha(bool useAlpha);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxSetMSAASamples(uint numSamples);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxSetAdapter(POINT screenSpacePoint);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxGetBackBuffer(out IntPtr surface);

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxRender();

            [DllImport(CAMERA_CALIBRATOR_DLL_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern bool dxUpdateTextureWithDsImage();

            // Manually marshal each returned string by pointer.
            public static string getLastErrorDescriptionString()
            {
                try
                {
                    // The native side hands back a char pointer, so it is read as ANSI even though
                    // CharSet is Unicode; CharSet only affects string parameters marshaled by the
                    // runtime, not a returned IntPtr. The memory stays owned by the native library
                    // and is not freed here. A null pointer gives null, not an empty string.
                    return Marshal.PtrToStringAnsi(getLastErrorDescription());
                }
                catch (Exception)
                {
                    // Any managed exception while copying the string becomes an empty string, so
                    // callers never see an exception from this helper.
                    return "";
                }
            }

            public static string dsGetApiVersionString()
            {
                try
                {
                    // Same rule as the error description: ANSI read of a native-owned pointer,
                    // null pointer yields null.
                    return Marshal.PtrToStringAnsi(dsGetApiVersion());
                }
                catch (Exception)
                {
                    return "";
                }
            }

            public static string dsGetFirmwareVersionString()
            {
                try
                {
                    // Same rule as the error description: ANSI read of a native-owned pointer,
                    // null pointer yields null.
                    return Marshal.PtrToStringAnsi(dsGetFirmwareVersion());
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        /** Constants. */
        public const string CAMERA_CALIBRATOR_DLL_NAME = "CameraCalibrator.dll";
        /// <summary>
        /// Only the native calibrator library is imported directly; this second name is not used by
        /// any DllImport in this class.
        /// </summary>
        public const string CAMERA_CALIBRATOR_DSAPI_DLL_NAME = "DSAPI.dll";

        /** Enum mapping for C++ corresponding API error definitions. */
        public enum APIStatus
        {
            /// <summary>
            /// Values must stay in the same order as the native enum, since the numeric value
            /// crosses the boundary unchanged. Members after the first count up from zero, so
            /// inserting one shifts every later value.
            /// </summary>
            API_NO_ERROR = 0,
            API_ERROR,
            API_NULL_ERROR,
            API_ASSERT_ERROR,
            API_MEMORY_ERROR,
            API_DS_ERROR,
            API_DS_RECOVERY_ERROR,
            API_DX_ERROR,
            API_DLL_ERROR,
            API_DLL_VERSION_ERROR,
            API_UNKNOWN_ERROR,
            /// <summary>
            /// Produced by the wrapper itself when the native status call crashes; it is never
            /// expected from the native side.
            /// </summary>
            API_ACCESSVIOLATION_ERROR
        };

        /** Enum mapping for C++ corresponding API error definitions. */
        public enum DSStatus
        {
            /// <summary>
            /// Order must match the native enum exactly, since values are implicit and assigned by
            /// position.
            /// </summary>
            DS_NO_ERROR = 0,
            DS_FAILURE,
            DS_INVALID_CALL,
            DS_INVALID_ARG,
            DS_INVALID_CALIBRATION,
            DS_HARDWARE_MISSING,
            DS_HARDWARE_ERROR,
            DS_HARDWARE_IN_USE,
            DS_FILE_ERROR,
            DS_MEMORY_ERROR,
            DS_UNSUPPORTED_CONFIG,
            DS_FIRMWARE_OUT_OF_DATE,
            /// <summary>
            /// Produced by the wrapper itself when the native status call crashes.
            /// </summary>
            DS_ACCESSVIOLATION_ERROR
        };

        /** Define POINT struct for mapping. */
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
          public int x;
          public int y;

          public POINT(Point p)
          {
             // The cast truncates toward zero, so 10.9 becomes 10 and -0.5 becomes 0.
             x = (int)p.X;
             y = (int)p.Y;
          }
        };

        /** Define SIZE struct for mapping. */
        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
          public uint width;
          public uint height;

          public SIZE(Size s)
          {
             // The cast truncates fractions, so a width of 640.7 becomes 640. Negative or
             // non-finite values have no defined result in an unchecked cast.
             width = (uint)s.Width;
             height = (uint)s.Height;
          }
        };

        /** Define DSAPIVersion struct for mapping in C#. 
          * Provides IsNewerThan for comparing two versions. */
        [StructLayout(LayoutKind.Sequential)]
        public struct DSAPIVersion
        {
            public uint major;
            public uint minor;
            public uint patch;
            public uint build;

            public override string ToString()
            {
                return major + "." + minor + "." + patch + "." + build;
            }

            public bool IsNewerThan(DSAPIVersion other)
            {
                bool newer = false;

                if      (major > other.major)
                {
                    newer = true;
                }
                else if (major == other.major)
                {
                    if      (minor > other.minor)
                    {
                        newer = true;
                    }
                    else if (minor == other.minor)
                    {
                        if      (patch > other.patch)
                        {
                            newer = true;
                        }
                        else if (patch == other.patch && build > other.build)
                        {
                            newer = true;
                        }
                    }
                }

                return newer;
            }
        };

        /****************************************************************
        * C# Wrapper function mapping to P/Invoke directly as a C# method.
        * Xml comments will function over any C# wrapper function declaration
        * to describe parameter types and return values.
        ***************************************************************/

        /// <summary>
        /// A check to be made so that the DLL always corresponds to the wrapper.
        /// </summary>
        /// <param name="expectedVersion"> The output API version expected by CameraCalibrator. </param>
        /// <param name="actualVersion">   The output API version actually reported by DSAPI. </param>
        /// <returns> A boolean value representing whether the versions
        ///           are compatible or incompatible. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool checkDsApiDll(out DSAPIVersion expectedVersion,
                                         out DSAPIVersion actualVersion )
        {
            // HandleProcessCorruptedStateExceptions is what lets these catch blocks see an
            // AccessViolationException from native code on .NET Framework 4 and later. Without the
            // attribute, the process would end instead of returning false.
            bool areCompatible;

            try
            {
                areCompatible = Wrapper.checkDsApiDll(out expectedVersion,
                                                      out actualVersion);
            }
            catch (AccessViolationException)
            {
                expectedVersion = new DSAPIVersion();
                actualVersion = new DSAPIVersion();

                areCompatible = false;
            }

            return areCompatible;
        }

        /// <summary>
        /// A function that returns the status of the last API function called. Functions
        /// generally return existence of API error before they return success/failure.
        /// </summary>
        /// <returns>  An enum value of the last error status in the API layer. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static APIStatus getLastAPIStatus()
        {
            APIStatus APIStat;
            try
            {
                // Status reflects only the most recent native call, so it has to be read right
                // after the call whose failure is being examined, before any other native call
                // overwrites it.
                APIStat = Wrapper.getLastAPIStatus();
            }
            catch (AccessViolationException)
            {
                APIStat = APIStatus.API_ACCESSVIOLATION_ERROR;
            }

            return APIStat;
        }

        /// <summary>
        /// A function that returns the status of the last Depth Sensing call made from the API.
        /// </summary>
        /// <returns>  An enum value of the last error status in the Depth Sensing layer. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static DSStatus getLastDSStatus()
        {
            DSStatus dsStat;
            try
            {
                dsStat = Wrapper.getLastDSStatus();
            }
            catch (AccessViolationException)
            {
                dsStat = DSStatus.DS_ACCESSVIOLATION_ERROR;
            }

            return dsStat;
        }

        /// <summary>
        /// A function that returns the description of the last error encountered at any layer.
        /// </summary>
        /// <returns>  A string describing the last error encountered. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static string getLastErrorDescriptionString()
        {
            string status;
            try
            {
                // The inner helper already maps managed copy failures to an empty string. This
                // outer catch covers a crash inside the native getter itself. Because of this, an
                // empty result does not distinguish "no description" from "read failed".
                status = Wrapper.getLastErrorDescriptionString();
            }
            catch (AccessViolationException)
            {
                status = "";
            }

            return status;
        }

        /// <summary>
        /// Get the API version that exists for the open session.
        /// </summary>
        /// <remarks> This function doesn't require dsInit() to be called first. </remarks>
        /// <returns> The API version as a string. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static string dsGetApiVersionString()
        {
            String apiVersion;
            try
            {
                // The remarks allow calling this before dsInit. It returns an empty string if the
                // native call or the copy fails.
                apiVersion = Wrapper.dsGetApiVersionString();
            }
            catch (AccessViolationException)
            {
                apiVersion = "";
            }

            return apiVersion;
        }

        /// <summary>
        /// Get the firmware version that is found running.
        /// </summary>
        /// <remarks> This function doesn't require dsInit() to be called first. </remarks>
        /// <returns> The firmware version as a string. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static string dsGetFirmwareVersionString()
        {
            String firmwareVersion;
            try
            {
                firmwareVersion = Wrapper.dsGetFirmwareVersionString();
            }
            catch (AccessViolationException)
            {
                firmwareVersion = "";
            }

            return firmwareVersion;
        }

        /// <summary>
        /// Initialize Depth Sensing through DSAPI.
        /// </summary>
        /// <remarks> This function must be called before any other
        ///           Depth Sensing function is called.</remarks>
        /// <returns> Success or failure of initialization. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsInit()
        {
            // Calling any other ds function before this one succeeds is outside the documented
            // contract. A crash here reads as a plain failed init.
            bool init;

            try
            {
                init = Wrapper.dsInit();
            }
            catch (AccessViolationException)
            {
                init = false;
            }

            return init;
        }

        /// <summary>
        /// Uninitialize Depth Sensing through DSAPI.
        /// </summary>
        /// <remarks> This function must be called when no other
        ///           Depth Sensing function needs to be called.</remarks>
        /// <returns> Success or failure of uninitialization. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsDestroy()
        {
            bool dest;

            try
            {
                // A false result can mean a native failure or a crash during teardown. Callers
                // cannot tell which, apart from getLastAPIStatus.
                dest = Wrapper.dsDestroy();
            }
            catch (AccessViolationException)
            {
                dest = false;
            }

            return dest;
        }

        /// <summary>
        /// Query the initialization status of Depth Sensing.
        /// </summary>
        /// <returns> True if initialized, false otherwise. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsIsInitialized()
        {
            bool init;

            try
            {
                // A crash is reported as "not initialized", so false here does not prove that
                // dsInit was never called.
                init = Wrapper.dsIsInitialized();
            }
            catch (AccessViolationException)
            {
                init = false;
            }

            return init;
        }

        /// <summary>
        /// Query the capture status of Depth Sensing.
        /// </summary>
        /// <returns> True if capturing, false otherwise. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsIsCapturing()
        {
            bool capturing;

            try
            {
                // A crash is reported as "not capturing". A caller that restarts capture on false
                // may therefore call dsStartCapture against a device in an unknown state.
                capturing = Wrapper.dsIsCapturing();
            }
            catch (AccessViolationException)
            {
                capturing = false;
            }

            return capturing;
        }

        /// <summary>
        /// Start Depth Sensing capture, including color or third image.
        /// </summary>
        /// <remarks>This function is required to retreive calibration results.</remarks>
        /// <param name="useThird">Enable third image instead of color image.</param>
        /// <returns> Success or failure of capture. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsStartCapture(bool useThird)
        {
            bool captureSuccess;

            try
            {
                // Capture must be running for dynamic calibration to produce results, according to
                // the remarks.
                captureSuccess = Wrapper.dsStartCapture(useThird);
            }
            catch (AccessViolationException)
            {
                captureSuccess = false;
            }

            return captureSuccess;
        }

        /// <summary>
        /// Stop Depth Sensing capture.
        /// </summary>
        /// <returns> Success or failure of capture termination. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsStopCapture()
        {
            bool captureSuccess;

            try
            {
                captureSuccess = Wrapper.dsStopCapture();
            }
            catch (AccessViolationException)
            {
                captureSuccess = false;
            }

            return captureSuccess;
        }

        /// <summary>
        /// Initialize the dynamic calibration process.
        /// </summary>
        /// <returns> Success or failure of process initialization. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsInitDynamicCalibration()
        {
            bool initSuccess;

            try
            {
                initSuccess = Wrapper.dsInitDynamicCalibration();
            }
            catch (AccessViolationException)
            {
                initSuccess = false;
            }

            return initSuccess;
        }

        /// <summary>
        /// Perform a step of dynamic calibration and learn whether a new calibration is needed.
        /// </summary>
        /// <remarks> bool done tells if the calibration task finished.
        ///           bool calibrationNeeded tells if calibration would help optical performance.
        ///                This bool is only valid if bool done returns true.
        /// </remarks>
        /// <returns> Success or failure of dynamic calibration assist call. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsDoDynamicCalibration(out bool done, out bool calibrationNeeded)
        {
            // The guarded call is meant to be repeated until done is true. calibrationNeeded is
            // only meaningful once done is true.
            bool dynamicCalSuccess;

            try
            {
                dynamicCalSuccess = Wrapper.dsDoDynamicCalibration(out done, out calibrationNeeded);
            }
            catch (AccessViolationException)
            {
                // On a crash both flags are cleared, so a polling loop sees "not done" together
                // with a false return; the return value has to be checked to avoid looping
                // forever.
                done = false;
                calibrationNeeded = false;

                dynamicCalSuccess = false;
            }

            return dynamicCalSuccess;
        }

        /// <summary>
        /// Apply a new calibration to depth sensing.
        /// </summary>
        /// <returns> Success or failure of calibration application. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsApplyDynamicCalibration()
        {
            bool applySuccess;

            try
            {
                // Returns false on a native failure or a crash. The last API and DS status tell
                // the two cases apart.
                applySuccess = Wrapper.dsApplyDynamicCalibration();
            }
            catch (AccessViolationException)
            {
                applySuccess = false;
            }

            return applySuccess;
        }

        /// <summary>
        /// Resets and applies factory calibration to depth sensing.
        /// </summary>
        /// <returns> Success or failure of calibration application. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsApplyFactoryCalibration()
        {
            bool applySuccess;

            try
            {
                applySuccess = Wrapper.dsApplyFactoryCalibration();
            }
            catch (AccessViolationException)
            {
                applySuccess = false;
            }

            return applySuccess;
        }

        /// <summary>
        /// Retrieve the size of the images that depth sensing will output.
        /// </summary>
        /// <remarks>The SIZE of the outputted image if the return value is true. </remarks>
        /// <returns> Success or failure of size retrieval. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dsGetImageSize(out SIZE imageSize)
        {
            bool getSizeSuccess;

            try
            {
                // imageSize is valid only when this returns true. On a crash it becomes 0 by 0,
                // which is unsafe to pass straight to dxSetSize.
                getSizeSuccess = Wrapper.dsGetImageSize(out imageSize);
            }
            catch (AccessViolationException)
            {
                imageSize = new SIZE();

                getSizeSuccess = false;
            }

            return getSizeSuccess;
        }

        /// <summary>
        /// Initialize V5's Shared Graphics API.
        /// </summary>
        /// <remarks> This function must be called before any other dx function call. </remarks>
        /// <returns> Success or failure of initialization. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxInit()
        {
            bool init;

            try
            {
                // Must succeed before any other dx call, per the remarks.
                init = Wrapper.dxInit();
            }
            catch (AccessViolationException)
            {
                init = false;
            }

            return init;
        }

        /// <summary>
        /// Uninitialize V5's Shared Graphics API.
        /// </summary>
        /// <returns> Success or failure of uninitialization. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxDestroy()
        {
            bool dest;

            try
            {
                dest = Wrapper.dxDestroy();
            }
            catch (AccessViolationException)
            {
                dest = false;
            }

            return dest;
        }

        /// <summary>
        /// Generate / regenerate a new DirectX rendering target for a certain size.
        /// </summary>
        /// <param name="width">Width of rendering target.</param>
        /// <param name="height">Height of rendering target.</param>
        /// <returns> Success or failure of rendering target generation. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxSetSize(uint width, uint height)
        {
            bool dxSuccess;

            try
            {
                // Rebuilds the render target. A previously fetched back buffer pointer should be
                // fetched again afterwards, because the target it pointed to may have been
                // replaced.
                dxSuccess = Wrapper.dxSetSize(width, height);
            }
            catch (AccessViolationException)
            {
                dxSuccess = false;
            }

            return dxSuccess;
        }

        /// <summary>
        /// Use DirectX rendering target with or without alpha.
        /// </summary>
        /// <param name="useAlpha">true or false to enable alpha.</param>
        /// <returns> Success or failure of alpha operation. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxSetAlpha(bool useAlpha)
        {
            bool dxSuccess;

            try
            {
                dxSuccess = Wrapper.dxSetAlpha(useAlpha);
            }
            catch (AccessViolationException)
            {
                dxSuccess = false;
            }

            return dxSuccess;
        }

        /// <summary>
        /// Set the number of MSAA samples used for rendering.
        /// </summary>
        /// <param name="numSamples">Number of MSAA samples.</param>
        /// <returns> Success or failure of MSAA sample change. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxSetMSAASamples(uint numSamples)
        {
            bool dxSuccess;

            try
            {
                dxSuccess = Wrapper.dxSetMSAASamples(numSamples);
            }
            catch (AccessViolationException)
            {
                dxSuccess = false;
            }

            return dxSuccess;
        }

        /// <summary>
        /// Select the graphics adapter for a point in screen space.
        /// </summary>
        /// <returns> Success or failure of adapter selection. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxSetAdapter(POINT screenSpacePoint)
        {
            bool setSuccess;

            try
            {
                // The point is in screen coordinates, so a window on another monitor selects that
                // monitor's adapter.
                setSuccess = Wrapper.dxSetAdapter(screenSpacePoint);
            }
            catch (AccessViolationException)
            {
                setSuccess = false;
            }

            return setSuccess;
        }

        /// <summary>
        /// Get the back buffer surface for use with D3DImage.SetBackBuffer.
        /// </summary>
        /// <returns> Success or failure of surface retrieval. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxGetBackBuffer(out IntPtr surface)
        {
            bool getSuccess;

            try
            {
                // The surface pointer is owned by the native side. On a crash it becomes
                // IntPtr.Zero, which is what D3DImage.SetBackBuffer accepts to detach a surface.
                getSuccess = Wrapper.dxGetBackBuffer(out surface);
            }
            catch (AccessViolationException)
            {
                surface = new IntPtr();

                getSuccess = false;
            }

            return getSuccess;
        }

        /// <summary>
        /// Render the outputted UI display.
        /// </summary>
        /// <returns> Success or failure of rendering surface update. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxRender()
        {
            bool renderSuccess;

            try
            {
                renderSuccess = Wrapper.dxRender();
            }
            catch (AccessViolationException)
            {
                renderSuccess = false;
            }

            return renderSuccess;
        }

        /// <summary>
        /// Update the DX texture with the latest depth sensing image.
        /// </summary>
        /// <returns> Success or failure of image update. </returns>
        [HandleProcessCorruptedStateExceptions]
        public static bool dxUpdateTextureWithDsImage()
        {
            bool updateSuccess;

            try
            {
                // Copies the latest captured depth image into the texture. This presumably needs
                // capture running and dx initialized, and then a dxRender call to become visible.
                updateSuccess = Wrapper.dxUpdateTextureWithDsImage();
            }
            catch (AccessViolationException)
            {
                updateSuccess = false;
            }

            return updateSuccess;
        }
    }
}

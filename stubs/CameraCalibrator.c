/*
 * Stand-in for the camera library CameraCalibrator.dll.
 *
 * The real library drives a depth camera and renders its image with DirectX; neither the camera
 * nor the renderer can be had here. This plain C file exports every entry point that
 * CameraCalibratorDLL.Wrapper imports and keeps just the state that the program's code asks
 * about: whether the camera is initialized and capturing, a dynamic calibration run, whether a
 * dynamic calibration has been applied, and whether the renderer is set up. It draws nothing:
 * dxGetBackBuffer hands back no surface, so the health check page skips drawing.
 *
 * Marshalling, as the wrapper declares it: C# bool returns and out bool are 4-byte ints,
 * DSAPIVersion is four uint32, SIZE two uint32, POINT two int32 passed by value, and strings come
 * back as const char* owned by this library. Every call but the three getLast* ones sets the last
 * API status.
 */
#include <stdint.h>
#include <stddef.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

/* Same order as CameraCalibratorDLL.APIStatus and DSStatus: the values cross unchanged. */
typedef enum
{
    API_NO_ERROR = 0, API_ERROR, API_NULL_ERROR, API_ASSERT_ERROR, API_MEMORY_ERROR, API_DS_ERROR,
    API_DS_RECOVERY_ERROR, API_DX_ERROR, API_DLL_ERROR, API_DLL_VERSION_ERROR, API_UNKNOWN_ERROR
} APIStatus;

typedef enum
{
    DS_NO_ERROR = 0, DS_FAILURE, DS_INVALID_CALL, DS_INVALID_ARG, DS_INVALID_CALIBRATION,
    DS_HARDWARE_MISSING, DS_HARDWARE_ERROR, DS_HARDWARE_IN_USE, DS_FILE_ERROR, DS_MEMORY_ERROR,
    DS_UNSUPPORTED_CONFIG, DS_FIRMWARE_OUT_OF_DATE
} DSStatus;

typedef struct { uint32_t major, minor, patch, build; } DSAPIVersion;
typedef struct { uint32_t width, height; } ImageSize;
typedef struct { int32_t x, y; } ScreenPoint;

static const DSAPIVersion API_VERSION = { 1, 0, 0, 0 };
static const char *API_VERSION_STRING = "1.0.0.0";
static const char *FIRMWARE_VERSION_STRING = "0.0.0.0";

static const uint32_t IMAGE_WIDTH = 640;
static const uint32_t IMAGE_HEIGHT = 480;

/* Steps of one calibration run: about three seconds of the health check page's 30 ms timer. */
#define CALIBRATION_STEPS 100

static APIStatus s_apiStatus = API_NO_ERROR;
static DSStatus s_dsStatus = DS_NO_ERROR;
static const char *s_errorDescription = "";

static int s_initialized;
static int s_capturing;
static int s_calibrationRunning;
static int s_calibrationStep;
static int s_dynamicCalibrationApplied;
static int s_dxInitialized;

static int32_t succeed(void)
{
    s_apiStatus = API_NO_ERROR;
    s_dsStatus = DS_NO_ERROR;
    s_errorDescription = "";
    return 1;
}

static int32_t fail(APIStatus apiStatus, DSStatus dsStatus, const char *description)
{
    s_apiStatus = apiStatus;
    s_dsStatus = dsStatus;
    s_errorDescription = description;
    return 0;
}

EXPORT int32_t checkDsApiDll(DSAPIVersion *expectedVersion, DSAPIVersion *actualVersion)
{
    *expectedVersion = API_VERSION;
    *actualVersion = API_VERSION;
    return succeed();
}

EXPORT APIStatus getLastAPIStatus(void) { return s_apiStatus; }
EXPORT DSStatus getLastDSStatus(void) { return s_dsStatus; }
EXPORT const char *getLastErrorDescription(void) { return s_errorDescription; }

EXPORT const char *dsGetApiVersion(void)
{
    succeed();
    return API_VERSION_STRING;
}

EXPORT const char *dsGetFirmwareVersion(void)
{
    succeed();
    return FIRMWARE_VERSION_STRING;
}

/* The camera is always there, so initialization succeeds, and a second call changes nothing. */
EXPORT int32_t dsInit(void)
{
    s_initialized = 1;
    return succeed();
}

EXPORT int32_t dsDestroy(void)
{
    s_initialized = 0;
    s_capturing = 0;
    s_calibrationRunning = 0;
    return succeed();
}

EXPORT int32_t dsIsInitialized(void)
{
    succeed();
    return s_initialized;
}

EXPORT int32_t dsIsCapturing(void)
{
    succeed();
    return s_capturing;
}

EXPORT int32_t dsStartCapture(int32_t useThird)
{
    (void)useThird;
    if (!s_initialized)
    {
        return fail(API_DS_ERROR, DS_INVALID_CALL, "dsStartCapture: the camera is not initialized");
    }
    s_capturing = 1;
    return succeed();
}

/* Stopping ends any calibration run, since the run needs the camera's images. */
EXPORT int32_t dsStopCapture(void)
{
    s_capturing = 0;
    s_calibrationRunning = 0;
    return succeed();
}

EXPORT int32_t dsInitDynamicCalibration(void)
{
    if (!s_capturing)
    {
        return fail(API_DS_ERROR, DS_INVALID_CALL, "dsInitDynamicCalibration: the camera is not capturing");
    }
    s_calibrationRunning = 1;
    s_calibrationStep = 0;
    return succeed();
}

/* calibrationNeeded is set only when done: true unless a dynamic calibration has been applied
 * since the last factory reset. */
EXPORT int32_t dsDoDynamicCalibration(int32_t *done, int32_t *calibrationNeeded)
{
    *done = 0;
    *calibrationNeeded = 0;
    if (!s_calibrationRunning)
    {
        return fail(API_DS_ERROR, DS_INVALID_CALL, "dsDoDynamicCalibration: no calibration run has been started");
    }
    if (++s_calibrationStep >= CALIBRATION_STEPS)
    {
        s_calibrationRunning = 0;
        *done = 1;
        *calibrationNeeded = !s_dynamicCalibrationApplied;
    }
    return succeed();
}

EXPORT int32_t dsApplyDynamicCalibration(void)
{
    if (!s_initialized)
    {
        return fail(API_DS_ERROR, DS_INVALID_CALL, "dsApplyDynamicCalibration: the camera is not initialized");
    }
    s_dynamicCalibrationApplied = 1;
    return succeed();
}

EXPORT int32_t dsApplyFactoryCalibration(void)
{
    if (!s_initialized)
    {
        return fail(API_DS_ERROR, DS_INVALID_CALL, "dsApplyFactoryCalibration: the camera is not initialized");
    }
    s_dynamicCalibrationApplied = 0;
    return succeed();
}

EXPORT int32_t dsGetImageSize(ImageSize *imageSize)
{
    imageSize->width = 0;
    imageSize->height = 0;
    if (!s_initialized)
    {
        return fail(API_DS_ERROR, DS_INVALID_CALL, "dsGetImageSize: the camera is not initialized");
    }
    imageSize->width = IMAGE_WIDTH;
    imageSize->height = IMAGE_HEIGHT;
    return succeed();
}

EXPORT int32_t dxInit(void)
{
    s_dxInitialized = 1;
    return succeed();
}

EXPORT int32_t dxDestroy(void)
{
    s_dxInitialized = 0;
    return succeed();
}

/* The dx calls below need dxInit first. */
static int32_t dxReady(const char *description)
{
    return s_dxInitialized ? succeed() : fail(API_DX_ERROR, DS_NO_ERROR, description);
}

EXPORT int32_t dxSetSize(uint32_t width, uint32_t height)
{
    if (!dxReady("dxSetSize: dxInit has not been called"))
    {
        return 0;
    }
    if (width == 0 || height == 0)
    {
        return fail(API_DX_ERROR, DS_NO_ERROR, "dxSetSize: the size is empty");
    }
    return 1;
}

EXPORT int32_t dxSetAlpha(int32_t useAlpha)
{
    (void)useAlpha;
    return dxReady("dxSetAlpha: dxInit has not been called");
}

EXPORT int32_t dxSetMSAASamples(uint32_t numSamples)
{
    (void)numSamples;
    return dxReady("dxSetMSAASamples: dxInit has not been called");
}

EXPORT int32_t dxSetAdapter(ScreenPoint screenSpacePoint)
{
    (void)screenSpacePoint;
    return dxReady("dxSetAdapter: dxInit has not been called");
}

/* No renderer, so no surface: the page sees IntPtr.Zero and draws nothing. */
EXPORT int32_t dxGetBackBuffer(void **surface)
{
    *surface = NULL;
    return dxReady("dxGetBackBuffer: dxInit has not been called");
}

EXPORT int32_t dxRender(void)
{
    return dxReady("dxRender: dxInit has not been called");
}

EXPORT int32_t dxUpdateTextureWithDsImage(void)
{
    return dxReady("dxUpdateTextureWithDsImage: dxInit has not been called");
}

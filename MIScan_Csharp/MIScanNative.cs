/*
 * Static forwarding layer between MIScan and the Dll imports, which also declares the three
 * callback delegate types the native library invokes. Each method passes its arguments through
 * unchanged, except that device init and the connection check send 0 as fd. The preview and
 * capture-complete delegates use cdecl; device detection uses StdCall.
 */
using System;
using System.Runtime.InteropServices;

namespace MIScan_Csharp
{
    static class MIScanNative
    {

        /// <summary>
        /// Both structs arrive by reference; MIScan copies the image bytes out during the call
        /// rather than keeping ImageData.BitmapImage.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PREVIEW_CALLBACK(int ErrorCode, ref BRIRATEC_IMAGE_QUALITY QltyInfo, ref BRIRATEC_IMAGE_DATA ImageData);

        /// <summary>
        /// Same shape as the preview callback; MIScan's handler for it has no re-entrancy guard.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, ref BRIRATEC_IMAGE_QUALITY QltyInfo, ref BRIRATEC_IMAGE_DATA ImageData);

        /// <summary>
        /// DeviceName is marshalled from a native string into a managed one before the handler
        /// runs, and MIScan's handler moves all further work to a new thread.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DEVICE_DETECTION(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus);

        //function
        public static Int32 GetVersion(byte[] ver)
        {
            return Dll.BRIRATEC_Auth_GetVersion(ver);
        }

        public static Int32 IsDeviceConnected(byte[] pcProductName, Int32 ProductNameLen)
        {
            // fd is fixed at 0; no caller can pass another value.
            return Dll.BRIRATEC_Auth_IsDeviceConnected(0, pcProductName, ProductNameLen);
        }

        public static Int32 InitDevice(byte[] pcProductName, Int32 ProductNameLen, ref BRIRATEC_DEVICE_INFO StDeviceInfo)
        {
            return Dll.BRIRATEC_Auth_InitDevice(0, pcProductName, ProductNameLen, ref StDeviceInfo);
        }

        public static Int32 UninitDevice()
        {
            return Dll.BRIRATEC_Auth_UninitDevice();
        }

        public static Int32 StartCapture(Int32 Quality, Int32 TimeOut, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_CapturePreviewCallBack, [MarshalAs(UnmanagedType.FunctionPtr)] CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack)
        {
            return Dll.BRIRATEC_Auth_StartCapture(Quality, TimeOut, p_CapturePreviewCallBack, p_CaptureCompleteCallBack);
        }

        public static Int32 AutoCapture(Int32 TimeOut, out Int32 Quality, [MarshalAs(UnmanagedType.FunctionPtr)] PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK, ref BRIRATEC_IMAGE_DATA imageData)
        {
            return Dll.BRIRATEC_Auth_AutoCapture(TimeOut, out Quality, p_NATIVE_PREVIEW_CALLBACK, ref imageData);
        }

        public static Int32 StopCapture()
        {
            return Dll.BRIRATEC_Auth_StopCapture();
        }

        public static Int32 GetImage(byte[] out_pImage, out Int32 ImageLen, IMAGE_FORMAT Format, Int32 CompressionRatio)
        {
            return Dll.BRIRATEC_Auth_GetImage(out_pImage, out ImageLen, Format, CompressionRatio);
        }

        public static IntPtr GetErrDescription(Int32 errorNo)
        {
            return Dll.BRIRATEC_Auth_GetErrDescription(errorNo);
        }

        public static Int32 EnableLogs(BRIRATEC_AUTH_LOG_LEVEL eLogLevel, string pFilePath)
        {
            return Dll.BRIRATEC_Auth_EnableLogs(eLogLevel, pFilePath);
        }

        /// <summary>
        /// MIScan calls this first with a null DeviceList to read DeviceCnt, then again with an
        /// array of that size.
        /// </summary>
        public static Int32 GetConnectedDevices(DEVICE_LIST[] DeviceList, out Int32 DeviceCnt)
        {
            return Dll.BRIRATEC_Auth_GetDeviceList(DeviceList, out DeviceCnt);
        }

        public static Int32 GetSupportedDevices(DEVICE_LIST[] DeviceList, out Int32 DeviceCnt)
        {
            return Dll.BRIRATEC_Auth_GetSupportedDeviceList(DeviceList, out DeviceCnt);
        }

        /// <summary>
        /// The delegate must stay referenced while registered; MIScan passes its DEVICE_DETECTION
        /// field, which lives as long as the MIScan object.
        /// </summary>
        public static Int32 RegisterDetectionCallback(DEVICE_DETECTION p_DEVICE_DETECTION)
        {
            return Dll.BRIRATEC_Auth_RegisterDetectionCallback(p_DEVICE_DETECTION);
        }

        public static Int32 MatchIrisData(Byte[] galleryImg, Byte[] probImg, out Int32 out_score)
        {
            return Dll.BRIRATEC_Auth_MatchIrisData(galleryImg, probImg, out out_score);
        }

    }
}

/*
 * Declares the native library's exported functions for P/Invoke, each with the cdecl calling
 * convention, and MIScanNative forwards to them one to one. Model names go in as byte arrays with
 * a separate length. Status comes back as an Int32, which callers in MIScan treat as success when
 * it is 0. Callbacks cross as function pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace MIScan_Csharp
{
    class Dll
    {
        /// <summary>
        /// Bound on the first call to any import below; MIScan's constructor writes a file with
        /// this name into the startup folder before it makes that call.
        /// </summary>
        const string DllName = "MIScan.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_InitDevice")]
        public static extern Int32 BRIRATEC_Auth_InitDevice(Int32 fd, byte[] pcProductName, Int32 ProductNameLen, ref BRIRATEC_DEVICE_INFO StDeviceInfo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_IsDeviceConnected")]
        public static extern Int32 BRIRATEC_Auth_IsDeviceConnected(Int32 fd, byte[] pcProductName, Int32 ProductNameLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_UninitDevice")]
        public static extern Int32 BRIRATEC_Auth_UninitDevice();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_GetVersion")]
        public static extern Int32 BRIRATEC_Auth_GetVersion(byte[] ver);

        /// <summary>
        /// If the library calls these pointers after this call returns, the managed delegates must
        /// still be referenced; MIScan keeps them in instance fields for that purpose.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_StartCapture")]
        public static extern Int32 BRIRATEC_Auth_StartCapture(Int32 Quality, Int32 TimeOut, [MarshalAsAttribute(UnmanagedType.FunctionPtr)] MIScanNative.PREVIEW_CALLBACK p_CapturePreviewCallBack, [MarshalAsAttribute(UnmanagedType.FunctionPtr)] MIScanNative.CAPTURE_COMPLETE_CALLBACK p_CaptureCompleteCallBack);

        /// <summary>
        /// imageData goes in with BitmapImage pointing at a caller-allocated buffer and comes back
        /// with BitmapImageLen set.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_AutoCapture")]
        public static extern Int32 BRIRATEC_Auth_AutoCapture(Int32 TimeOut, out Int32 Quality, [MarshalAsAttribute(UnmanagedType.FunctionPtr)] MIScanNative.PREVIEW_CALLBACK p_NATIVE_PREVIEW_CALLBACK, ref BRIRATEC_IMAGE_DATA imageData);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_StopCapture")]
        public static extern Int32 BRIRATEC_Auth_StopCapture();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_GetImage")]
        public static extern Int32 BRIRATEC_Auth_GetImage(byte[] out_pImage, out Int32 ImageLen, IMAGE_FORMAT Format, Int32 CompressionRatio);

        /// <summary>
        /// Declared as IntPtr, so the marshaller frees nothing; MIScan copies the text out with
        /// Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_GetErrDescription")]
        public static extern IntPtr BRIRATEC_Auth_GetErrDescription(Int32 errorNo);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_EnableLogs")]
        public static extern Int32 BRIRATEC_Auth_EnableLogs(BRIRATEC_AUTH_LOG_LEVEL eLogLevel, string pFilePath);

        /// <summary>
        /// [In, Out] marshals the struct array both ways, so entries the native side fills are
        /// copied back into the managed array.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_GetDeviceList")]
        public static extern Int32 BRIRATEC_Auth_GetDeviceList([In, Out]DEVICE_LIST[] DeviceList, out Int32 DeviceCnt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_GetSupportedDeviceList")]
        public static extern Int32 BRIRATEC_Auth_GetSupportedDeviceList([In, Out]DEVICE_LIST[] DeviceList, out Int32 DeviceCnt);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_RegisterDetectionCallback")]
        public static extern Int32 BRIRATEC_Auth_RegisterDetectionCallback(MIScanNative.DEVICE_DETECTION p_DEVICE_DETECTION);

        /// <summary>
        /// Both images go as plain byte arrays, with no length arguments.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "BRIRATEC_Auth_MatchIrisData")]
        public static extern Int32 BRIRATEC_Auth_MatchIrisData(Byte[] galleryImg, Byte[] probImg, out Int32 out_score);
    }
}

/*
 * Declares the structs and enums used for native interop. Strings are fixed-size inline buffers,
 * the image is a pointer plus a length, and every enum is Int32-backed so its values cross the
 * boundary as 32-bit integers.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace MIScan_Csharp
{
	public struct BRIRATEC_IMAGE_QUALITY
	{
		public Int32 Quality;
		public Int32 X;
		public Int32 Y;
		public Int32 R;
	}

	public struct BRIRATEC_DEVICE_INFO
	{
		/// <summary>
		/// ByValTStr with SizeConst 13 embeds a 13-character buffer in the struct, so at most 12
		/// characters plus the terminator come through.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
		public string SerialNo;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
		public string Firmware;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
		public string Make;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
		public string Model;
		public Int32 Width;
		public Int32 Height;
		public Int32 DPI;
	}

	public struct BRIRATEC_IMAGE_DATA
	{
		/// <summary>
		/// Native pointer; BitmapImageLen gives how many bytes it spans.
		/// </summary>
		public IntPtr BitmapImage;
		public Int32 BitmapImageLen;
	}

	public enum DEVICE_DETECTION_EVENT: Int32
	{
		EVENT_DISCONNECTED = 0,
		EVENT_CONNECTED = 1
	}

	public enum IMAGE_FORMAT: Int32
	{
		BMP = 0,
		RAW = 1,
		K3 = 2,
		K7 = 3
	}

	public enum BRIRATEC_AUTH_LOG_LEVEL: Int32
	{
		BRIRATEC_AUTH_LOG_LEVEL_OFF = 0,
		BRIRATEC_AUTH_LOG_LEVEL_ERROR = 1
	}

	public struct IrisData
	{
		/// <summary>
		/// Managed copy, unlike BRIRATEC_IMAGE_DATA, so it is not laid out for native calls.
		/// </summary>
		public byte[] BitmapImage;
		public int BitmapImageLen;
	}

	public struct DEVICE_LIST
	{
		/// <summary>
		/// Fixed 12-character inline buffer, matching Model in BRIRATEC_DEVICE_INFO.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
		public string Model;
	}
}

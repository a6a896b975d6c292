/*
 * Managed front end for the native capture library. The constructor writes the native DLL that
 * matches the process bitness beside the executable, creates the three callback delegates and
 * registers device detection. Callers then call Init for a model, which records the device size
 * that GetImage uses for its buffer. They capture either synchronously with AutoCapture or through
 * callbacks with StartCapture; each callback copies the native image into a CaptureData bitmap and
 * raises OnPreview or OnCaptureCompleted. Detection events are raised as OnDeviceDetection on a
 * new background thread. Most wrappers log exceptions to an hourly file and rethrow them as a
 * plain Exception, and they force a garbage collection in finally.
 */
using System;
using System.Data;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Collections.Generic;


namespace MIScan_Csharp
{
    public class MIScan
    {

        /// <summary>
        /// Raised synchronously inside the native preview callback, on whatever thread the library
        /// uses; the handler gets a new CaptureData for each frame, with a bitmap only when
        /// decoding succeeded.
        /// </summary>
        public delegate void OnPreviewDataHandler(CaptureData ObjCaptureData);
        public event OnPreviewDataHandler OnPreview;

        /// <summary>
        /// Raised from a new background thread for each detection event, never directly from the
        /// native call.
        /// </summary>
        public delegate void OnDeviceDetectionHandler(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus);
        public event OnDeviceDetectionHandler OnDeviceDetection;


        /// <summary>
        /// Raised once per capture-complete callback; the same CaptureData is also kept in the
        /// ObjCaptureData field.
        /// </summary>
        public delegate void OnCaptureCompletedDataHandler(CaptureData ObjCaptureData);
        public event OnCaptureCompletedDataHandler OnCaptureCompleted;

        public delegate void PREVIEW_CALLBACK(int errorCode, ref BRIRATEC_IMAGE_QUALITY irisQuality, ref BRIRATEC_IMAGE_DATA previewImageData);
        public delegate void CAPTURE_COMPLETE_CALLBACK(int ErrorCode, ref BRIRATEC_IMAGE_QUALITY irisQuality, ref BRIRATEC_IMAGE_DATA imageData);


        /// <summary>
        /// Copy of the struct from the last successful Init, returned by GetDeviceInfo.
        /// </summary>
        BRIRATEC_DEVICE_INFO deviceInfo;

        /// <summary>
        /// Kept in fields for the life of the object, so the garbage collector cannot reclaim these
        /// delegates while native code still holds their function pointers.
        /// </summary>
        MIScanNative.PREVIEW_CALLBACK CapturePreviewCallBack;
        MIScanNative.CAPTURE_COMPLETE_CALLBACK CaptureCompleteCallBack;
        MIScanNative.DEVICE_DETECTION DEVICE_DETECTION;

        static public string ModelName = "";

        private CaptureData ObjCaptureData = null;

        /// <summary>
        /// Bytes of unmanaged memory that AutoCapture hands to the native side for the image.
        /// </summary>
        private Int32 MAX_MAIN_IMAGE_SIZE = 308278;

        /// <summary>
        /// Set by a successful Init from Width times Height plus a fixed margin. intImageLen sizes
        /// GetImage's receive buffer and is 0 until then, so calling GetImage before Init passes an
        /// empty array.
        /// </summary>
        private Int32 intTemplateLen = 0;
        private Int32 intImageLen = 0;


        /// <summary>
        /// Re-entrancy guard for the preview callback: while one frame is being converted and
        /// delivered, any preview callback that overlaps it returns at once and that frame is lost.
        /// </summary>
        bool isRunning_CapturePreviwCallback = false;

        public MIScan()
        {
            // Extraction failures are swallowed here (ExtractNativeLibs also logs its own), so
            // construction continues and any problem shows up at the first native call.
            try
            {
                this.ExtractNativeLibs();
            }
            catch { }


            deviceInfo = new BRIRATEC_DEVICE_INFO();
            // The delegates must exist before RegisterDetectionCallback runs. That is the first
            // native call, so the DLL is loaded here, and a load failure makes the constructor
            // throw.
            CapturePreviewCallBack = new MIScanNative.PREVIEW_CALLBACK(p_CapturePreviwCallback);
            CaptureCompleteCallBack = new MIScanNative.CAPTURE_COMPLETE_CALLBACK(p_CaptureCompleteCallBack);
            DEVICE_DETECTION = new MIScanNative.DEVICE_DETECTION(p_DEVICE_DETECTION);
            this.RegisterDetectionCallback();
        }

        private void CheckDevice(object state)
        {
            try
            {
            }
            catch(Exception ex)
            {
                this.WriteLog("MIScan.CheckDevice:" + ex.ToString());
            }

        }


        /// <summary>
        /// Upper-cases the model name, encodes it with the system ANSI code page, and passes the
        /// string's character count as the length. It returns the native status, and any exception
        /// is logged and rethrown.
        /// </summary>
        public Int32 IsConnected(string strProductName)
        {
            Int32 res = -1;

            try
            {
                Int32 ProductNameLen = strProductName.Length;
                byte[] ProductNameLenByte = System.Text.Encoding.Default.GetBytes(strProductName.ToUpper());

                res = MIScanNative.IsDeviceConnected(ProductNameLenByte, ProductNameLen);
            }
            catch (Exception ex)
            {
                WriteLog("MIScan.IsConnected: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }

        public Int32 GetSDKVersion(out string Ver)
        {
            Int32 res = -1;
            // Version buffer is fixed at 20 bytes; the zero bytes the native call leaves after the
            // string are trimmed.
            byte[] ver = new byte[20];

            try
            {
                res = MIScanNative.GetVersion(ver);

                // Ver is empty on a nonzero status; the exception path rethrows, so no value is
                // needed there.
                if (res == 0)
                    Ver = System.Text.Encoding.Default.GetString(ver).TrimEnd('\0');

                else
                    Ver = "";

                return res;
            }
            catch (Exception ex)
            {
                res = -1;
                WriteLog("MIScan.GetSDKVersion: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

        }

        /// <summary>
        /// A null DeviceModelName throws from ToUpper before any native call; it does not go
        /// through InitDevice's logging.
        /// </summary>
        public Int32 Init(string DeviceModelName, ref BRIRATEC_DEVICE_INFO StDeviceInf)
        {
            return InitDevice(DeviceModelName.ToUpper(), ref StDeviceInf);
        }


        Int32 InitDevice(string pcProductName, ref BRIRATEC_DEVICE_INFO StDeviceInfo)
        {
            Int32 res = -1;

            try
            {
                Int32 ProductNameLen = pcProductName.Length;
                byte[] pcProductNameByte = System.Text.Encoding.Default.GetBytes(pcProductName);

                res = MIScanNative.InitDevice(pcProductNameByte, ProductNameLen, ref StDeviceInfo);

                // On a nonzero status, deviceInfo and both lengths keep their earlier values.
                if (res == 0)
                {
                    // For example, a 640 by 480 device gives 307,200 + 5,000 = 312,200 and 307,200
                    // + 20,000 = 327,200.
                    intTemplateLen = StDeviceInfo.Width * StDeviceInfo.Height + 5000;
                    intImageLen = StDeviceInfo.Width * StDeviceInfo.Height + 20000;
                    deviceInfo = StDeviceInfo;
                }
            }
            catch (Exception ex)
            {
                WriteLog("MIScan.InitDevice: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }

        public string GetErrDescription(Int32 err)
        {
            string description = "";

            try
            {
                // The pointer is not freed here; PtrToStringAnsi copies the text, and a null
                // pointer gives a null string.
                IntPtr descPtr = MIScanNative.GetErrDescription(err);

                description = Marshal.PtrToStringAnsi(descPtr);
            }
            catch (Exception ex)
            {
                WriteLog("MIScan.GetErrDescription: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return description;
        }
        /// <summary>
        /// Called from the constructor. A nonzero status is only logged, with its description, and
        /// returned, so that case does not stop construction.
        /// </summary>
        public Int32 RegisterDetectionCallback()
        {
            Int32 res = -1;

            try
            {
                res = MIScanNative.RegisterDetectionCallback(DEVICE_DETECTION);
                if (res != 0)
                {
                    this.WriteLog(this.GetErrDescription(res));
                }
            }
            catch (Exception ex)
            {
                this.WriteLog("MIScan.AutoCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }
        /// <summary>
        /// Synchronous capture. It allocates MAX_MAIN_IMAGE_SIZE bytes of unmanaged memory for the
        /// native side to fill and blocks in the native call, during which preview frames still
        /// reach OnPreview. It then copies BitmapImageLen bytes into managed memory and frees the
        /// buffer in finally.
        /// </summary>
        public Int32 AutoCapture(out Int32 Qlt, ref IrisData irisData,  Int32 TimeOut = 10000)
        {
            BRIRATEC_IMAGE_DATA imageData = new BRIRATEC_IMAGE_DATA();

            Int32 res = -1;

            try
            {

                // Replaced before capturing, so on failure the caller gets a fresh IrisData
                // instead of the one it passed in.
                irisData = new IrisData();

                imageData.BitmapImage = Marshal.AllocHGlobal(MAX_MAIN_IMAGE_SIZE);

                res = MIScanNative.AutoCapture(TimeOut, out Qlt, CapturePreviewCallBack, ref imageData);

                if (res == 0)
                {
                    if (imageData.BitmapImageLen > 0)
                    {
                        irisData.BitmapImage = new byte[imageData.BitmapImageLen];

                        // Copies exactly BitmapImageLen bytes out of the unmanaged buffer; a zero
                        // length leaves the new IrisData's image fields untouched.
                        Marshal.Copy(imageData.BitmapImage, irisData.BitmapImage, 0, imageData.BitmapImageLen);

                        irisData.BitmapImageLen = imageData.BitmapImageLen;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("MIScan.AutoCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();

                // Releases whatever pointer imageData.BitmapImage holds on every exit path,
                // including when the native call or the copy throws.
                if (imageData.BitmapImage != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(imageData.BitmapImage);
                    imageData.BitmapImage = IntPtr.Zero;
                }
            }

            return res;
        }
        /// <summary>
        /// Requests an image in the given format and compression into an intImageLen-byte buffer,
        /// then trims it to ImageLen. bytesImage is null whenever the status is nonzero.
        /// </summary>
        public Int32 GetImage(out byte[] bytesImage, IMAGE_FORMAT Format, Int32 CompressionRatio)
        {
            Int32 res = -1;
            try
            {
                bytesImage = null;

                byte[] ImageData = new byte[intImageLen];

                Int32 ImageLen = 0;

                res = MIScanNative.GetImage(ImageData, out ImageLen, Format, CompressionRatio);

                if (res == 0)
                {
                    bytesImage = new byte[ImageLen];
                    // For example, with intImageLen at 327,200 and ImageLen reported as 50,000,
                    // the caller gets a 50,000-byte array. A reported length larger than the
                    // buffer makes Array.Copy throw, and that exception is logged and rethrown.
                    Array.Copy(ImageData, bytesImage, ImageLen);
                }
            }
            catch (Exception ex)
            {
                res = -1;
                WriteLog("MIScan.GetImage: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }
        public Int32 StopCapture()
        {
            Int32 res = -1;
            try
            {
                res = MIScanNative.StopCapture();
            }
            catch (Exception ex)
            {
                res = -1;
                WriteLog("MIScan.StopCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return res;
        }
        /// <summary>
        /// Results arrive through the preview and capture-complete callbacks as OnPreview and
        /// OnCaptureCompleted. The native argument order is quality before timeout, the reverse of
        /// this method's parameters.
        /// </summary>
        public Int32 StartCapture(Int32 Timeout = 10000, Int32 MinimumQuality = 40)
        {
            Int32 res = -1;

            try
            {
                res = MIScanNative.StartCapture(MinimumQuality, Timeout, CapturePreviewCallBack, CaptureCompleteCallBack);
            }
            catch (Exception ex)
            {
                res = -1;
                WriteLog("MIScan.StartCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return res;
        }

        public Int32 GetConnectedDevices(List<string> DeviceLst)
        {
            Int32 res = -1;
            Int32 Count = 0;

            try
            {
                // Two-pass query: Count from the first call sizes the array for the second.
                // DeviceLst is appended to, not cleared, and a Count of 0 adds nothing.
                res = MIScanNative.GetConnectedDevices(null, out Count);

                if (res != 0)
                    return res;

                DEVICE_LIST[] DeviceInfos = new DEVICE_LIST[Count];

                res = MIScanNative.GetConnectedDevices(DeviceInfos, out Count);

                if (res != 0)
                    return res;

                for (Int32 i = 0; i < DeviceInfos.Length; i++)
                    DeviceLst.Add(DeviceInfos[i].Model);
            }
            catch (Exception ex)
            {
                res = -1;
                WriteLog("MIScan.GetConnectedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }

        /// <summary>
        /// Uses the same two-pass pattern as GetConnectedDevices, over the native supported-device
        /// list.
        /// </summary>
        public Int32 GetSupportedDevices(List<string> DeviceLst)
        {
            Int32 res = -1;
            Int32 Count = 0;

            try
            {
                res = MIScanNative.GetSupportedDevices(null, out Count);

                if (res != 0)
                    return res;

                DEVICE_LIST[] DeviceInfos = new DEVICE_LIST[Count];

                res = MIScanNative.GetSupportedDevices(DeviceInfos, out Count);

                if (res != 0)
                    return res;

                for (Int32 i = 0; i < DeviceInfos.Length; i++)
                    DeviceLst.Add(DeviceInfos[i].Model);
            }
            catch (Exception ex)
            {
                res = -1;
                WriteLog("MIScan.GetSupportedDevices: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }

        public Int32 EnableLogs(BRIRATEC_AUTH_LOG_LEVEL eLogLevel, string pFilePath)
        {
            Int32 res = -1;
            try
            {
                res = MIScanNative.EnableLogs(eLogLevel, pFilePath);
            }

            catch (Exception ex)
            {
                res = -1;
                WriteLog("BriraTec_Auth.EnableLogs: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }

        /// <summary>
        /// bytesImageOld is passed as the gallery image and bytesImageNew as the probe.
        /// </summary>
        public Int32 MatchIrisData(byte[] bytesImageOld, byte[] bytesImageNew, out Int32 Score)
        {
            Int32 res = -1;

            try
            {
                res = MIScanNative.MatchIrisData(bytesImageOld, bytesImageNew, out Score);
            }
            catch (Exception ex)
            {
                res = -1;
                WriteLog("MIScan.MatchIrisData: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }

            return res;
        }
        /// <summary>
        /// Called by the native library for each preview frame. It copies the image bytes out while
        /// the call is still active, decodes them into a Bitmap, and raises OnPreview. Failures
        /// become ErrorCode -1 on the CaptureData and are never thrown back into native code.
        /// </summary>
        private void p_CapturePreviwCallback(Int32 errorCode, ref BRIRATEC_IMAGE_QUALITY QltyInfo, ref BRIRATEC_IMAGE_DATA ImageData)
        {

            if (isRunning_CapturePreviwCallback) return;

            isRunning_CapturePreviwCallback = true;

            try
            {
                CaptureData ObjCaptureData = new CaptureData();

                ObjCaptureData._ErrorCode = errorCode;

                // On a nonzero native code no image is read; handlers still receive a CaptureData
                // with only ErrorCode set.
                if (errorCode == 0)
                {
                    /* 이미지 Native -> C# 으로 변환 */

                    if (ImageData.BitmapImageLen > 0)
                    {
                        byte[] ManagedArray = new byte[ImageData.BitmapImageLen];

                        try
                        {
                            Marshal.Copy(ImageData.BitmapImage, ManagedArray, 0, ImageData.BitmapImageLen);
                            // GDI+ reads the stream for as long as the bitmap lives, so it stays open.
                            ObjCaptureData._AutoCaptureBitmap = new Bitmap(new MemoryStream(ManagedArray));

                            // Quality and position are filled only after the bitmap decodes, so a
                            // decode failure leaves them at 0 alongside ErrorCode -1.
                            ObjCaptureData._Quality = QltyInfo.Quality;
                            ObjCaptureData._X = QltyInfo.X;
                            ObjCaptureData._Y = QltyInfo.Y;
                            ObjCaptureData._R = QltyInfo.R;
                        }
                        catch (Exception ex)
                        {
                            ObjCaptureData._ErrorCode = -1;
                            WriteLog("MIScan.p_CapturePreviwCallback.image: " + ex.ToString());
                        }
                        finally
                        {
                            // Blocks this callback until a full collection and the pending
                            // finalizers finish, once for every frame.
                            ManagedArray = null;
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                        }
                    }

                }

                // Handlers run before control returns to native code; the guard stays set
                // meanwhile, so preview calls that overlap a slow handler are dropped.
                if (OnPreview != null)
                    OnPreview(ObjCaptureData);


            }
            catch (Exception ex)
            {
                // Logged only: an exception must not unwind into the native caller.
                WriteLog("MIScan.p_CapturePreviwCallback: " + ex.ToString());
            }
            finally
            {
                // Cleared in finally, so an exception cannot leave the guard set and silence every
                // later preview.
                isRunning_CapturePreviwCallback = false;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

            }

        }
        /// <summary>
        /// Does the same conversion as the preview callback, but without a re-entrancy guard. The
        /// result also replaces the previous value of the ObjCaptureData field.
        /// </summary>
        private void p_CaptureCompleteCallBack(Int32 ErrorCode, ref BRIRATEC_IMAGE_QUALITY QltyInfo, ref BRIRATEC_IMAGE_DATA ImageData)
        {
            try
            {
                ObjCaptureData = new CaptureData();

                ObjCaptureData._ErrorCode = ErrorCode;

                if (ErrorCode == 0)
                {

                    /* 이미지 Native -> C# 으로 변환 */
                    if (ImageData.BitmapImageLen > 0)
                    {
                        byte[] ManagedArray = new byte[ImageData.BitmapImageLen];
                        try
                        {
                            Marshal.Copy(ImageData.BitmapImage, ManagedArray, 0, ImageData.BitmapImageLen);
                            // GDI+ reads the stream for as long as the bitmap lives, so it stays open.
                            ObjCaptureData._AutoCaptureBitmap = new Bitmap(new MemoryStream(ManagedArray));

                            ObjCaptureData._Quality = QltyInfo.Quality;
                            ObjCaptureData._X = QltyInfo.X;
                            ObjCaptureData._Y = QltyInfo.Y;
                            ObjCaptureData._R = QltyInfo.R;
                        }
                        catch (Exception ex)
                        {
                            ObjCaptureData._ErrorCode = -1;
                            WriteLog("MIScan.p_CaptureCompleteCallBack.image: " + ex.ToString());
                        }
                        finally
                        {
                            ManagedArray = null;
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                        }
                    }
                }

                if (OnCaptureCompleted != null)
                    OnCaptureCompleted(ObjCaptureData);

            }
            catch (Exception ex)
            {
                WriteLog("MIScan.p_CaptureCompleteCallBack: " + ex.ToString());
            }
            finally
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Hands the event to a new background thread, so handlers never run on the native caller's
        /// thread. Detection is registered in the constructor before anyone can subscribe, so with
        /// no handler yet it waits via wait(500); if still none is attached, the event is dropped.
        /// Handler exceptions are swallowed.
        /// </summary>
        private void p_DEVICE_DETECTION(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus)
        {
            Thread thr = new Thread(delegate ()
            {
                try
                {
                    if (OnDeviceDetection == null)
                        wait(500);

                    if (OnDeviceDetection != null)
                        OnDeviceDetection(DeviceName, dvcStatus);

                }
                catch { }
                finally
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();

                }

            });

            // Background, so a pending detection thread does not keep the process alive at exit.
            thr.IsBackground = true;
            thr.Start();
        }
        /// <summary>
        /// Each iteration sleeps 1 ms and pumps this thread's message queue twice, stopping once a
        /// handler is attached or MilliSecond reaches 0. With no handler, 500 passes take at least
        /// 500 ms.
        /// </summary>
        private void wait(int MilliSecond)
        {
            try
            {
                while (MilliSecond > 0)
                {
                    if (OnDeviceDetection != null)
                        break;

                    MilliSecond--;
                    Thread.Sleep(1);
                    Application.DoEvents();
                    Application.DoEvents();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the device info of the last successful Init; before that, the empty struct created
        /// in the constructor.
        /// </summary>
        public BRIRATEC_DEVICE_INFO GetDeviceInfo()
        {
            return deviceInfo;
        }
        /// <summary>
        /// Unlike the other wrappers, an exception here is logged but not rethrown, and -1 is
        /// returned.
        /// </summary>
        public Int32 Uninit()
        {
            Int32 res = -1;

            try
            {
                res = MIScanNative.UninitDevice();
            }
            catch (Exception ex)
            {
                WriteLog("MIScan.Uninit: " + ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return res;
        }

        /// <summary>
        /// Appends to one file per hour, named from the current year through hour, in
        /// MIScan_CSharp_Log under the startup folder. Each entry starts on a new line with a
        /// millisecond timestamp and a tab. Every failure is swallowed, so logging never throws
        /// into callers.
        /// </summary>
        private void WriteLog(string log)
        {
            try
            {
                string path = System.Windows.Forms.Application.StartupPath + "\\MIScan_CSharp_Log";
                string filename = "\\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                File.AppendAllText(path + filename, Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch { }
            finally
            {
                GC.Collect();
            }
        }



        /// <summary>
        /// Returns the startup folder with a trailing '/', or an empty string if it cannot be read;
        /// in that case ExtractNativeLibs writes to a bare relative file name.
        /// </summary>
        private string GetApplicationDirPath()
        {
            string dir = "";
            try
            {
                dir = System.Windows.Forms.Application.StartupPath;
            }
            catch { }

            if (dir.Trim().Length > 0)
            {
                if (!dir.EndsWith("/"))
                {
                    dir += "/";
                }
            }

            return dir;
        }

        /// <summary>
        /// Writes the embedded native library as MIScan.dll in the startup folder before any
        /// P/Invoke call loads it. An 8-byte IntPtr selects the MIScan_64 resource, otherwise
        /// MIScan_32 is used. The resources come from the assembly that called this method, which
        /// is this class's constructor. Any existing file is overwritten on each construction.
        /// </summary>
        private void ExtractNativeLibs()
        {
            System.Reflection.Assembly _Assembly = null;
            ResourceManager _ResourceManager = null;

            try
            {
                String appDirPath = this.GetApplicationDirPath();
                String dllName = "MIScan_32";
                String targetFile = appDirPath + "MIScan.dll";

                _Assembly = System.Reflection.Assembly.GetCallingAssembly();
                _ResourceManager = new System.Resources.ResourceManager("MIScan_Csharp.NativeResources", _Assembly);

                if (8 == IntPtr.Size)
                {
                    dllName = "MIScan_64";
                }

                try
                {
                    // A missing resource or a failed write ends in an exception here; it is logged
                    // and construction goes on.
                    byte[] byteArray = (byte[])_ResourceManager.GetObject(dllName);
                    File.WriteAllBytes(targetFile, byteArray);
                }
                catch (Exception ex)
                {
                    this.WriteLog("MIScan.ExtractNativeLibs: " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                this.WriteLog("MIScan.ExtractNativeLibs: " + ex.ToString());
            }
            finally
            {
                _ResourceManager = null;
                _Assembly = null;
            }

        }

    }
}

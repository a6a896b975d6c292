/*
 * Wraps the iris capture library object miScan. The constructor creates it and subscribes to its
 * device, preview and capture events. The public methods turn the library's integer codes into
 * Error text, with 0 for success and -1 for exceptions. GetConnectedDeviceList remembers the first
 * device name, which Init then opens as the model. CaptureIrisData wraps an automatic capture in
 * "Start" and "Stop" messages sent through _PipeClientCapture. OnPreview forwards each preview
 * frame the same way on its own thread.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using MIScan_Csharp;
using System.Windows.Forms;
using System.IO;

namespace MIScanClient
{
    public class Scanner : IDisposable
    {
        /// <summary>
        /// Device information from the last successful Init.
        /// </summary>
        public BRIRATEC_DEVICE_INFO deviceInfo;

        BRIRATEC_DEVICE_INFO ObjDeviceInfo;
        IrisData ObjCaptureIrisData;
        /// <summary>
        /// Carries the Start and Stop messages and the preview frames during a capture.
        /// </summary>
        PipeClientCapture _PipeClientCapture = null;

        #region variables

        /// <summary>
        /// resetError sets this to "Success", and LastErrorCode to 0, at the start of
        /// GetConnectedDeviceList, Init, Uninit and the three-argument GetImage. The constructor
        /// sets them to -1 and UnhandledException on failure.
        /// </summary>
        public string LastError = "";
        public int LastErrorCode = 0;
        string Success = "Success";
        public string UnhandledException = "Unhandled Exceptoin";
        public string base64Exception = "Invalid length for a Base-64 char array or string";
        MIScan miScan = null;
        BRIRATEC_IMAGE_DATA imageData = new BRIRATEC_IMAGE_DATA();
        byte[] bytesTemplateOld = null;
        /// <summary>
        /// Folder under the application's start-up directory.
        /// </summary>
        string datapath = Application.StartupPath + "\\IrisData";

        int xLoc = 0;
        int yLoc = 0;
        int radius = 0;
        byte[] galleryImg = null;
        byte[] probImg = null;
        int QualityL = 55;  // Quality lower threshold value
        int QualityU = 85;  // Quality upper threshold value
        int timeout = 50000;      // Capture timeout in milliseconds
        /// <summary>
        /// Model name taken from the first connected device. Init falls back to a fixed default
        /// when it is empty.
        /// </summary>
        string GblProductName = "";
        bool gallery = false;

        byte[] bytesImageOldData = null;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the library object and attaches its events before any other call. If this fails,
        /// miScan may stay null, and the error is kept in LastErrorCode and LastError instead of
        /// being thrown.
        /// </summary>
        public Scanner()
        {
            try
            {
                if (_PipeClientCapture == null)
                {
                    _PipeClientCapture = new PipeClientCapture();
                }
                miScan = new MIScan();
                miScan.OnDeviceDetection += new MIScan.OnDeviceDetectionHandler(this.OnDeviceDetection);
                miScan.OnPreview += new MIScan.OnPreviewDataHandler(this.OnPreview);
                miScan.OnCaptureCompleted += new MIScan.OnCaptureCompletedDataHandler(this.OnCaptureCompleted);
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Scanner.ex:" + ex.ToString());
                LastErrorCode = -1;
                LastError = UnhandledException;
            }
        }
        #endregion

        void resetError()
        {
            LastErrorCode = 0;
            LastError = Success;
        }

        #region Original Methods

        // Identifying connected Devices
        public int GetConnectedDeviceList(ref string Error)
        {
            // Returns the library's code even when devices were listed. ["A","B"] gives Error
            // "Connected Device :A, B" and GblProductName "A". With no device, Error stays empty
            // and the model name is left as it was.
            int ret = 0;
            Error = "";
            resetError();
            List<string> MIScan_ConnectedDevices = new List<string>();
            try
            {
                ret = miScan.GetConnectedDevices(MIScan_ConnectedDevices);
                if (ret != 0)
                {
                    HostService.WriteLog("Scanner.GetConnectedDeviceList() : " + miScan.GetErrDescription(ret));
                }
                if (MIScan_ConnectedDevices.Count > 0)
                {
                    Error = "Connected Device :" + String.Join(", ", MIScan_ConnectedDevices);
                    // One row per device in list order, so row 0 holds the first device reported.
                    DataTable dtModel = new DataTable();
                    dtModel.Columns.Add("Model", typeof(string));
                    for (int indexNo = 0; indexNo < MIScan_ConnectedDevices.Count; indexNo++)
                    {
                        dtModel.Rows.Add(MIScan_ConnectedDevices[indexNo]);
                    }
                    if (dtModel != null && dtModel.Rows.Count > 0)
                    {
                        GblProductName = Convert.ToString(dtModel.Rows[0][0]);
                    }
                    else
                    {
                        GblProductName = "";
                    }
                    MIScan_ConnectedDevices.Clear();
                }
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Scanner.GetConnectedDeviceList.ex:" + ex.ToString());
                ret = -1;
                Error = UnhandledException;
                MIScan_ConnectedDevices.Clear();
            }
            return ret;
        }

        // Device Initialization
        public int Init(ref string Error, string key = "")
        {
            // Opens the device named by GblProductName, which GetConnectedDeviceList sets,
            // including when it runs from OnDeviceDetection. On success deviceInfo receives the
            // filled device information. On failure Error holds the library's description of the
            // code.
            int ret = 0;
            Error = "";
            resetError();
            ObjDeviceInfo = new BRIRATEC_DEVICE_INFO();
            try
            {
                if (string.IsNullOrEmpty(GblProductName))
                {
                    GblProductName = "MIS100V2";
                }
                ret = miScan.Init(GblProductName, ref ObjDeviceInfo);
                if (ret != 0)
                {
                    Error = miScan.GetErrDescription(ret);
                }
                else
                {
                    Error = "Device Initialized";
                    deviceInfo = ObjDeviceInfo;
                }
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Scanner.Init.ex:" + ex.ToString());
                ret = -1;
                Error = UnhandledException;
            }
            return ret;
        }

        //Uninitialising the device
        public int Uninit(ref string Error)
        {
            // Returns the library's code. Error is "Success" for 0 and the library's description
            // otherwise.
            int ret = 0;
            Error = "";
            resetError();
            try
            {
                ret = miScan.Uninit();
                if (ret == 0)
                {
                    Error = Success;
                }
                else
                {
                    Error = miScan.GetErrDescription(ret);
                }
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Scanner.Uninit.ex:" + ex.ToString());
                ret = -1;
                Error = UnhandledException;

            }
            return ret;
        }

        #endregion

        #region Capture
        /// <summary>
        /// Runs one automatic capture and returns BMP bytes and quality. It sends Start, then calls
        /// AutoCapture with the caller's timeout. When that returns 0 with quality above 0, it
        /// reads the image as BMP and re-encodes it through BitmapToBytes. The finally block resets
        /// the position and quality fields and sends Stop on every path, including after an
        /// exception.
        /// </summary>
        public int CaptureIrisData(bool gallery, int timeOut, ref string Error, ref byte[] bitmapBytes, ref int quality)
        {
            int ret = 0;
            //Get raw image
            IrisData ObjIrisData = new IrisData();

            bitmapBytes = null;
            Error = "";

            // Sent before the try, so an exception from this call propagates to the caller instead
            // of returning -1.
            _PipeClientCapture.SendCapturePipe(null, "MantraClientServicePipeCapture", 1000, "Start");
            // capture image

            try
            {
                //Get raw image
                ret = miScan.AutoCapture(out quality, ref ObjIrisData, timeOut);
                if (ret == 0)
                {
                    if (quality > 0)
                    {
                        byte[] bytesImageData;
                        // ret takes the image read's code, so a failed read is what the method
                        // returns.
                        if ((ret = GetImage(out bytesImageData, IMAGE_FORMAT.BMP)) == 0)
                        {
                            if (bytesImageData != null)
                            {
                                using (MemoryStream imageStream = new MemoryStream(bytesImageData))
                                using (Image imageBitmap = Image.FromStream(imageStream))
                                {
                                    bitmapBytes = BitmapToBytes(imageBitmap);
                                }
                                Error = Success;
                                // On success Stop is sent here and again by the finally block.
                                _PipeClientCapture.SendCapturePipe(null, "MantraClientServicePipeCapture", 1000, "Stop");
                            }
                        }
                    }
                }
                else
                {
                    Error = miScan.GetErrDescription(ret);
                }
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Scanner.CaptureIrisData.ex:" + ex.ToString());
                Error = UnhandledException;
                // The finally block still runs before this return.
                return -1;
            }
            finally
            {
                this.xLoc = 0;
                this.yLoc = 0;
                this.radius = 0;
                this.QualityL = 55;
                this.QualityU = 85;
                GC.Collect();
                _PipeClientCapture.SendCapturePipe(null, "MantraClientServicePipeCapture", 1000, "Stop");
            }
            // A capture with no usable image (quality 0) is no success.
            if (ret == 0 && bitmapBytes == null)
                ret = -1;
            // Error is rebuilt from the final code and replaces any text set above. For -1 it is
            // the library's description of -1.
            if (ret == 0)
                Error = Success;
            else
                Error = miScan.GetErrDescription(ret);
            return ret;
        }

        //Get captured image in bytes array
        public int GetImage(out byte[] bytesImageData, IMAGE_FORMAT format)
        {
            // Requests the library's current image as BMP and keeps the array in
            // bytesImageOldData. The library's code is returned unchanged.
            string strError = String.Empty;
            //Get Bitmap image
            int ret = miScan.GetImage(out bytesImageData, IMAGE_FORMAT.BMP, 10);
            if (ret != 0)
            {
                strError = miScan.GetErrDescription(ret);
            }
            bytesImageOldData = bytesImageData;
            return ret;
        }

        /// <summary>
        /// Adds Error text around the two-argument GetImage: "Success" for 0, the library's
        /// description otherwise, and -1 with a null array when an exception occurs.
        /// </summary>
        public int GetImage(int imgFormat, out byte[] bytesImageData, ref string Error)
        {
            int ret = 0;
            Error = "";
            resetError();
            try
            {
                //Get Bitmap image
                ret = GetImage(out bytesImageData, (IMAGE_FORMAT)imgFormat);
                if (ret == 0)
                {
                    Error = Success;
                }
                else
                {
                    Error = miScan.GetErrDescription(ret);
                }
            }
            catch (Exception ex)
            {
                bytesImageData = null;
                HostService.WriteLog("Scanner.GetImage.ex:" + ex.ToString());
                ret = -1;
                Error = UnhandledException;
            }
            finally
            {

            }
            return ret;
        }

        public void OnCompleted(IrisData IrisDataAuto, ref byte[] bitmapBytes , ref byte[] isoTemplate, ref byte[] rawData, ref byte[] isoImage, ref int quality)
        {
            try
            {
            }
            catch (Exception ex)
            {

            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Saves the image as BMP into memory. ToArray still works after the stream is closed. A
        /// failure is rethrown as a plain Exception whose message is the original exception's full
        /// text.
        /// </summary>
        public byte[] BitmapToBytes(Image image)
        {
            try
            {
                byte[] bytes = new byte[] { };
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    image.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
                    memoryStream.Close();
                    bytes = memoryStream.ToArray();
                }
                return bytes;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input, and null only when encoding fails.
        /// </summary>
        public string BytesToBase64EncodedString(byte[] bytes)
        {
            try
            {
                if (bytes != null && bytes.Length > 0)
                {
                    return Convert.ToBase64String(bytes);
                }
                return "";
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Scanner.BytesToBase64EncodedString.ex:" + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns null for null or empty input. It also returns null for text that is not valid
        /// base64, such as "abc", and logs that case.
        /// </summary>
        public byte[] StringToBase64DecodedBytes(string Base64EbcodedString)
        {
            try
            {
                if (Base64EbcodedString != null && Base64EbcodedString.Length > 0)
                {
                    return Convert.FromBase64String(Base64EbcodedString);
                }
                return null;
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Scanner.StringToBase64DecodedBytes.ex:" + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same BMP encoding as BitmapToBytes but without error handling, so exceptions reach the
        /// caller.
        /// </summary>
        public byte[] imageToByteArray(Image imageIn)
        {
            MemoryStream ms = new MemoryStream();

            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

            return ms.ToArray();
        }

        #endregion

        #region Events
        /// <summary>
        /// Refreshes the device list on every attach or detach event, so GblProductName follows the
        /// first connected device. When no device remains, the previous name stays, because the
        /// list code writes it only when devices are found.
        /// </summary>
        private void OnDeviceDetection(string DeviceName, DEVICE_DETECTION_EVENT dvcStatus)
        {
            String strinfo = "";
            string Error = "";
            GetConnectedDeviceList(ref Error);
            if (dvcStatus == DEVICE_DETECTION_EVENT.EVENT_CONNECTED)
            {
                strinfo = "ATTACHED";
            }

            if (dvcStatus == DEVICE_DETECTION_EVENT.EVENT_DISCONNECTED)
            {
                strinfo = "DETACHED";
            }
        }
        //This method will gives the auto captured image
        
        private void OnCaptureCompleted(CaptureData ObjCaptureData)
        {
            try
            {
                if (ObjCaptureData.ErrorCode == 0)
                {
                    if (ObjCaptureData.AutoCaptureBitmap != null)
                    {
                        // Turns the circle's centre and radius into the top-left corner and side
                        // of its bounding square. Centre (320, 240) with radius 100 gives corner
                        // (220, 140) and side 200.
                        int X = ObjCaptureData.X - ObjCaptureData.R;
                        int Y = ObjCaptureData.Y - ObjCaptureData.R;
                        int iDiameter = ObjCaptureData.R + ObjCaptureData.R;

                        int Quality = ObjCaptureData.Quality;
                        Bitmap imageBitmap = new Bitmap(ObjCaptureData.AutoCaptureBitmap);
                    }
                }
                else
                {
                }
            }
            catch (Exception ex)
            {

            }
            finally
            {
                GC.Collect();
            }
        }
        
        //This method will gives the Preview image

        private void OnPreview(CaptureData ObjCaptureData)
        {
            // Each preview frame is sent on a new thread, so the callback returns without waiting
            // for the send. The bitmap is copied from ObjCaptureData inside that thread, and any
            // error there is swallowed.
            System.Threading.Thread thrd = new System.Threading.Thread(() =>
            {
                try
                {
                    if (ObjCaptureData.AutoCaptureBitmap != null)
                    {
                        using (Bitmap imageBitmap = new Bitmap(ObjCaptureData.AutoCaptureBitmap))
                        {
                            // Sends the frame with an empty command string, on the same channel
                            // name and numeric argument that CaptureIrisData uses for Start and
                            // Stop.
                            _PipeClientCapture.SendCapturePipe(imageBitmap, "MantraClientServicePipeCapture", 1000, "");
                        }
                    }
                }
                catch
                {

                }
                finally
                {
                    GC.Collect();
                    // Collecting, waiting for finalizers and collecting again also reclaims
                    // objects that are released only by their finalizers.
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            });
            thrd.Start();
        }
        #endregion

        public void Dispose()
        {
        }
    }
}

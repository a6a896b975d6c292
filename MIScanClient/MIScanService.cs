/*
 * Sits between the HTTP routes and the Scanner. Each method builds a new Scanner, makes one device
 * call, and copies the code and message into an MIScanResponse. Nothing in this class carries over
 * between requests. An exception becomes a response with the UNHANDLED_EXCEPTION code and that
 * enum member's name as text, so each method returns a response object in every case.
 */
using System;
using System.Drawing;

namespace MIScanClient
{
    public class MIScanService
    {
        #region  CaptureData

        public MIScanResponse Capture(MIScanRequest data)
        {
            MIScanResponse response = new MIScanResponse();

            int ret = 0;
            int quality = 0;

            byte[] byteImageData = null;

            string Error = "";
            string strErrorInfo = string.Empty;

            try
            {
                // A new Scanner also attaches a new set of library event handlers for this one
                // request.
                Scanner Objpartner = new Scanner();
                
                // An empty or missing TimeOut means 0. A non-numeric value such as "5s" throws,
                // and the answer carries the unhandled-exception code.
                int iTimeout = !string.IsNullOrEmpty(data.TimeOut) ? Convert.ToInt32(data.TimeOut) : 0;

                // To capture iris image
                ret = Objpartner.CaptureIrisData(data.Gallery, iTimeout, ref Error, ref byteImageData, ref quality);
                // On success the bitmap goes out as base64 together with the capture quality. On
                // failure only the code and message are set, so BitmapData stays null and Quality
                // stays 0.
                if (ret == (int)MIScanClientReturn.SUCCESS)
                {
                    {
                        response.ErrorCode = 0;
                        response.Error = Error;
                        response.BitmapData = Convert.ToBase64String(byteImageData); ;
                        response.Quality = quality;
                    }
                }
                else
                {
                    response.ErrorCode = ret;
                    response.Error = Error;
                }
            }
            catch (Exception ex)
            {
                // Error holds the enum member's name, not a library description.
                response.ErrorCode = (int)MIScanClientReturn.UNHANDLED_EXCEPTION;
                response.Error = MIScanClientReturn.UNHANDLED_EXCEPTION.ToString();
            }

            return response;
        }
        #endregion

        #region  GetImage
        public MIScanResponse GetImage(MIScanRequest data)
        {
            MIScanResponse response = new MIScanResponse();

            int ret = 0;
            string Error = "";
            byte[] byteImageData;

            try
            {
                Scanner Objpartner = new Scanner();

                //Get Bitmap image
                ret = Objpartner.GetImage(0, out byteImageData, ref Error);
                if (ret == (int)MIScanClientReturn.SUCCESS)
                {
                    response.ErrorCode = 0;
                    response.Error = Error;
                    response.BitmapData = Convert.ToBase64String(byteImageData);
                }
                else
                {
                    response.ErrorCode = ret;
                    response.Error = Error;
                }

            }
            catch (Exception ex)
            {
                response.ErrorCode = (int)MIScanClientReturn.UNHANDLED_EXCEPTION;
                response.Error = MIScanClientReturn.UNHANDLED_EXCEPTION.ToString();
            }
            return response;
        }
        #endregion
        
        #region  Info
        /// <summary>
        /// On success Error carries the device list, for example "Connected Device :A, B". With no
        /// devices it stays empty.
        /// </summary>
        public MIScanResponse info(MIScanRequest data)
        {
            MIScanResponse response = new MIScanResponse();

            int ret = 0;
            string Error = "";
            try
            {
                Scanner Objpartner = new Scanner();

                ret = Objpartner.GetConnectedDeviceList(ref Error);
                if (ret == (int)MIScanClientReturn.SUCCESS)
                {
                    response.ErrorCode = 0;
                    response.Error = Error;
                }

                else
                {
                    response.ErrorCode = ret;
                    response.Error = Error;
                }
            }
            catch (Exception ex)
            {
                response.ErrorCode = (int)MIScanClientReturn.UNHANDLED_EXCEPTION;
                response.Error = MIScanClientReturn.UNHANDLED_EXCEPTION.ToString();
            }
            return response;
        }

        #region Uninit
        /// <summary>
        /// Releases the device and passes the library's code and message on unchanged.
        /// </summary>
        public MIScanResponse Uninit()
        {
            MIScanResponse response = new MIScanResponse();

            int ret = 0;

            string Error = "";
            try
            {
                Scanner Objpartner = new Scanner();

                ret = Objpartner.Uninit(ref Error);

                if (ret == (int)MIScanClientReturn.SUCCESS)
                {
                    response.ErrorCode = 0;
                    response.Error = Error;
                }
                else
                {
                    response.ErrorCode = ret;
                    response.Error = Error;
                }

            }
            catch (Exception ex)
            {
                response.ErrorCode = (int)MIScanClientReturn.UNHANDLED_EXCEPTION;
                response.Error = MIScanClientReturn.UNHANDLED_EXCEPTION.ToString();
            }

            return response;
        }
        #endregion
        #endregion

    }
}

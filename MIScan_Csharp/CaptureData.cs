/*
 * Holds the result of one native preview or capture-complete callback: the error code, the decoded
 * bitmap, and the quality, X, Y and R values. MIScan's callbacks set the internal fields, and
 * other assemblies can only read them.
 */
using System;
using System.Drawing;

namespace MIScan_Csharp
{
    public class CaptureData
    {
        /// <summary>
        /// Stays null when the error code is nonzero, when no image bytes arrived, or when decoding
        /// failed.
        /// </summary>
        internal Bitmap _AutoCaptureBitmap = null;
        internal Int32 _ErrorCode = 0;
        internal Int32 _Quality = 0;
        internal Int32 _X = 0;
        internal Int32 _Y = 0;
        internal Int32 _R = 0;

        public Bitmap AutoCaptureBitmap
        {
            get { return _AutoCaptureBitmap; }
        }

        public Int32 ErrorCode
        {
            get { return _ErrorCode; }
        }

        public Int32 Quality
        {
            get { return _Quality; }
        }

        public Int32 X
        {
            get { return _X; }
        }

        public Int32 Y
        {
            get { return _Y; }
        }

        public Int32 R
        {
            get { return _R; }
        }

    }
}

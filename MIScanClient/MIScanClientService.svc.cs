/*
 * Declares serializable data contracts: a multi-scan response with an error code, description and
 * template string, and device information with identity, width, height, network and certificate
 * fields. It also declares a helper that sends either a text command or a JPEG-encoded frame to a
 * local named pipe. The helper connects, starts an asynchronous write and leaves the callback to
 * end the write and close the stream.
 */
namespace MIScanClient
{
    using System;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;
    using System.Text;
    using System.Net.NetworkInformation;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.IO.Pipes;
    using System.Diagnostics;
    using System.Security.Cryptography.X509Certificates;
    using System.Management;
    using System.Web;
    using System.Resources;
    using System.Web.UI.WebControls;
    using System.Web.UI;

    [DataContract()]
    public class MIScanMultiResponse
    {
        [DataMember()]
        public string ErrorCode
        {
            get { return _ErrorCode; }
            set { _ErrorCode = value; }
        }

        [DataMember()]
        public string ErrorDescription
        {
            get { return _ErrorDescription; }
            set { _ErrorDescription = value; }
        }

        [DataMember()]
        public string ISOTemplate
        {
            get { return _ISOTemplate; }
            set { _ISOTemplate = value; }
        }

        /// <summary>
        /// Empty-string defaults make an unset field serialize as "" rather than null.
        /// </summary>
        private string _ErrorCode = "";
        private string _ErrorDescription = "";
        private string _ISOTemplate = "";


    }

    [DataContract()]
    public class DeviceInfo1
    {
        [DataMember()]
        public string SerialNo
        {
            get { return _SerialNo; }
            set { _SerialNo = value; }
        }

        [DataMember()]
        public string Model
        {
            get { return _Model; }
            set { _Model = value; }
        }

        [DataMember()]
        public string Make
        {
            get { return _Make; }
            set { _Make = value; }
        }

        [DataMember()]
        public int Width
        {
            get { return _Width; }
            set { _Width = value; }
        }

        [DataMember()]
        public int Height
        {
            get { return _Height; }
            set { _Height = value; }
        }

        [DataMember()]
        public string LocalMac
        {
            get { return _LocalMac; }
            set { _LocalMac = value; }
        }

        [DataMember()]
        public string LocalIP
        {
            get { return _LocalIP; }
            set { _LocalIP = value; }
        }

        [DataMember()]
        public string SystemID
        {
            get { return _SystemID; }
            set { _SystemID = value; }
        }

        [DataMember()]
        public string PublicIP
        {
            get { return _PublicIP; }
            set { _PublicIP = value; }
        }

        [DataMember()]
        public string Certificate
        {
            get { return _Certificate; }
            set { _Certificate = value; }
        }

        /// <summary>
        /// Width and Height default to 0 and the strings to "", so a partly filled instance still
        /// serializes every member.
        /// </summary>
        private string _SerialNo = "";
        private string _Make = "";
        private string _Model = "";
        private int _Width = 0;
        private int _Height = 0;
        private string _LocalMac = "";
        private string _LocalIP = "";
        private string _SystemID = "";
        private string _PublicIP = "";
        private string _Certificate = "";

    }

    class PipeClientCapture
    {
        /// <summary>
        /// Connect blocks for up to TimeOut milliseconds and throws TimeoutException if no server
        /// is listening. That is the only exception caught here, so other errors, such as a null
        /// frame when a frame must be sent, reach the caller.
        /// </summary>
        public void SendCapturePipe(Bitmap frame, string PipeName, int TimeOut = 1000, string Commad = "")
        {
            try
            {
                NamedPipeClientStream pipeStream;
                pipeStream = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                pipeStream.Connect(TimeOut);

                Debug.WriteLine("[Client] Pipe connection established");
                byte[] buff = null;
                // Only the exact, case-sensitive text "Start" or "Stop" is sent as bytes in the
                // system default encoding, and the frame is ignored. Any other value, including
                // the default empty string, sends the frame as JPEG.
                if (Commad == "Start" || Commad == "Stop")
                {
                    buff = Encoding.Default.GetBytes(Commad);
                }
                else
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        frame.Save(ms, ImageFormat.Jpeg);
                        buff = ms.ToArray();
                    }
                }
                // The stream is passed as the async state so AsyncSend can close it, and this
                // method returns without waiting for the write.
                pipeStream.BeginWrite(buff, 0, buff.Length, AsyncSend, pipeStream);
            }
            catch (TimeoutException oEX)
            {

            }
        }

        /// <summary>
        /// Completion callback: ends the write, then flushes and closes the pipe. Errors, such as
        /// the server having disconnected, are swallowed.
        /// </summary>
        private void AsyncSend(IAsyncResult iar)
        {
            try
            {
                NamedPipeClientStream pipe = (NamedPipeClientStream)iar.AsyncState;
                pipe.EndWrite(iar);
                pipe.Flush();
                pipe.Close();
                pipe.Dispose();
            }
            catch (Exception ex)
            { }
        }
    }
}

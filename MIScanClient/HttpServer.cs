/*
 * Base class of the localhost server. Listen binds a TCP listener to the loopback address and
 * reports the outcome through ServerStatus. It then accepts connections in a loop, giving each
 * client to a new HttpProcessor on a background thread. Each processor calls back into the
 * abstract handlers for its request. Stop clears is_active and stops the listener, which makes the
 * blocked accept throw and ends Listen.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using static MIScanClient.HttpProcessor;

namespace MIScanClient
{
    public abstract class HttpServer
    {
        private TcpListener listener;

        /// <summary>
        /// Base address of the running listener, set in Listen. It stays empty before a successful
        /// start and after a bind failure.
        /// </summary>
        public string Url
        {
            get { return _url; }
        }
        /// <summary>
        /// Condition of the accept loop. Stop clears it, and nothing here sets it back to true.
        /// </summary>
        private bool is_active = true;
        private string _url = "";

        public HttpServer()
        {
        }

        /// <summary>
        /// True when any active TCP listener on the machine, on any local address, uses the given
        /// port.
        /// </summary>
        public static bool PortInUse(int port)
        {
            bool inUse = false;
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipProperties.GetActiveTcpListeners();
            foreach (IPEndPoint endPoint in ipEndPoints)
            {
                if (endPoint.Port == port)
                {
                    inUse = true;
                    break;
                }
            }
            return inUse;
        }
        public void Listen()
        {
            string info = "";
            try
            {
                info = "";
                _url = "";
                try
                {
                    //Listen on localhost as it allows websites to connect and board the data.
                    listener = new TcpListener(System.Net.IPAddress.Loopback, SvcMethods.NoSSLPort);
                    // ReuseAddress lets the port be bound again soon after an earlier listener on
                    // it has closed.
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    _url = "http://" + System.Net.IPAddress.Loopback.ToString() + ":" + SvcMethods.NoSSLPort.ToString() + "/";
                    info = "Success";
                    ServerStatus(true, Url, info);
                    info = "";
                }
                catch (Exception e)
                {
                    info = e.ToString();
                    ServerStatus(false, null, info);
                    return;
                }

                while (is_active)
                {
                    // Blocks until a client connects. After Stop it throws, which is how the loop
                    // ends.
                    TcpClient s = listener.AcceptTcpClient();
                    HttpProcessor processor = new HttpProcessor(s, this);
                    Thread thread = new Thread(new ThreadStart(processor.process));
                    // Background threads do not keep the process running when it exits.
                    thread.IsBackground = true;
                    thread.Start();
                    Thread.Sleep(1);
                    // Processes pending Windows messages on the calling thread between accepts.
                    Application.DoEvents();
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                // Stop ends the accept loop on purpose; any other end is reported, and the port freed.
                if (is_active)
                {
                    ServerStatus(false, null, ex.ToString());
                }
                Stop();
            }
        }

        /// <summary>
        /// The null check covers a call made before Listen has created the listener.
        /// </summary>
        public void Stop()
        {
            is_active = false;
            if (listener != null)
            {
                listener.Stop();
            }
        }

        public abstract void ServerStatus(bool status, string url, string info);
        public abstract void handleGETRequest(HttpProcessor p, string method);
        public abstract void handlePOSTRequest(HttpProcessor p, Stream inputData, string method);
        public abstract void handleOtherRequest(HttpProcessor p);
        public abstract void handlePreFlightRequest(HttpProcessor p);
    }
}

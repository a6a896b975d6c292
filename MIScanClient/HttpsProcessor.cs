using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace MIScanClient
{
    public class HttpsProcessor
    {
        private const int BUF_SIZE = 4096;
        private TcpClient socket;
        public SslStream sslStream = null;
        private HttpsServer httpServer;
        public StreamWriter outputStream;
        private int MAX_POST_SIZE = 2097152; //2MB
        public string http_method = "";
        public string http_url = "";
        public string http_protocol_versionstring = "";

        private Hashtable httpHeaders = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public HttpsProcessor(TcpClient s, HttpsServer srv)
        {
            this.socket = s;
            this.httpServer = srv;
            this.VERBS = new string[] { httpVERBS.GET.ToString(), httpVERBS.POST.ToString() };
            this.URLS = new string[] { "*", "/", SvcMethods.landing, SvcMethods.info, SvcMethods.capture, SvcMethods.getimage, SvcMethods.uninit };
        }

        string[] VERBS = null;
        string[] URLS = null;

        private string streamReadLine(Stream inputStream)
        {
            string data = "";
            try
            {
                while (true)
                {
                    int next_char;
                    next_char = inputStream.ReadByte();
                    if (next_char == '\n') { break; }
                    if (next_char == '\r') { continue; }
                    if (next_char == -1) { Thread.Sleep(1); continue; };
                    data += Convert.ToChar(next_char);
                }
            }
            catch (Exception) { }
            return data;
        }
        public void process()
        {
            try
            {
                sslStream = new SslStream(socket.GetStream());

                sslStream.AuthenticateAsServer(SvcMethods.sslCert, false, SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13, true);

                int request_ok = ParseAndValidateRequest();

                if (request_ok == 1)
                {
                    httpServer.handleOtherRequest(this); return;
                }

                if (request_ok == 2)
                { return; }


                if (ReadRequestHeaders() == false)
                { return; };


                if (this.http_method.ToUpper() == "GET")
                {
                    handleGETRequest(http_url);
                }
                else if (this.http_method.ToUpper() == "POST")
                {
                    handlePOSTRequest(http_url);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.ToString());
            }
            finally
            {
                try { socket.Close(); }
                catch (Exception ex) { }
            }
        }

        X509Certificate2 GetServerCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            X509Certificate2 certificate = null;

            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.1", true);
            certificate = certificates[0];

            return certificate;

        }

        string ReadMessage(SslStream sslStream)
        {
            // The end of the message is signaled using the
            // "<EOF>" marker.
            byte[] buffer = new byte[2048];
            StringBuilder messageData = new StringBuilder();
            int bytes = -1;
            do
            {
                // Read the client's test message.
                bytes = sslStream.Read(buffer, 0, buffer.Length);

                // Use Decoder class to convert from bytes to UTF8
                // in case a character spans two buffers.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                decoder.GetChars(buffer, 0, bytes, chars, 0);
                messageData.Append(chars);
                // Check for EOF or an empty message.
                if (messageData.ToString().IndexOf("<EOF>") != -1)
                {
                    break;
                }
            } while (bytes != 0);

            return messageData.ToString();
        }

        static void DisplaySecurityLevel(SslStream stream)
        {
            Console.WriteLine("Cipher: {0} strength {1}", stream.CipherAlgorithm, stream.CipherStrength);
            Console.WriteLine("Hash: {0} strength {1}", stream.HashAlgorithm, stream.HashStrength);
            Console.WriteLine("Key exchange: {0} strength {1}", stream.KeyExchangeAlgorithm, stream.KeyExchangeStrength);
            Console.WriteLine("Protocol: {0}", stream.SslProtocol);
        }
        static void DisplaySecurityServices(SslStream stream)
        {
            Console.WriteLine("Is authenticated: {0} as server? {1}", stream.IsAuthenticated, stream.IsServer);
            Console.WriteLine("IsSigned: {0}", stream.IsSigned);
            Console.WriteLine("Is Encrypted: {0}", stream.IsEncrypted);
        }
        static void DisplayStreamProperties(SslStream stream)
        {
            Console.WriteLine("Can read: {0}, write {1}", stream.CanRead, stream.CanWrite);
            Console.WriteLine("Can timeout: {0}", stream.CanTimeout);
        }
        static void DisplayCertificateInformation(SslStream stream)
        {
            Console.WriteLine("Certificate revocation list checked: {0}", stream.CheckCertRevocationStatus);

            X509Certificate localCertificate = stream.LocalCertificate;
            if (stream.LocalCertificate != null)
            {
                Console.WriteLine("Local cert was issued to {0} and is valid from {1} until {2}.",
                    localCertificate.Subject,
                    localCertificate.GetEffectiveDateString(),
                    localCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine("Local certificate is null.");
            }
            // Display the properties of the client's certificate.
            X509Certificate remoteCertificate = stream.RemoteCertificate;
            if (stream.RemoteCertificate != null)
            {
                Console.WriteLine("Remote cert was issued to {0} and is valid from {1} until {2}.",
                    remoteCertificate.Subject,
                    remoteCertificate.GetEffectiveDateString(),
                    remoteCertificate.GetExpirationDateString());
            }
            else
            {
                Console.WriteLine("Remote certificate is null.");
            }
        }
        static void DisplayUsage()
        {
            Console.WriteLine("To start the server specify:");
            Console.WriteLine("serverSync certificateFile.cer");
            Environment.Exit(1);
        }

        public int ParseAndValidateRequest()
        {
            try
            {
                string request = streamReadLine(sslStream);
                Console.WriteLine("Length: " + request.Length + " Request: " + request);

                string[] tokens = request.Split(' ');
                this.http_method = tokens[0].ToUpper();
                this.http_url = tokens[1];
                this.http_protocol_versionstring = tokens[2];

                if (tokens[0].ToUpper() == HttpsProcessor.httpVERBS.OPTIONS.ToString())
                {
                    handlePreFlightRequest();
                    return 2; // opr request is handled seperately hence sending different status message
                }

                if (!VERBS.Contains(this.http_method) || !URLS.Contains(this.http_url))
                {
                    return 1; // Not allowed or same as bad request.
                }

            }
            catch (Exception ex)
            {
                return 2;
            }
            return 0;
        }

        public bool ReadRequestHeaders()
        {
            string line;
            try
            {
                while ((line = streamReadLine(sslStream)) != null)
                {
                    if (line.Equals(""))
                    {
                        break;
                    }
                    int separator = line.IndexOf(':');
                    if (separator == -1)
                    {
                        return false;
                    }
                    string name = line.Substring(0, separator);
                    int pos = separator + 1;
                    while ((pos < line.Length) && (line[pos] == ' '))
                    {
                        pos++; // strip any spaces
                    }

                    string value = line.Substring(pos, line.Length - pos);
                    httpHeaders[name] = value;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        public void handleGETRequest(string method)
        {
            httpServer.handleGETRequest(this, method);

        }

        public void handlePOSTRequest(string method)
        {
            try
            {
                int content_len = 0;
                MemoryStream ms = new MemoryStream();
                if (this.httpHeaders.ContainsKey("Content-Length"))
                {
                    content_len = Convert.ToInt32(this.httpHeaders["Content-Length"]);
                    if (content_len > MAX_POST_SIZE) { return; }
                    byte[] buf = new byte[content_len];
                    int to_read = content_len;
                    while (to_read > 0)
                    {
                        int numread = this.sslStream.Read(buf, 0, Math.Min(BUF_SIZE, to_read));
                        if (numread == 0)
                        {
                            if (to_read == 0)
                            {
                                break;
                            }
                            else
                            {
                                return;
                            }
                        }
                        to_read -= numread;
                        ms.Write(buf, 0, numread);
                    }
                    ms.Seek(0, SeekOrigin.Begin);

                    httpServer.handlePOSTRequest(this, ms, method);
                }
                else
                {
                    httpServer.handlePOSTRequest(this, null, method);
                }
            }
            catch (Exception ex) { }


        }

        public void handlePreFlightRequest()
        {
            try
            {
                httpServer.handlePreFlightRequest(this);

            }
            catch (Exception ex) { HostService.WriteLog("handlePreFlightRequest: " + ex.ToString()); }

        }

        public void WriteSuccessResponse(string data, string content_type = "application/json; charset=utf-8")
        {
            try
            {
                string url = "";
                if (httpHeaders.ContainsKey("Origin") && Convert.ToString(httpHeaders["Origin"]) == "null" && SvcMethods.AllowedOrigins.Contains("null"))
                {
                    url = "*";
                }
                else if (httpHeaders.ContainsKey("Origin") && SvcMethods.AllowedOrigins.Contains(Convert.ToString(httpHeaders["Origin"])))
                {
                    url = httpHeaders["Origin"].ToString();
                }
                else
                {
                    url = this.httpServer.Url;
                }


                string len = (data == null) ? "0" : System.Text.Encoding.Default.GetByteCount(data).ToString();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("HTTP/1.1 200 OK");
                sb.AppendLine("Content-Type: " + content_type);
                sb.AppendLine("Content-Length: " + len);
                sb.AppendLine("Connection: Close");
                sb.AppendLine("Cache-Control: no-cache    ");
                sb.AppendLine("Access-Control-Allow-Origin: " + url);
                sb.AppendLine();
                sb.AppendLine(data);

                sslStream.Write(System.Text.Encoding.Default.GetBytes(sb.ToString()));

                sslStream.Close();
                sslStream.Flush();
                sslStream = null;
            }
            catch (Exception ex)
            {
                HostService.WriteLog("Success: " + ex.ToString());
            }
        }

        public void WriteLandingResponse()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("HTTP/1.1 200 OK");
                sb.AppendLine("Content-Type: text/html");
                sb.AppendLine();

                string data = HostService.GetLandingPage();
                if (string.IsNullOrEmpty(data) == false)
                {
                    sb.AppendLine(data);
                }
                else
                {
                    sb.AppendLine("<!DOCTYPE html>");
                    sb.AppendLine("<html xmlns=\"http://www.w3.org/1999/xhtml\">");
                    sb.AppendLine("<head><title>MIScanSvc Client Service</title></head>");
                    sb.AppendLine("<body>");
                    sb.AppendLine("<pre>You have created service for MIScanSvc</pre>");
                    sb.AppendLine("</body>");
                    sb.AppendLine("</html>");
                }

                sslStream.Write(System.Text.Encoding.Default.GetBytes(sb.ToString()));

                sslStream.Close();
                sslStream.Flush();
                sslStream = null;
            }
            catch (Exception ex)
            {
                HostService.WriteLog("LandingRes: " + ex.ToString());
            }
        }

        public void Write405Response()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("HTTP/1.1 405 Method Not Allowed");
                sb.AppendLine("Connection: Close");
                sb.AppendLine();

                sslStream.Write(System.Text.Encoding.Default.GetBytes(sb.ToString()));

                sslStream.Close();
                sslStream.Flush();
                sslStream = null;
            }
            catch (Exception ex)
            {
                HostService.WriteLog("405Response: " + ex.ToString());
            }
        }

        public void Write404Response()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("HTTP/1.1 404 Page Not Found");
                sb.AppendLine("Connection: Close");
                sb.AppendLine();

                sslStream.Write(System.Text.Encoding.Default.GetBytes(sb.ToString()));

                sslStream.Close();
                sslStream.Flush();
                sslStream = null;
            }
            catch (Exception ex)
            {
                HostService.WriteLog("404Response: " + ex.ToString());
            }
        }

        public void WritePreFlightResponse()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("HTTP/1.1 200 OK");
                sb.AppendLine("ACCESS-CONTROL-ALLOW-METHODS: OPTIONS,GET,POST");
                sb.AppendLine("Content-Type: application/json; charset=utf-8");
                sb.AppendLine("ACCESS-CONTROL-ALLOW-ORIGIN: *");
                sb.AppendLine("ACCESS-CONTROL-ALLOW-HEADERS: Content-Type");
                sb.AppendLine();

                sslStream.Write(System.Text.Encoding.Default.GetBytes(sb.ToString()));

                sslStream.Close();
                sslStream.Flush();
                sslStream = null;
            }
            catch (Exception ex)
            {
                HostService.WriteLog("PreFlight: " + ex.ToString());

            }
        }

        public enum httpVERBS
        {
            OPTIONS,
            GET,
            POST
        }
    }
}

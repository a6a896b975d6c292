/*
 * Handles one accepted TCP connection from start to end on its own thread. process peeks at the
 * first two bytes to choose plain HTTP or TLS. For plain HTTP it then reads the request line
 * (ParseAndValidateRequest), the headers (ReadRequestHeaders) and, for POST, the body. It then
 * calls the HttpServer subclass, which answers through the Write* methods. The instance fields
 * fill in that order: the request line fields, then httpHeaders, with outputStream used for the
 * reply. The TLS branch hands the same socket to an HttpsProcessor. process ends by flushing the
 * writer and closing the socket in its finally block.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MIScanClient
{
  public class HttpProcessor
  {
    #region Reserved Values

    /// <summary>
    /// Static, so every connection thread shares it. process replaces it with a new
    /// ClientHttpsServer at the start of each connection.
    /// </summary>
    static HttpsServer httpsServer = null;

    /// <summary>
    /// Only GET and POST go into the accepted verb list. OPTIONS is answered as a preflight before
    /// that check.
    /// </summary>
    public enum httpVERBS
    {
      OPTIONS,
      GET,
      POST
    };

    #endregion

    #region Global Variables

    /// <summary>
    /// Largest chunk asked for in one read of a POST body.
    /// </summary>
    private const int BUF_SIZE = 4096;
    private TcpClient socket;
    private HttpServer httpServer;
    private Stream inputStream;
    /// <summary>
    /// Public so the server subclass's replies can reach the writer. process sets it only in the
    /// plain HTTP branch.
    /// </summary>
    public StreamWriter outputStream;
    public SslStream sslStream;
    /// <summary>
    /// A POST whose Content-Length is above this limit is dropped without reading the body or
    /// writing an answer.
    /// </summary>
    private int MAX_POST_SIZE = (2 * 1024 * 1024); // 2MB

    public string http_method = "";
    public string http_url = "";
    public string http_protocol_versionstring = "";
    /// <summary>
    /// Keys compare case-insensitively, so "content-length" or "ORIGIN" is found by the lookups
    /// below. When a header is repeated, the last value is kept.
    /// </summary>
    private Hashtable httpHeaders = new Hashtable(StringComparer.OrdinalIgnoreCase);

    #endregion

    string[] VERBS = null;
    string[] URLS = null;
    /// <summary>
    /// process sets this from the peeked bytes. Its finally block checks it to decide whether there
    /// is an HTTP writer to flush.
    /// </summary>
    public string Http_Type = "";

    public HttpProcessor(TcpClient s, HttpServer srv)
    {
      this.socket = s;
      this.httpServer = srv;
      // Holds the enum names "GET" and "POST", which are compared with the uppercased request
      // verb.
      this.VERBS = new string[] { httpVERBS.GET.ToString(), httpVERBS.POST.ToString() };
      // Paths must match exactly. "/miscan/info?x=1" or "/miscan/info/" fails validation and is
      // answered by handleOtherRequest.
      this.URLS = new string[] { "*", "/", SvcMethods.landing, SvcMethods.info, SvcMethods.capture, SvcMethods.getimage, SvcMethods.uninit };
    }

    #region Private

    /// <summary>
    /// Reads one line byte by byte. It drops every \r and stops at \n or at end of stream, so "GET
    /// / HTTP/1.1\r\n" yields "GET / HTTP/1.1". Each byte becomes one char, so bytes above 127
    /// become Latin-1 characters rather than decoded UTF-8. Read errors are logged and the text
    /// read so far is returned, so the result is never null.
    /// </summary>
    private string streamReadLine(Stream inputStream)
    {
      string data = "";

      try
      {

        while (true)
        {
          int next_char = inputStream.ReadByte();
          if (next_char == '\n')
          {
            break;
          }

          if (next_char == '\r')
          {
            continue;
          }

          if (next_char == -1)
          {
            break;
          }

          data += Convert.ToChar(next_char);
        }
      }
      catch (Exception ex)
      {
        HostService.WriteLog("streamReadLine: " + ex.ToString());
      }
      return data;
    }

    #endregion

    #region Public

    /// <summary>
    /// Runs on the background thread that HttpServer.Listen starts for each client. Errors while
    /// choosing the protocol and reading the request line are logged and end the connection. Later
    /// errors are swallowed, and the finally block then tries to flush and close.
    /// </summary>
    public void process()
    {
      if (httpsServer != null)
      {
        httpsServer = null;
      }
      // A new HTTPS handler pair is built for every connection, even one that turns out to be
      // plain HTTP.
      httpsServer = new ClientHttpsServer();
      HttpsProcessor httpsProcessor = new HttpsProcessor(socket, httpsServer);
      try
      {
        try
        {
          Socket s = socket.Client;
          byte[] bytes = new byte[2];
          // Peek leaves both bytes in the socket buffer, so the chosen reader still sees the whole
          // request. Plain requests begin with letters ("GE", "PO", "OP"). A TLS handshake record
          // begins with a non-letter byte, which selects HTTPS.
          s.Receive(bytes, 0, 2, SocketFlags.Peek);
          if (!Char.IsLetter((char)bytes[0]) || !Char.IsLetter((char)bytes[1]))
          {
            Http_Type = "HTTPS";
          }
          else
          {
            Http_Type = "HTTP";
          }
          if (Http_Type == "HTTP")
          {
            // Reader and writer are separate buffered wrappers over the client's network stream.
            // Nothing reaches the client until the writer is flushed or closed.
            inputStream = new BufferedStream(socket.GetStream());
            outputStream = new StreamWriter(new BufferedStream(socket.GetStream()));
            // 0 means a GET or POST on an allowed path. 1 means a rejected verb or path, which
            // gets 405 through handleOtherRequest. 2 means either a preflight was already answered
            // or the line could not be parsed, and the connection just ends.
            int ret = ParseAndValidateRequest();
            if (ret != 0)
            {
              if (ret == 1)
              {
                httpServer.handleOtherRequest(this);
              }
              return;
            }
          }
          else
          {
            sslStream = new SslStream(socket.GetStream());
            // Handshakes with the certificate in SvcMethods.sslCert, without asking for a client
            // certificate, allowing TLS 1.1 to 1.3, and with a revocation check. A failed
            // handshake throws into the catch below and ends the connection.
            sslStream.AuthenticateAsServer(SvcMethods.sslCert, false, SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13, true);
            httpsProcessor.sslStream = sslStream;
            int ret = httpsProcessor.ParseAndValidateRequest();
            if (ret != 0)
            {
              if (ret == 1)
              {

              }
              return;
            }

          }
        }
        catch (Exception ex)
        {
          HostService.WriteLog("process: " + ex.ToString());
          return;
        }
        // Headers are read only after a valid request line. A header line without a colon ends the
        // connection without any answer.
        if (Http_Type == "HTTP")
        {
          if (ReadRequestHeaders() == false)
          {
            return;
          }
        }
        else
        {
          if (httpsProcessor.ReadRequestHeaders() == false)
          {
            return;
          }
        }
        // On the HTTP branch, validation has already limited the verb to GET or POST, so no other
        // case is handled here.
        if (Http_Type == "HTTP")
        {
          if (http_method.ToUpper() == httpVERBS.GET.ToString())
          {
            handleGETRequest(http_url);
          }
          else if (http_method.ToUpper() == httpVERBS.POST.ToString())
          {
            handlePOSTRequest(http_url);
          }
        }
        else
        {
          if (httpsProcessor.http_method.ToUpper() == httpVERBS.GET.ToString())
          {
            httpsProcessor.handleGETRequest(httpsProcessor.http_url);
          }
          else if (httpsProcessor.http_method.ToUpper() == httpVERBS.POST.ToString())
          {
            httpsProcessor.handlePOSTRequest(httpsProcessor.http_url);
          }
        }
      }
      catch (Exception ex)
      { }
      finally
      {
        try
        {
          if (Http_Type == "HTTP")
          {
            // Sends anything still buffered in the writer before the references are dropped and
            // the socket is closed.
            outputStream.Flush();
            inputStream = null;
            outputStream = null;
          }
          socket.Close();
        }
        catch (Exception ex)
        { }
      }
    }

    /// <summary>
    /// Writes the negotiated cipher, hash, key exchange and protocol of a TLS stream to the
    /// console.
    /// </summary>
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

    /// <summary>
    /// Prints subject and validity dates for the local and remote certificates, or a note for each
    /// side that has none.
    /// </summary>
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

    /// <summary>
    /// Prints start-up usage and then ends the whole process with exit code 1.
    /// </summary>
    static void DisplayUsage()
    {
      Console.WriteLine("To start the server specify:");
      Console.WriteLine("serverSync certificateFile.cer");
      Environment.Exit(1);
    }

    /// <summary>
    /// Splits the request line on single spaces. "POST /miscan/capture HTTP/1.1" gives method POST,
    /// URL /miscan/capture and version HTTP/1.1, and returns 0. A line with fewer than three parts
    /// throws on the index, is logged and returns 2. OPTIONS is answered at once and also returns
    /// 2, before its path is checked. "DELETE /miscan/info HTTP/1.1" returns 1.
    /// </summary>
    public int ParseAndValidateRequest()
    {
      try
      {
        string request = streamReadLine(inputStream);
        Console.WriteLine("Length: " + request.Length +  " Request: " + request);
        string[] tokens = request.Split(' ');
        http_method = tokens[0].ToUpper();
        http_url = tokens[1];
        http_protocol_versionstring = tokens[2];
        if (tokens[0].ToUpper() == httpVERBS.OPTIONS.ToString())
        {
          handlePreFlightRequest();
          return 2;
        }
        if (!VERBS.Contains(http_method) || !URLS.Contains(http_url))
        {
          return 1;
        }
        return 0;
      }
      catch (Exception ex)
      {
        HostService.WriteLog("ParseAndValidateRequest: " + ex.ToString());
      }
      return 2;
    }

    /// <summary>
    /// Reads "Name: value" lines until the blank line that ends the header block, storing each one
    /// in httpHeaders. Spaces after the colon are skipped, so "Content-Length:   42" stores "42".
    /// Returns false on a line without a colon or on a read error. streamReadLine gives "" at end
    /// of stream, so a header block that stops early still ends the loop with true.
    /// </summary>
    public bool ReadRequestHeaders()
    {
      string line;
      try
      {
        while ((line = streamReadLine(inputStream)) != null)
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
            pos++;
          }

          string value = line.Substring(pos, line.Length - pos);
          httpHeaders[name] = value;
        }
        return true;
      }
      catch (Exception ex)
      {
        HostService.WriteLog("ReadRequestHeaders: " + ex.ToString());
      }
      return false;
    }

    /// <summary>
    /// GET carries no body to read, so the call goes straight to the server subclass.
    /// </summary>
    public void handleGETRequest(string method)
    {
      httpServer.handleGETRequest(this, method);
    }

    /// <summary>
    /// Reads exactly Content-Length bytes into a memory stream and hands it to the server subclass,
    /// rewound to the start. Without that header the subclass gets a null stream instead. A length
    /// above MAX_POST_SIZE, or a body that ends early, returns with no answer written. A
    /// non-numeric or negative length throws, is logged, and also gets no answer.
    /// </summary>
    public void handlePOSTRequest(string method)
    {
      try
      {
        int content_len = 0;

        MemoryStream ms = new MemoryStream();
        if (this.httpHeaders.ContainsKey("Content-Length"))
        {
          content_len = Convert.ToInt32(this.httpHeaders["Content-Length"]);
          if (content_len > MAX_POST_SIZE)
          {
            return;
          }

          byte[] buf = new byte[content_len];
          int to_read = content_len;
          while (to_read > 0)
          {
            // Reads chunks of at most BUF_SIZE into the start of buf and appends each to ms. For
            // Content-Length 10000 the reads ask for 4096, 4096 and then 1808 bytes, and more
            // rounds follow when the network returns less.
            int numread = this.inputStream.Read(buf, 0, Math.Min(BUF_SIZE, to_read));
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
          // Rewinds so the deserializer starts at the first body byte.
          ms.Seek(0, SeekOrigin.Begin);

          httpServer.handlePOSTRequest(this, ms, method);
        }
        else
        {
          httpServer.handlePOSTRequest(this, null, method);
        }
      }
      catch (Exception ex)
      {
        HostService.WriteLog("handlePOSTRequest: " + ex.ToString());
      }
    }

    public void handlePreFlightRequest()
    {
      try
      {
        httpServer.handlePreFlightRequest(this);
      }
      catch (Exception ex)
      {
        HostService.WriteLog("handlePreFlightRequest: " + ex.ToString());
      }
    }

    /// <summary>
    /// Writes a 200 answer carrying data and closes the writer, which sends it. The request's
    /// Origin header decides the Access-Control-Allow-Origin value.
    /// </summary>
    public void WriteSuccessResponse(string data, string content_type = "application/json; charset=utf-8")
    {
      try
      {
        string access_Control_Allow_Origin = "";
        if (httpHeaders.ContainsKey("Origin") && Convert.ToString(httpHeaders["Origin"]) == "null" && SvcMethods.AllowedOrigins.Contains("null"))
        {
          access_Control_Allow_Origin = "*";
        }
        else if (httpHeaders.ContainsKey("Origin") && SvcMethods.AllowedOrigins.Contains(Convert.ToString(httpHeaders["Origin"])))
        {
          access_Control_Allow_Origin = httpHeaders["Origin"].ToString();
        }
        else
        {
          access_Control_Allow_Origin = httpServer.Url;
        }
        // Counts bytes in the writer's encoding rather than characters. This writer was built
        // without an encoding, so it uses UTF-8, and a body of "é" counts as 2.
        string getDataLength = (data == null ? "0" : outputStream.Encoding.GetByteCount(data).ToString());
        // WriteLine ends each line with the writer's newline, which is CRLF on Windows, as HTTP
        // headers require.
        outputStream.WriteLine("HTTP/1.1 200 OK");
        outputStream.WriteLine("Content-Type: " + content_type);
        outputStream.WriteLine("Content-Length: "+ getDataLength);
        outputStream.WriteLine("Connection: Close");
        outputStream.WriteLine("Cache-Control: no-cache    ");
        outputStream.WriteLine("Access-Control-Allow-Origin: " + access_Control_Allow_Origin);
        outputStream.WriteLine("");
        outputStream.WriteLine(data);
        // Closing flushes what is still buffered, so the whole answer goes out here.
        outputStream.Close();
      }
      catch (Exception ex)
      {
        HostService.WriteLog("Success: " + ex.ToString());
      }
    }

    /// <summary>
    /// Serves the text from HostService.GetLandingPage() as HTML, or a built-in page when that is
    /// null or empty. No Content-Length is sent, so the closed connection marks the end of the
    /// body.
    /// </summary>
    public void WriteLandingResponse()
    {
      try
      {
        outputStream.WriteLine("HTTP/1.1 200 OK");
        outputStream.WriteLine("Content-Type: text/html");
        outputStream.WriteLine("");
        string landingpage = HostService.GetLandingPage();
        if (!string.IsNullOrEmpty(landingpage))
        {
          outputStream.WriteLine(landingpage);
        }
        else
        {
          outputStream.WriteLine("<!DOCTYPE html>");
          outputStream.WriteLine("<html xmlns=\"http://www.w3.org/1999/xhtml\">");
          outputStream.WriteLine("<head><title>MIScanSvc Client Service</title></head>");
          outputStream.WriteLine("<body>");
          outputStream.WriteLine("<pre>You have created service for MIScanSvc</pre>");
          outputStream.WriteLine("</body>");
          outputStream.WriteLine("</html>");
        }
        outputStream.Close();
      }
      catch (Exception ex)
      {
        HostService.WriteLog("LandingRes: " + ex.ToString());
      }
    }

    /// <summary>
    /// Sends a status line with no body and closes the writer, so nothing more can be written for
    /// this request.
    /// </summary>
    public void Write405Response()
    {
      try
      {
        outputStream.WriteLine("HTTP/1.1 405 Method Not Allowed");
        outputStream.WriteLine("Connection: Close");
        outputStream.WriteLine("");
        outputStream.Close();
      }
      catch (Exception ex)
      {
        HostService.WriteLog("405Response: " + ex.ToString());
      }
    }
    /// <summary>
    /// Like Write405Response, closes the writer after a bodyless status, so this must be the last
    /// write.
    /// </summary>
    public void Write404Response()
    {
      try
      {
        outputStream.WriteLine("HTTP/1.1 404 Page Not Found");
        outputStream.WriteLine("Connection: Close");
        outputStream.WriteLine("");
        outputStream.Close();
      }
      catch (Exception ex)
      {
        HostService.WriteLog("404Response: " + ex.ToString());
      }
    }
    /// <summary>
    /// Allows OPTIONS, GET and POST from any origin with a Content-Type request header. A browser
    /// needs this answer before it sends a JSON POST from a page.
    /// </summary>
    public void WritePreFlightResponse()
    {
      try
      {
        outputStream.WriteLine("HTTP/1.1 200 OK");
        outputStream.WriteLine("ACCESS-CONTROL-ALLOW-METHODS: OPTIONS,GET,POST");
        outputStream.WriteLine("Content-Type: application/json; charset=utf-8");
        outputStream.WriteLine("ACCESS-CONTROL-ALLOW-ORIGIN: *");
        outputStream.WriteLine("ACCESS-CONTROL-ALLOW-HEADERS: Content-Type");
        outputStream.WriteLine("");
        outputStream.Close();
      }
      catch (Exception ex)
      {
        HostService.WriteLog("PreFlight: " + ex.ToString());
      }
    }
    #endregion
  }
}

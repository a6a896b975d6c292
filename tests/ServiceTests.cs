using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MIScanClient;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's web API on 127.0.0.1:8035, started as MIScanSvc.OnStart starts it.
    /// </summary>
    public class ServiceHost : IDisposable
    {
        public ServiceHost()
        {
            string error = "";
            HostService.scanner = new Scanner();
            Assert.True(HostService.Start<MIScanService>(new Uri("https://localhost:8035/miscan"), ref error));
            // The listeners start, and the TLS certificate is loaded, on threads of their own.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (Call.Tls("GET", "/miscan") != null)
                    {
                        break;
                    }
                }
                catch (SocketException)
                {
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            HostService.Stop();
        }
    }

    [CollectionDefinition("Port 8035")]
    public class Port8035 : ICollectionFixture<ServiceHost>
    {
    }

    /// <summary>
    /// One request on its own connection, the way a page's script sends it.
    /// </summary>
    static class Call
    {
        public static string Http(string method, string path, string body = null, string headers = "")
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 8035))
            {
                return Send(client.GetStream(), method, path, body, headers);
            }
        }

        /// <summary>
        /// Null when the TLS handshake fails.
        /// </summary>
        public static string Tls(string method, string path, string body = null)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 8035))
            using (SslStream ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true))
            {
                try
                {
                    ssl.AuthenticateAsClient("localhost");
                }
                catch (Exception)
                {
                    return null;
                }
                Assert.Equal("CN=localhost", new X509Certificate2(ssl.RemoteCertificate).Subject);
                return Send(ssl, method, path, body, "");
            }
        }

        static string Send(Stream stream, string method, string path, string body, string headers)
        {
            string request = method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:8035\r\n" + headers;
            if (body != null)
            {
                request += "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n";
            }
            byte[] bytes = Encoding.ASCII.GetBytes(request + "\r\n" + body);
            stream.Write(bytes, 0, bytes.Length);
            return new StreamReader(stream).ReadToEnd();
        }

        public static MIScanResponse Json(string response)
        {
            Assert.StartsWith("HTTP/1.1 200 OK", response);
            // The service ends its lines with the platform's newline.
            string body = response.Replace("\r\n", "\n");
            body = body.Substring(body.IndexOf("\n\n") + 2);
            return (MIScanResponse)new DataContractJsonSerializer(typeof(MIScanResponse)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(body)));
        }
    }

    [Collection("Port 8035")]
    public class ServiceTests
    {
        [Fact]
        public void LandingPageAnswersAndOtherPathsAreNotAllowed()
        {
            string landing = Call.Http("GET", "/miscan");
            Assert.StartsWith("HTTP/1.1 200 OK", landing);
            Assert.Contains("Content-Type: text/html", landing);
            Assert.Contains("<title>MIScan Client Service</title>", landing);

            Assert.StartsWith("HTTP/1.1 405 Method Not Allowed", Call.Http("GET", "/miscan/other"));
        }

        [Fact]
        public void InfoInitialisesTheDeviceAndDescribesIt()
        {
            MIScanResponse info = Call.Json(Call.Http("POST", "/miscan/info"));

            Assert.Equal("0", info.ErrorCode);
            Assert.Equal("Device Initialized", info.ErrorDescription);
            Assert.Equal("MIS100V2", info.DeviceInfo1.Model);
            Assert.Equal(HostService.scanner.deviceInfo.SerialNo, info.DeviceInfo1.SerialNo);
            Assert.Equal(640, info.DeviceInfo1.Width);
            Assert.Equal(480, info.DeviceInfo1.Height);
            Assert.Equal(HostService.GetMacAddress(), info.DeviceInfo1.LocalMac);
            Assert.Equal(HostService.GetIPAddress(), info.DeviceInfo1.LocalIP);
        }

        [Fact]
        public void CaptureThenGetImageReturnTheFrame()
        {
            byte[] frame = Frames.Show(330, 250, 40);
            Call.Http("POST", "/miscan/info");

            MIScanResponse capture = Call.Json(Call.Http("POST", "/miscan/capture", "{\"TimeOut\":10}"));
            Assert.Equal("0", capture.ErrorCode);
            Assert.True(capture.Quality > 0);
            using (Image image = Image.FromStream(new MemoryStream(Convert.FromBase64String(capture.BitmapData))))
            {
                Assert.Equal(new Size(640, 480), image.Size);
            }

            MIScanResponse image0 = Call.Json(Call.Http("POST", "/miscan/getimage", "{\"ImgFormat\":0}"));
            Assert.Equal("0", image0.ErrorCode);
            Assert.Equal(Convert.ToBase64String(frame), image0.ImgData);
        }

        [Fact]
        public void CaptureBeforeInfoFailsWithTheDeviceError()
        {
            Frames.Show(330, 250, 40);
            Call.Http("POST", "/miscan/uninit");

            MIScanResponse capture = Call.Json(Call.Http("POST", "/miscan/capture", "{\"TimeOut\":1}"));

            Assert.NotEqual("0", capture.ErrorCode);
            Assert.Equal("Device not initialized", capture.ErrorDescription);
            Assert.Null(capture.BitmapData);
        }

        [Fact]
        public void UninitAnswersSuccessOnceInitialisedOnly()
        {
            Call.Http("POST", "/miscan/info");

            Assert.Equal("0", Call.Json(Call.Http("POST", "/miscan/uninit")).ErrorCode);
            Assert.NotEqual("0", Call.Json(Call.Http("POST", "/miscan/uninit")).ErrorCode);
        }

        [Fact]
        public void PreflightAnswersWithTheCorsHeaders()
        {
            string preflight = Call.Http("OPTIONS", "/miscan/capture");

            Assert.StartsWith("HTTP/1.1 200 OK", preflight);
            Assert.Contains("ACCESS-CONTROL-ALLOW-ORIGIN: *", preflight);
            Assert.Contains("ACCESS-CONTROL-ALLOW-METHODS: OPTIONS,GET,POST", preflight);
            Assert.Contains("ACCESS-CONTROL-ALLOW-HEADERS: Content-Type", preflight);
        }

        [Fact]
        public void OnlyAllowedOriginsMayReadTheAnswers()
        {
            // AllowedOrigins in Tests.dll.config, as in the service's .config file.
            Assert.Contains("Access-Control-Allow-Origin: https://enrol.test", Call.Http("POST", "/miscan/info", null, "Origin: https://enrol.test\r\n"));

            string other = Call.Http("POST", "/miscan/info", null, "Origin: https://other.test\r\n");
            Assert.StartsWith("HTTP/1.1 200 OK", other);
            Assert.DoesNotContain("https://other.test", other);
            Assert.DoesNotContain("Access-Control-Allow-Origin: *", Call.Http("POST", "/miscan/info", null, "Origin: null\r\n"));
        }

        [Fact]
        public void StopClosesThePortAndStartOpensItAgain()
        {
            Assert.True(HostService.Stop());
            Thread.Sleep(200);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8035));

            new ServiceHost();
            Assert.StartsWith("HTTP/1.1 200 OK", Call.Http("GET", "/miscan"));
        }

        [Fact]
        public void TlsServesTheLandingPageAndInfo()
        {
            Assert.Contains("<title>MIScan Client Service</title>", Call.Tls("GET", "/miscan"));

            MIScanResponse info = Call.Json(Call.Tls("GET", "/miscan/info"));
            Assert.Equal("0", info.ErrorCode);
            Assert.Equal("MIS100V2", info.DeviceInfo1.Model);
        }

    }

    /// <summary>
    /// The service as the service control manager starts and stops it; outside the collection
    /// above, as it starts and stops the web API of its own.
    /// </summary>
    public class ServiceStartTests
    {
        [Fact]
        public void ServiceStartChecksForUpdatesAndInstallsANewerOne()
        {
            string version = "9.0." + Environment.TickCount % 10000;
            string feed = Path.GetTempFileName();
            File.WriteAllText(feed, version + "\nSharper previews\n");
            Environment.SetEnvironmentVariable("MISCAN_UPDATE_FEED", feed);
            Type svcType = Type.GetType("MIScanClientWinSvc.MIScanSvc, MIScanClientWinSvc");
            object svc = Activator.CreateInstance(svcType, true);

            svcType.GetMethod("OnDebug").Invoke(svc, null);
            string log = "";
            for (int i = 0; i < 100 && !log.Contains("Successfully updated to version " + version); i++)
            {
                Thread.Sleep(100);
                log = string.Concat(Directory.GetFiles(Path.GetTempPath() + "MIScanClientService_Log").Select(File.ReadAllText));
            }
            svcType.GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(svc, null);

            Assert.Contains("Successfully updated to version " + version, log);
            Assert.Contains("Sharper previews", log);
        }
    }
}

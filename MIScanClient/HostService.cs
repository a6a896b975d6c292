/*
 * Hosts the client's local listeners and the Windows plumbing around them. Start runs a plain HTTP
 * listener and an HTTPS listener on background threads, and Stop shuts both down and deletes the
 * netsh SSL binding. Private helpers write certificate files from the CertResource resources into
 * a temp folder, import them into Windows certificate stores, reserve the URL and bind the
 * certificate to SvcMethods.SSLPort through netsh and certutil, then delete the extracted files.
 * Other helpers build machine identifiers from WMI and network data, and WriteLog appends
 * timestamped lines to hourly files. Most methods swallow their exceptions and return false, null
 * or an empty string instead.
 */
namespace MIScanClient
{
    using System;
    using System.Web;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Resources;
    using System.Management;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;

    public static class HostService
    {
        /// <summary>
        /// Shared reference that nothing in this class assigns; it stays null until code elsewhere
        /// sets it.
        /// </summary>
        public static Scanner scanner = null;
        public static string PublicIP = "";
        public static int MatchThreshold = 500;
        /// <summary>
        /// WriteLog uses this to join the log folder and file name. GetTempPath appends "/"
        /// instead, so paths built here can mix both separators, which Windows accepts.
        /// </summary>
        public static string PathSeparator = "\\";
        /// <summary>
        /// These paths are computed once, when the class is first used, so they keep whatever
        /// folder GetTempPath returned then. ExtractCertificate writes to GetTempPath() plus the
        /// same file names, and the two must match for the loaders to find the files.
        /// </summary>
        static string RootCAR2Path = GetTempPath() + "mantra_localhost_ca.cer";
        static string Sha256CAG3Path = GetTempPath() + "GlobalSign_Non_Public_SHA256_CA_G3.cer";
        static string pfxPath = GetTempPath() + "CEIS1602167783Pfx.pfx";
        static string certPath = GetTempPath() + "CEIS1602167783Cer.cer";
        /// <summary>
        /// Current listeners. StartClientServer replaces them and StopClientServer sets them back
        /// to null.
        /// </summary>
        static HttpsServer httpsServer = null;
        static HttpServer httpServer = null;

        /// <summary>
        /// Win32 call used by WindowsDirectory. It is called first with a null buffer to learn the
        /// size needed, then again to fill a buffer of that size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint GetWindowsDirectory(StringBuilder lpBuffer, uint uSize);

        /// <summary>
        /// The return value reflects only StartClientServer. TLS binding and certificate import
        /// are not performed here.
        /// </summary>
        public static bool Start<TService>(Uri baseAddress, ref string error)
        {
            bool SSLEnabled = false;
            if (baseAddress.ToString().ToLower().StartsWith("https"))
            {
                SSLEnabled = true;
            }

            return StartClientServer();
        }
        /// <summary>
        /// Stops the listeners and then removes the netsh binding on port 8035. Any exception makes
        /// the result false.
        /// </summary>
        public static bool Stop()
        {
            try
            {
                StopClientServer();
                UnBindSSL();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Forces a collection after teardown, whether it succeeded or not.
                GC.Collect();
            }
        }

        /// <summary>
        /// Appends one line per call to a file named by the current hour (format yyyyMMddHH), so
        /// each hour gets its own file. Each line starts with a newline, then a millisecond
        /// timestamp, a tab and the text. Every failure, including a locked file, is ignored, so
        /// logging never throws to its caller.
        /// </summary>
        public static void WriteLog(string log)
        {
            try
            {
                string dirPath = Path.GetTempPath() + "MIScanClientService_Log";
                string logFile = PathSeparator + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                File.AppendAllText(dirPath + logFile, Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds the certificate to SvcMethods.SSLPort, the port that UnBindSSL and the URL
        /// reservation use too.
        /// </summary>
        private static bool BindSSL()
        {
            try
            {
                // An existing binding on the port is removed first, because netsh will not add an
                // sslcert entry for an ipport that already has one.
                UnBindSSL();

                #region AddURLPermission
                // Any failure of the URL reservation is ignored, including a reservation left by
                // an earlier run, so binding continues either way.
                try
                {
                    Process process = new Process();
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                    // Reserves https on every host name at the SSL port for the Everyone account,
                    // so a process without admin rights can register that URL with http.sys.
                    process.StartInfo.Arguments = string.Format("http add urlacl url=https://+:{0}/ user=Everyone", SvcMethods.SSLPort);
                    process.Start();
                    // Standard output is read to the end before WaitForExit. In this order the
                    // child cannot block on a full redirected pipe while this thread waits for it
                    // to exit.
                    string urlStdOut = process.StandardOutput.ReadToEnd();
                    Console.WriteLine(urlStdOut);
                    process.WaitForExit();
                    WriteLog("AddURL: " + urlStdOut);
                    int Netstats = process.ExitCode;
                }
                catch (Exception ex1)
                { }
                #endregion

                #region Bind SSL certificate to the port using netsh
                // Writes the embedded .cer to certPath. If extraction failed, the constructor
                // below throws, and the method logs the error and returns false.
                ExtractCertificate("CEIS1602167783Cer", "CEIS1602167783Cer.cer");
                X509Certificate2 cert = new X509Certificate2(certPath);
                Process ssl = new Process();
                ssl.StartInfo.UseShellExecute = false;
                ssl.StartInfo.RedirectStandardOutput = true;
                ssl.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                // netsh looks the thumbprint up in the local machine My store by default, so a
                // matching certificate with its private key must already be in that store. The
                // doubled braces emit literal braces around the app id GUID.
                ssl.StartInfo.Arguments = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}} clientcertnegotiation=enable",
                    SvcMethods.SSLPort, cert.Thumbprint, "233bb249-37d9-42d0-9179-70d7c05cfbb0");
                ssl.Start();
                string sslStdOut = ssl.StandardOutput.ReadToEnd();
                Console.WriteLine(sslStdOut);
                ssl.WaitForExit();
                WriteLog("BindSSL: " + sslStdOut);
                int SSlExitCode = ssl.ExitCode;
                #endregion

                // True means both netsh runs finished without an exception, whatever they printed.
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("BindSSL.ex: " + ex.ToString());
            }
            finally
            {
                // The extracted .cer is deleted on every path, whether binding succeeded or
                // failed.
                DeleteFile("CEIS1602167783Cer.cer");
            }
            return false;
        }
        /// <summary>
        /// Deletes the sslcert binding for the port on all addresses. A missing binding raises no
        /// exception here, so the result is true whenever netsh could be started.
        /// </summary>
        private static bool UnBindSSL()
        {
            try
            {
                #region UnBind SSLPfx url using netsh
                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                process.StartInfo.Arguments = string.Format("http delete sslcert ipport=0.0.0.0:{0}", SvcMethods.SSLPort);
                process.Start();
                string stdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                WriteLog("UnBindSSL: " + stdOut);
                int Netstats = process.ExitCode;
                #endregion

                return true;
            }
            catch (Exception ex1)
            {
                WriteLog("UnBindSSL.ex: " + ex1.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return false;
        }

        /// <summary>
        /// Loads the embedded PFX twice using the resource phrase: once into the shared
        /// SvcMethods.sslCert, then as an X509Certificate2. That second copy is added to the local
        /// machine and current user My stores.
        /// </summary>
        private static bool ImportSSLPfx()
        {
            ExtractCertificate("CEIS1602167783Pfx", "CEIS1602167783Pfx.pfx");
            X509Certificate2 certificate = null;

            try
            {
                // PersistKeySet keeps the private key in its key container after these objects are
                // released, and the store entries added below rely on that key. Exportable allows
                // the key to be exported later.
                SvcMethods.sslCert = new X509Certificate(pfxPath, GetPhrase(), X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                WriteLog("CreateCertObject.ex: " + ex.ToString());
                // An early return leaves the extracted PFX on disk. The finally block in ImportSSL
                // removes it.
                return false;
            }

            try
            {
                certificate = new X509Certificate2(pfxPath, GetPhrase(), X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                WriteLog("GetCertObject.ex: " + ex.ToString());
                return false;
            }

            #region Add X509Certificat to LocalMachine\My certificate store
            // Open sits outside the try, so a failure to open propagates to the caller. For
            // example, the machine store needs administrator rights to write. A failing Add is
            // only logged, and the method moves on to the user store.
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            catch (Exception ex)
            {
                WriteLog("ImportSSLPfx.My.LocalMachine.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            #endregion

            #region Add X509Certificat to CurrentUser\My certificate store
            store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            catch (Exception ex)
            {
                WriteLog("ImportSSLPfx.My.CurrentUser.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            #endregion

            // Returns true once both store attempts have run, even if either Add failed.
            return true;
        }

        private static bool ImportSSL()
        {
            try
            {
                // Order matters here. The CA goes in first, then ImportSSLPfx writes the PFX file
                // that certutil reads below.
                ImportRootCAR2();
                ImportSSLPfx();

                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "certutil.exe");
                // -f makes certutil replace an existing entry, so repeated runs do not fail on a
                // duplicate.
                process.StartInfo.Arguments = string.Format("-f -p {0} -importPFX  {1}", GetPhrase(), pfxPath);
                process.Start();
                string stdOut = process.StandardOutput.ReadToEnd();
                WriteLog("ImportSSL.ex: " + stdOut);
                process.WaitForExit();
                int Netstats = process.ExitCode;

                return true;
            }
            catch (Exception ex)
            {
                WriteLog("ImportSSL.ex: " + ex.ToString());
            }
            finally
            {
                // The PFX written by ImportSSLPfx is deleted only here, after certutil has read
                // it.
                DeleteFile("CEIS1602167783Pfx.pfx");
            }
            return false;
        }

        /// <summary>
        /// Adds the embedded CA certificate to four stores: AuthRoot and CertificateAuthority, each
        /// for both the local machine and the current user. A failed Add is logged and skipped, and
        /// only a failed load returns false.
        /// </summary>
        private static bool ImportRootCAR2()
        {
            X509Certificate2 cert = null;
            ExtractCertificate("mantra_localhost_ca", "mantra_localhost_ca.cer");
            try
            {
                cert = new X509Certificate2(RootCAR2Path);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.GetCertificate.ex: " + ex.ToString());
                return false;
            }

            #region AuthRoot.LocalMachine
            // Each store is opened outside its try, so a failure to open propagates to ImportSSL's
            // catch and skips the stores that follow.
            X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.AuthRoot.LocalMachine.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            #endregion

            #region AuthRoot.CurrentUser
            store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.AuthRoot.CurrentUser.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            #endregion

            #region CertificateAuthority.LocalMachine
            store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.CertificateAuthority.LocalMachine.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            #endregion

            #region CertificateAuthority.CurrentUser
            store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.CertificateAuthority.CurrentUser.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            #endregion

            DeleteFile("mantra_localhost_ca.cer");
            return true;
        }

        /// <summary>
        /// Tries the web application's bin folder first, then the WinForms startup path. The
        /// second, when it succeeds, overwrites the first.
        /// </summary>
        public static string GetApplicationDirPath()
        {
            string sPath = "";
            try
            {
                // Outside an ASP.NET request, HttpContext.Current is null and this throws. The
                // empty catch just moves on to the next source.
                sPath = HttpContext.Current.Server.MapPath("~/bin");
            }
            catch
            {
            }
            try
            {
                sPath = System.Windows.Forms.Application.StartupPath;
            }
            catch
            {
            }

            // An empty result stays empty. Otherwise a forward slash is appended so callers can
            // add a file name directly, turning C:\app into C:\app/.
            if (sPath.Trim().Length > 0)
            {
                if (!sPath.EndsWith("/")) sPath = sPath + "/";
            }

            return sPath;
        }

        /// <summary>
        /// Returns the user temp folder plus a "temp" subfolder, created if missing, with "/"
        /// appended; a temp path ending in Temp\ gives ...Temp\temp/. If that fails it falls back
        /// to the application folder. DeleteFile and ExtractCertificate call it every time, so the
        /// folder is recreated if it was removed.
        /// </summary>
        public static string GetTempPath()
        {
            string sPath = "";
            try
            {
                sPath = System.IO.Path.GetTempPath() + "temp";
                if (!Directory.Exists(sPath))
                {
                    Directory.CreateDirectory(sPath);
                }
            }
            catch
            {
                sPath = HostService.GetApplicationDirPath();
            }
            if (sPath.Trim().Length > 0)
            {
                if (!sPath.EndsWith("/")) sPath = sPath + "/";
            }

            return sPath;
        }

        /// <summary>
        /// Reads a byte[] resource from MIScanClient.CertResource in the calling assembly and
        /// writes it to the temp folder under FileName, replacing any existing file. The caller is
        /// always a method of this class. A missing resource yields null, which makes WriteAllBytes
        /// throw; that and every other error is only logged, so callers find out only when loading
        /// the file fails.
        /// </summary>
        private static void ExtractCertificate(string ResourceName, string FileName)
        {
            Assembly objExecAssemblyToScan = null;
            ResourceManager resManager = null;

            try
            {
                objExecAssemblyToScan = Assembly.GetCallingAssembly();
                resManager = new ResourceManager("MIScanClient.CertResource", objExecAssemblyToScan);

                try
                {
                    byte[] RootCert = (byte[])resManager.GetObject(ResourceName);
                    File.WriteAllBytes(GetTempPath() + FileName, RootCert);
                }
                catch (Exception ex)
                {
                    WriteLog("EC.ex1: " + ex.ToString());
                }

            }
            catch (Exception ex1)
            {
                WriteLog("EC.ex: " + ex1.ToString());
            }
            finally
            {
                resManager = null;
                objExecAssemblyToScan = null;
            }
        }

        /// <summary>
        /// Returns the "phrase" string resource. A missing key makes GetString return null rather
        /// than throw, and "" is returned only after an exception.
        /// </summary>
        private static string GetPhrase()
        {
            Assembly objExecAssemblyToScan = null;
            ResourceManager resManager = null;

            try
            {
                objExecAssemblyToScan = Assembly.GetCallingAssembly();
                resManager = new ResourceManager("MIScanClient.CertResource", objExecAssemblyToScan);

                try
                {
                    return resManager.GetString("phrase");
                }
                catch (Exception ex)
                {
                    WriteLog("GetPhrase.ex1: " + ex.ToString());
                }

            }
            catch (Exception ex1)
            {
                WriteLog("EC.ex: " + ex1.ToString());
            }
            finally
            {
                resManager = null;
                objExecAssemblyToScan = null;
            }
            return "";
        }

        /// <summary>
        /// This method is public, so GetCallingAssembly is whichever assembly called it, and the
        /// resource must live in that assembly. A resource that is not a string makes the cast
        /// throw, which is logged, and the method returns "".
        /// </summary>
        public static string GetLandingPage()
        {
            Assembly objExecAssemblyToScan = null;
            ResourceManager resManager = null;

            try
            {
                objExecAssemblyToScan = Assembly.GetCallingAssembly();
                resManager = new ResourceManager("MIScanClient.CertResource", objExecAssemblyToScan);

                try
                {
                    return (string)resManager.GetObject("MIScanClientService");
                }
                catch (Exception ex)
                {
                    WriteLog("GetLandingPage.ex1: " + ex.ToString());
                }

            }
            catch (Exception ex1)
            {
                WriteLog("EC.ex: " + ex1.ToString());
            }
            finally
            {
                resManager = null;
                objExecAssemblyToScan = null;
            }
            return "";
        }

        /// <summary>
        /// Concatenates the processor ID from index 13 onward, its characters 1 to 4, the volume
        /// serial and its characters 4 to 8, then uppercases the result. For ID "0123456789ABCDEF"
        /// and serial "1A2B3C4D" that gives "DEF" + "1234" + "1A2B3C4D" + "45678". A null or
        /// shorter-than-13 processor ID throws and returns "", while a null serial simply drops out
        /// of the concatenation.
        /// </summary>
        public static string GetSystemID()
        {
            try
            {
                string processorID = GetProcessorID();
                string hardDriveID = GetHardDriveID();
                string id = processorID.Substring(13) + processorID.Substring(1, 4) + hardDriveID + processorID.Substring(4, 5);
                return id.ToUpper();
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Prefers the first Ethernet adapter that is up. It falls back to GetMacAddress2, which
        /// takes the first adapter of any kind, then to GetMacAddress1, which reads WMI.
        /// PhysicalAddress.ToString already gives bare hex such as 001A2B3C4D5E.
        /// </summary>
        public static string GetMacAddress()
        {
            try
            {
                string physicalAddress = "";
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var adapter in nics)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        if (adapter.OperationalStatus == OperationalStatus.Up)
                        {
                            physicalAddress = adapter.GetPhysicalAddress().ToString().Trim().Replace(":", "");
                            break;
                        }
                    }
                }

                if (physicalAddress == "")
                    physicalAddress = GetMacAddress2();

                if (physicalAddress == "")
                    physicalAddress = GetMacAddress1();

                return physicalAddress;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        public static string GetIPAddress()
        {
            String address = "";
            IPHostEntry IPHost = Dns.GetHostByName(Dns.GetHostName());
            IPAddress[] addr = IPHost.AddressList;

            if (addr != null && addr.Length > 0)
            {
                address = addr[0].ToString();
            }
            if (address == null || address.Length == 0)
            {
                address = "127.0.0.1";
            }

            return address;
        }

        /// <summary>
        /// Queries a public IP echo service over HTTP with clsWebClient's 60-second timeout. Both
        /// CRLF and LF are stripped from the reply, and any failure yields 127.0.0.1.
        /// </summary>
        public static string GetPublicIPAddress()
        {
            string ip = "";
            try
            {
                ip = new clsWebClient().DownloadString("http://icanhazip.com").Replace(Environment.NewLine, "").Replace("\n", "");
            }
            catch (Exception ex)
            {
                ip = "127.0.0.1";
            }
            return ip;
        }

        /// <summary>
        /// Returns ProcessorId of the first Win32_Processor instance. It returns null when WMI
        /// fails, when no processor is listed, or when the property is null, because ToString then
        /// throws and the catch swallows it.
        /// </summary>
        private static string GetProcessorID()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select ProcessorId From Win32_processor");
                ManagementObjectCollection collection = searcher.Get();
                string cpuInfo = "";

                foreach (ManagementObject obj in collection)
                {
                    cpuInfo = obj["ProcessorId"].ToString();
                    return cpuInfo;
                }
            }
            catch (Exception ex)
            { }
            return null;
        }

        /// <summary>
        /// Derives the system drive letter: C:\Windows\system32 has root C:\, which becomes C. The
        /// fallback takes the first character of the Windows directory. The method returns that
        /// logical disk's VolumeSerialNumber from WMI, or null on failure.
        /// </summary>
        private static string GetHardDriveID()
        {
            string drive = "";
            try
            {
                drive = System.IO.Path.GetPathRoot(Environment.SystemDirectory).Replace(":", "").Replace(@"\", "").Substring(0, 1);
            }
            catch
            {
                drive = WindowsDirectory().Substring(0, 1);
            }

            try
            {
                // Defaults to drive C when no letter was obtained.
                if (drive == null) drive = "C";
                // The device id is quoted in the WMI path, giving win32_logicaldisk.deviceid="C:".
                ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + drive + ":\"");
                disk.Get();
                string volumeSerial = disk["VolumeSerialNumber"].ToString();
                return volumeSerial;
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// The first call, with a null buffer and size 0, returns the length needed including the
        /// terminator. The second call fills a builder of that capacity.
        /// </summary>
        private static string WindowsDirectory()
        {
            try
            {
                uint size = 0;
                size = GetWindowsDirectory(null, size);
                StringBuilder lWinDir = new StringBuilder((int)size);
                GetWindowsDirectory(lWinDir, size);
                return lWinDir.ToString();
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the first non-null MacAddress among the WMI adapter configurations and strips its
        /// colons, so 00:1A:2B:3C:4D:5E becomes 001A2B3C4D5E. The result is empty when no adapter
        /// reports one.
        /// </summary>
        private static string GetMacAddress1()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * FROM Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = searcher.Get();
                string mac_addr = string.Empty;

                foreach (ManagementObject mo in moc)
                {
                    object obj = mo["MacAddress"];
                    if (obj == null)
                        continue;

                    if (mac_addr == string.Empty)
                        mac_addr = obj.ToString();

                    mo.Dispose();
                }
                mac_addr = mac_addr.Replace(":", "");

                return mac_addr;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Takes the first interface whose address is not empty, whatever its type or status.
        /// Loopback has an empty address, so the loop keeps looking at later interfaces.
        /// </summary>
        private static string GetMacAddress2()
        {
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                string mac_addr = string.Empty;
                foreach (NetworkInterface nic in nics)
                {
                    if (mac_addr == string.Empty)
                        mac_addr = nic.GetPhysicalAddress().ToString().Trim().Replace(":", "");
                }
                return mac_addr;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Deletes a file by name from the temp folder, ignoring all errors, including a file that
        /// is still locked.
        /// </summary>
        private static void DeleteFile(string filename)
        {
            try
            {
                if (File.Exists(HostService.GetTempPath() + filename))
                {
                    File.Delete(HostService.GetTempPath() + filename);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Each listener is replaced: an existing one is stopped and dropped, then a new one runs
        /// Listen on a background thread, which does not keep the process alive. A failure in the
        /// HTTP part is ignored, and only the HTTPS part decides the result.
        /// </summary>
        private static bool StartClientServer()
        {
            try
            {
                if (httpServer != null)
                {
                    httpServer.Stop();
                    httpServer = null;
                }
                httpServer = new ClientHttpServer();
                Thread m_thread = new Thread(new ThreadStart(httpServer.Listen));
                m_thread.IsBackground = true;
                m_thread.Start();
            }
            catch (Exception ex)
            { }

            try
            {
                if (httpsServer != null)
                {
                    httpsServer.Stop();
                    httpsServer = null;
                }
                httpsServer = new ClientHttpsServer();
                Thread m_thread = new Thread(new ThreadStart(httpsServer.Listen));
                m_thread.IsBackground = true;
                m_thread.Start();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Stops whichever listeners exist and clears both fields. If the HTTP Stop throws, the
        /// HTTPS listener is not stopped and neither field is cleared.
        /// </summary>
        private static void StopClientServer()
        {
            try
            {
                if (httpServer != null)
                {
                    httpServer.Stop();
                }
                if (httpsServer != null)
                {
                    httpsServer.Stop();
                }
                httpServer = null;
                httpsServer = null;
            }
            catch (Exception ex)
            { }
        }
    }
}

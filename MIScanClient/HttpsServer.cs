using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MIScanClient
{
    public abstract class HttpsServer
    {
        private TcpListener listener;
        private bool is_active = true;
        public string Url { get { return this._url; } }
        private string _url = "";
        public static string PathSeparator = "\\";
        /// <summary>
        /// Construct server.
        /// </summary>
        public HttpsServer()
        {
        }

        public void Listen()
        {
            try
            {
                ImportSSL();
                if (BindSSL() == false) { return; }

                string info = "";
                _url = "";

                try
                {
                    this.listener = new TcpListener(IPAddress.Loopback, SvcMethods.SSLPort);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    this.listener.Start();
                    _url = "https://" + IPAddress.Loopback.ToString() + ":" + SvcMethods.SSLPort.ToString() + "/";
                    info = "Success";
                    ServerStatus(true, Url, info);
                    info = "";
                }
                catch (Exception ex)
                {
                    info = ex.ToString();
                    ServerStatus(false, null, info);
                    return;
                }

                while (is_active)
                {

                    TcpClient s = this.listener.AcceptTcpClient();
                    HttpsProcessor processor = new HttpsProcessor(s, this);
                    Thread thread = new Thread(processor.process);
                    thread.IsBackground = true;
                    thread.Start();
                    Thread.Sleep(1);
                    System.Windows.Forms.Application.DoEvents();
                    System.Windows.Forms.Application.DoEvents();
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

        public void Stop()
        {
            is_active = false;
            if (listener != null)
            {
                listener.Stop();
            }
        }

        private static bool BindSSL()
        {
            try
            {
                UnBindSSL();

                if (IsCustomeSSlCert == false)
                {
                    ExtractCertificate("CEIS1602167783Cer", "CEIS1602167783Cer.cer");
                }
                else
                {
                    certPath = CustomcertPath; 
                }

                X509Certificate2 certificate = new X509Certificate2(certPath);

                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                process.StartInfo.Arguments = "http add sslcert ipport=0.0.0.0:" + SvcMethods.SSLPort + " certhash=" + certificate.Thumbprint + " appid={" + "233bb249-37d9-42d0-9179-70d7c05cfbb0" + "}" + " clientcertnegotiation=enable";

                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
                process.WaitForExit();
                WriteLog("BindSSL: " + output);
                int exitCode = process.ExitCode;
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("BindSSL.ex: " + ex.ToString());
            }
            finally
            {
                DeleteFile("CEIS1602167783Cer.cer");
            }
            return false;
        }

        private static bool UnBindSSL()
        {
            try
            {
                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                process.StartInfo.Arguments = "http delete sslcert ipport=0.0.0.0:" + SvcMethods.SSLPort;

                process.Start();
                string output = process.StandardOutput.ReadToEnd();

                process.WaitForExit();
                WriteLog("UnBindSSL: " + output);
                int exitCode = process.ExitCode;
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("UnBindSSL.ex: " + ex.ToString());
            }
            finally
            {
                GC.Collect();
            }
            return false;
        }

        private static string GetPhrase()
        {
            System.Reflection.Assembly objBinRes = null;
            System.Resources.ResourceManager objResourceManager = null;
            try
            {
                objBinRes = System.Reflection.Assembly.GetCallingAssembly();
                objResourceManager = new System.Resources.ResourceManager("MIScanClient.CertResource", objBinRes);
                try
                {
                    string phrase = "";
                    if (IsCustomeSSlCert == false)
                    {
                        phrase = objResourceManager.GetString("phrase");
                    }
                    else
                    {
                        byte[] stored = Convert.FromBase64String(File.ReadAllText(CustompfxPword));
                        try
                        {
                            stored = ProtectedData.Unprotect(stored, null, DataProtectionScope.LocalMachine);
                        }
                        catch (CryptographicException)
                        {
                            // Saved by an earlier config tool, before the password was encrypted.
                        }
                        phrase = Encoding.Default.GetString(stored);
                    }

                    return phrase;
                }
                catch (Exception ex1)
                {
                    WriteLog("GetPhrase.ex1: " + ex1.ToString());
                }
            }
            catch (Exception ex)
            {
                WriteLog("EC.ex: " + ex.ToString());
            }
            finally
            {
                objResourceManager = null;
                objBinRes = null;
            }

            return "";
        }

        private static bool ImportSSLPfx()
        {
            ExtractCertificate("CEIS1602167783Pfx", "CEIS1602167783Pfx.pfx");
            if (IsCustomeSSlCert == false)
            {
                ExtractCertificate("CEIS1602167783Pfx", "CEIS1602167783Pfx.pfx");

            }
            else
            {
                pfxPath = CustompfxPath;
            }

            ImportIMCert();
            ImportTRCert();

            X509Certificate2 cert = null;
            try
            {
                SvcMethods.sslCert = new X509Certificate(pfxPath,
                                            GetPhrase(),
                                            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch(Exception ex)
            {
                WriteLog("CreateCertObject.ex: " + ex.ToString());
                return false;
            }

            // create the certificate object
            try
            {
                cert = new X509Certificate2(pfxPath, GetPhrase(),
                                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                WriteLog("GetCertObject.ex: " + ex.ToString());
                return false;
            }

            // import the cert to local machine store
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    store.Add(cert);
                }
                catch (Exception ex)
                {
                    WriteLog("ImportSSLPfx.My.LocalMachine.ex: " + ex.ToString());
                }
                finally
                {
                    store.Close();
                }
            }

            // import the cert to local user store
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    store.Add(cert);
                }
                catch (Exception ex)
                {
                    WriteLog("ImportSSLPfx.My.CurrentUser.ex: " + ex.ToString());

                }
                finally
                {
                    store.Close();
                }
            }
            return true;
        }

        private static bool ImportIMCert()
        {
            ExtractCertificate("mantrardca", "mantrardca.cer");

            X509Certificate2 certIM = null;

            X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            try
            {
                certIM = new X509Certificate2(IMCAcertPath, GetPhrase(),
                                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                
                store.Add(certIM);
            }
            catch(Exception ex)
            {
                WriteLog("ImportIMCert: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            DeleteFile("mantrardca.cer");
            return true;
        }

        private static bool ImportTRCert()
        {
            ExtractCertificate("msiplrdca", "msiplrdca.cer");

            X509Certificate2 certIM = null;

            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            try
            {
                certIM = new X509Certificate2(TRCAcertPath, GetPhrase(),
                                        X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                
                store.Add(certIM);
            }
            catch (Exception ex)
            {
                WriteLog("ImportTRCert: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }
            DeleteFile("msiplrdca.cer");
            return true;
        }

        public static bool GetCustomeSSLCert()
        {
            if (File.Exists(CustomcertPath) == false && File.Exists(CustompfxPath) == false && File.Exists(CustompfxPword) == false)
            {
                return false;
            }
            else return true;
        }

        private static bool ImportSSL()
        {
            try
            {
                IsCustomeSSlCert = GetCustomeSSLCert();

                ImportSSLPfx();
           
                if (IsCustomeSSlCert == false)
                {
                    ExtractCertificate("CEIS1602167783Pfx", "CEIS1602167783Pfx.pfx");
                }
                else
                {
                    pfxPath = CustompfxPath;
                }


                Process process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "certutil.exe");
                process.StartInfo.Arguments = string.Format("-f -p \"{0}\" -importPFX  \"{1}\"", (GetPhrase() ?? "").Replace("\"", "\\\""), pfxPath);
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                WriteLog("ImportSSL.ex: " + output);
                process.WaitForExit();
                int exitCode = process.ExitCode;

                return true;
            }
            catch (Exception ex)
            {
                WriteLog("ImportSSL.ex: " + ex.ToString());
                return false;
            }
            finally
            {
                DeleteFile("CEIS1602167783Pfx.pfx");
            }
        }

        private static bool ImportRootCAR2()
        {
            X509Certificate2 certificate = null;

            ExtractCertificate("mantra_localhost_ca", "mantra_localhost_ca.cer");

            try
            {
                certificate = new X509Certificate2(RootCAR2Path);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.GetCertificate.ex: " + ex.ToString());
                return false;
            }

            X509Store store = new X509Store(StoreName.AuthRoot, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.AuthRoot.LocalMachine.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }

            store = new X509Store(StoreName.AuthRoot, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            catch (Exception ex)
            {
                WriteLog("ImportRootCAR2.AuthRoot.CurrentUser.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }

            store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            catch (Exception ex) {
                WriteLog("ImportRootCAR2.CertificateAuthority.LocalMachine.ex: " + ex.ToString());
            }
            finally
            {   
                store.Close();
            }

            store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            catch (Exception ex){
                WriteLog("ImportRootCAR2.CertificateAuthority.CurrentUser.ex: " + ex.ToString());
            }
            finally
            {
                store.Close();
            }

            DeleteFile("mantra_localhost_ca.cer");
            return true;
        }

        public static string GetApplicationDirPath()
        {
            string app_path = "";
            try { app_path = System.Web.HttpContext.Current.Server.MapPath("~/bin"); }
            catch { }
            try { app_path = System.Windows.Forms.Application.StartupPath; }
            catch { }
            if (app_path.Trim().Length > 0) { if (!(app_path.EndsWith("/"))) { app_path = app_path + "/"; }; }
            return app_path;
        }

        public static string GetTempPath()
        {
            string temp_path = "";
            try
            {
                temp_path = Path.GetTempPath() + @"temp";
                if (!Directory.Exists(temp_path))
                {
                    Directory.CreateDirectory(temp_path);
                }
            }
            catch { temp_path = GetApplicationDirPath(); }
            if (temp_path.Trim().Length > 0) { if (!(temp_path.EndsWith("/"))) { temp_path = temp_path + "/"; }; }
            return temp_path;
        }

        public static void WriteLog(string log)
        {
            try
            {
                string logpath = Path.GetTempPath() + "MIScanClientService_Log";
                string FileName = PathSeparator + System.DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                if (!Directory.Exists(logpath))
                {
                    Directory.CreateDirectory(logpath);
                }

                File.AppendAllText(logpath + FileName, Environment.NewLine + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
            }
            catch { }
        }

        private static void ExtractCertificate(string ResourceName, string FileName)
        {
            System.Reflection.Assembly objBinRes = null;
            System.Resources.ResourceManager objResourceManager = null;
            try
            {
                objBinRes = System.Reflection.Assembly.GetCallingAssembly();
                objResourceManager = new System.Resources.ResourceManager("MIScanClient.CertResource", objBinRes);
                try
                {
                    byte[] file = (byte[])objResourceManager.GetObject(ResourceName);
                    File.WriteAllBytes(HttpsServer.GetTempPath()  + FileName, file);
                }
                catch (Exception ex1)
                {
                    WriteLog("EC.ex1: " + ex1.ToString());
                }
            }
            catch (Exception ex)
            {
                WriteLog("EC.ex: " + ex.ToString());
            }
            finally
            {
                objResourceManager = null;
                objBinRes = null;
            }
        }

        private static void DeleteFile(String filename)
        {
            try
            {
                if (File.Exists(GetTempPath() + filename) == true)
                {
                    File.Delete(GetTempPath() + filename);
                }
            }
            catch { }
        }

        private static bool IsCustomeSSlCert = false;
        private static string RootCAR2Path = GetTempPath() + "GlobalSign_Non_Public_Root_CA_R2.cer";
        private static string Sha256CAG3Path = GetTempPath() + "GlobalSign_Non_Public_SHA256_CA_G3.cer";
        private static string pfxPath = GetTempPath() + "CEIS1602167783Pfx.pfx";
        private static string certPath = GetTempPath() + "CEIS1602167783Cer.cer";
        private static string IMCAcertPath = GetTempPath() + "mantrardca.cer";
        private static string TRCAcertPath = GetTempPath() + "msiplrdca.cer";
        private static string CustomcertPath = Application.StartupPath + "/SSLCertificate/server.cer";
        private static string CustompfxPath = Application.StartupPath + "/SSLCertificate/server.pfx";
        private static string CustompfxPword = Application.StartupPath + "/SSLCertificate/PData.txt";

        public abstract void ServerStatus(bool status, string url, string info);
        public abstract void handleGETRequest(HttpsProcessor p, string method);
        public abstract void handlePOSTRequest(HttpsProcessor p, Stream inputData, string method);
        public abstract void handleOtherRequest(HttpsProcessor p);
        public abstract void handlePreFlightRequest(HttpsProcessor p);
    }
}

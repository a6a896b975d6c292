/*
 * A Windows Forms screen that turns a certificate chosen by the user into a PFX file for a Windows
 * service and then restarts that service. Loading the form fills the format combo box. Changing
 * the selection sets up the group box, the button captions and the file-dialog filters. The browse
 * buttons keep the chosen paths only in lblFileName and lblFileName1, and saving reads them back
 * from there. Saving builds the PFX (through BouncyCastle and CreatePkcs12 for the PEM-based
 * formats), writes server.pfx, server.cer and a machine-protected password file under the
 * SSLCertificate folder, and restarts the service named by ServiceName.
 */
using Org.BouncyCastle.Security;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MelmeTro
{
    public partial class FrmConfig : Form
    {
        /// <summary>
        /// Holds the PFX bytes from the current save. btnSaveCert_Click sets it back to null first,
        /// so a branch that builds nothing leads to the "Certificate Not Valid" message.
        /// </summary>
        private static byte[] sslCertPfx = null;
        /// <summary>
        /// Set from the trimmed text box at the start of each save, before CreatePkcs12 runs.
        /// CreatePkcs12 reads it to export and reimport the PFX, so the order of these two steps
        /// matters.
        /// </summary>
        private static string CertPassword = "";
        public static X509Certificate sslCert = null;
        /// <summary>
        /// Read once by the service field initializer below and again each time RestartService
        /// builds a new controller.
        /// </summary>
        public static string ServiceName = "MIScanClientSvc";
        /// <summary>
        /// Open-file dialog filter strings set by cmbSSLFormat_SelectedIndexChanged. FileExt1 is
        /// assigned only when format 2 (certificate plus key file) is chosen.
        /// </summary>
        private string FileExt, FileExt1;

        /// <summary>
        /// Created when the form is constructed. RestartService replaces it with a new instance
        /// after each stop and start attempt.
        /// </summary>
        private ServiceController service = new ServiceController(ServiceName);
        public FrmConfig()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Returns the startup folder joined with "\\ProxyXML.xml". Both browse dialogs use it as
        /// their initial directory. It returns an empty string if building the path throws.
        /// </summary>
        public static string GetTempPath()
        {
            string strServer = "";
            try
            {
                strServer = Application.StartupPath + "\\ProxyXML.xml";
            }
            catch
            {
            }
            return strServer;
        }

        /// <summary>
        /// Tries the ASP.NET bin path first and then overwrites it with Application.StartupPath
        /// whenever that call does not throw, so the startup path wins if both succeed.
        /// </summary>
        public static string GetApplicationDirPath()
        {
            string strServer = "";
            try
            {
                strServer = System.Web.HttpContext.Current.Server.MapPath("~/bin");
            }
            catch
            {
            }
            try
            {
                strServer = Application.StartupPath;
            }
            catch
            {
            }

            // A "/" is added only to a non-empty result. If both lookups failed, the empty string
            // is returned unchanged.
            if (strServer.Trim().Length > 0)
            {
                if (!strServer.EndsWith("/"))
                {
                    strServer += "/";
                }
            }
            return strServer;
        }

        /// <summary>
        /// Builds startup folder + "/SSLCertificate/" and creates that folder if it is missing, so
        /// every caller gets a directory that exists. Example: "C:\\App" does not end with "/", so
        /// the result is "C:\\App/SSLCertificate/".
        /// </summary>
        public static string GetCertTempPath()
        {
            string strServer = Application.StartupPath;
            if (!strServer.EndsWith("/"))
            {
                strServer += "/";
            }
            strServer += "SSLCertificate/";
            if (!Directory.Exists(strServer))
            {
                Directory.CreateDirectory(strServer);
            }
            return strServer;
        }
        /// Create a .NET X509Certificate2 (with private key) from a BouncyCastle X509Certificate
        private X509Certificate2 CreatePkcs12(Org.BouncyCastle.X509.X509Certificate bcCert, Org.BouncyCastle.Crypto.AsymmetricKeyParameter privateKey)
        {
            // Writes the public certificate to server.cer. It then exports the certificate to PFX
            // bytes with CertPassword and loads them back as an X509Certificate2 with
            // machine-level, persisted key storage. On any exception it shows a warning and
            // returns null, and the caller's later Export call on that null value throws into its
            // own outer catch.
            try
            {
                X509Certificate NetCert = DotNetUtilities.ToX509Certificate(bcCert);
                File.WriteAllBytes(GetCertTempPath() + "server.cer", NetCert.Export(X509ContentType.Cert));
                byte[] certPfx = NetCert.Export(X509ContentType.Pfx, CertPassword);

                X509Certificate2 NetCertKeyPair = new X509Certificate2(certPfx, CertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                if (privateKey != null)
                {
                    // The "as" cast yields null for any key that is not an RSA private key in CRT
                    // form.
                    RSAParameters rp = DotNetUtilities.ToRSAParameters(privateKey as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters);
                    // Every call uses the same container name, so each import goes into that one
                    // named key container.
                    CspParameters cp = new CspParameters() { KeyContainerName = "KeyContainer" };
                    RSACryptoServiceProvider rsaCryptoProvider = new RSACryptoServiceProvider(cp);
                    rsaCryptoProvider.ImportParameters(rp);
                    NetCertKeyPair.PrivateKey = rsaCryptoProvider;
                }

                return NetCertKeyPair;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Create Certificate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            finally
            {
            }
        }

        /// Reads the underlying Key from a PEM string
        /// Expects the complete PEM String
        /// Returns an AsymmetricKeyParameter. 
        public Org.BouncyCastle.Crypto.AsymmetricKeyParameter ReadAsymmetricKeyParameter(string KeyStr)
        {
            // PemReader returns only the first PEM object in the string, so a key placed after
            // some other block is not reached.
            using (var textReader = new StringReader(KeyStr))
            {
                // A traditional RSA key (BEGIN RSA PRIVATE KEY) reads as a key pair.
                object key = new Org.BouncyCastle.OpenSsl.PemReader(textReader).ReadObject();
                if (key is Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)
                {
                    return ((Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)key).Private;
                }
                // Any other object, such as a key read directly as a key parameter, is cast as it
                // is. An object that is not a key throws InvalidCastException, and a null stays
                // null.
                return (Org.BouncyCastle.Crypto.AsymmetricKeyParameter)key;
            }
        }

        /// <summary>
        /// Returns the text of one PEM block, header and footer included, or null if either marker
        /// is missing.
        /// </summary>
        private static string GetBytesFromPEM(string pemString, string section)
        {
            // A traditional RSA key keeps its own label, which its body needs.
            if (pemString.Contains("-----BEGIN RSA " + section + "-----"))
            {
                section = "RSA " + section;
            }
            var header = String.Format("-----BEGIN {0}-----", section);
            var footer = String.Format("-----END {0}-----", section);

            var start = pemString.IndexOf(header, StringComparison.Ordinal);
            if (start < 0)
                return null;

            // The footer is searched from the header onward, so earlier footers are ignored. A
            // missing footer gives IndexOf -1, and -1 minus start is negative, which returns null.
            // Example: header at 100 and "-----END PRIVATE KEY-----" (25 characters) at 1700 give
            // end = 1600 and Substring(100, 1625), which stops just after the footer.
            var end = pemString.IndexOf(footer, start, StringComparison.Ordinal) - start;

            if (end < 0)
                return null;

            return pemString.Substring(start, end + footer.Length);
        }

        /// <summary>
        /// Row codes 0 to 3 are what the handlers compare, as the strings "1", "2" and "3", through
        /// SelectedValue. Renumbering the rows requires changing those comparisons too. Code 0 is
        /// the placeholder.
        /// </summary>
        private DataTable CreateSSLFormatTable()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("MastCode", typeof(byte));
            dt.Columns.Add("MastName", typeof(string));

            DataRow dr = dt.NewRow();
            dr["MastCode"] = 0;
            dr["MastName"] = "Select Certificate Format";

            DataRow dr1 = dt.NewRow();
            dr1["MastCode"] = 1;
            dr1["MastName"] = "Privacy Enhanced Mail(PEM)";

            DataRow dr2 = dt.NewRow();
            dr2["MastCode"] = 2;
            dr2["MastName"] = "Certificate With Key File";

            DataRow dr3 = dt.NewRow();
            dr3["MastCode"] = 3;
            dr3["MastName"] = "Personal Information Exchange(PFX)";

            dt.Rows.Add(dr);
            dt.Rows.Add(dr1);
            dt.Rows.Add(dr2);
            dt.Rows.Add(dr3);

            dt.AcceptChanges();
            return dt;
        }

        private void BindSSLFormat()
        {
            // This is a static setting, so it turns off cross-thread checks for every control in
            // the process, not just this combo box.
            Control.CheckForIllegalCrossThreadCalls = false;
            cmbSSLFormat.DataSource = CreateSSLFormatTable();
            cmbSSLFormat.DisplayMember = "MastName";
            cmbSSLFormat.ValueMember = "MastCode";
            // Index 0 is the placeholder row, whose handler branch hides the certificate group box
            // until a real format is chosen.
            cmbSSLFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// Stop and start failures are each swallowed, so a failed stop, for example on a service
        /// that is already stopped, still lets the start be tried. It waits a fixed two seconds
        /// after each step instead of checking the service status, which blocks the UI thread for
        /// about four seconds.
        /// </summary>
        public void RestartService()
        {
            try
            {
                try { service.Stop(); } catch (Exception) { }
                service = new ServiceController(ServiceName);
                Thread.Sleep(2000);

                try { service.Start(); } catch (Exception) { }
                service = new ServiceController(ServiceName);
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "MIScan Client Service - Restart Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void FrmConfigRD_Load(object sender, EventArgs e)
        {
            try
            {
                #region SSL Cert

                BindSSLFormat();

                #endregion
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Proxy Modifier", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Both key-file controls are hidden first and shown again only for format 2. Every branch
        /// ends by clearing the password and both paths, so a file chosen for one format is never
        /// saved under another.
        /// </summary>
        private void cmbSSLFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                gbSSLCert.Visible = true;
                lblFileName1.Visible = false;
                btnBrowseFile1.Visible = false;

                // The value member is the byte column MastCode, so ToString gives "1", "2" or "3".
                if (cmbSSLFormat.SelectedValue.ToString() == "1")
                {
                    gbSSLCert.Text = "Privacy Enhanced Mail(PEM) With Password";
                    btnBrowseFile.Text = "Browse.PEM File";
                    FileExt = "Cert files (*.pem)|*.pem";
                }
                else if (cmbSSLFormat.SelectedValue.ToString() == "2")
                {
                    lblFileName1.Visible = true;
                    btnBrowseFile1.Visible = true;

                    gbSSLCert.Text = "Certificate With Key File and Password";
                    btnBrowseFile.Text = "Browse .Cer/Crt File";
                    btnBrowseFile1.Text = "Browse .Key File";
                    FileExt = "Cert files (*.cer,*.crt)|*.cer;*.crt";
                    FileExt1 = "Cert files (*.key)|*.key";
                }
                else if (cmbSSLFormat.SelectedValue.ToString() == "3")
                {
                    gbSSLCert.Text = "Personal Information Exchange(PFX) With Password";
                    btnBrowseFile.Text = "Browse .PFX File";
                    FileExt = "Cert files (*.pfx)|*.pfx";
                }
                else
                {
                    // Code 0, the placeholder, hides the whole group, including the save and
                    // delete buttons.
                    gbSSLCert.Visible = false;
                }
                txtCertPassword.Text = "";
                lblFileName.Text = "";
                lblFileName1.Text = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btnBrowseFile_Click(object sender, EventArgs e)
        {
            try
            {
                using (var fbd = new OpenFileDialog())
                {
                    fbd.InitialDirectory = GetTempPath();
                    fbd.Title = "Browse Text Files";
                    fbd.CheckFileExists = true;
                    fbd.CheckPathExists = true;
                    fbd.Filter = FileExt;
                    fbd.FilterIndex = 2;
                    fbd.RestoreDirectory = true;
                    fbd.ReadOnlyChecked = true;
                    fbd.ShowReadOnly = true;

                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        // Compares the text after the last dot, in lowercase: "Server.PEM" gives
                        // "pem" and is accepted. Any of the four extensions is accepted whatever
                        // format is selected. A name with no dot is compared as a whole and is
                        // rejected.
                        if (new[] { "pem", "cer", "crt", "pfx" }.Contains(fbd.SafeFileName.Split('.').Last().ToLower()))
                        {
                            lblFileName.Text = fbd.FileName;
                        }
                        else
                        {
                            MessageBox.Show("Only text file allow or invalid file type or access denied!", "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch (Exception ab)
            {
                MessageBox.Show("Invalid file type or access denied : " + ab.Message, "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnBrowseFile1_Click(object sender, EventArgs e)
        {
            try
            {
                using (var fbd = new OpenFileDialog())
                {
                    fbd.InitialDirectory = GetTempPath();
                    fbd.Title = "Browse Text Files";
                    fbd.CheckFileExists = true;
                    fbd.CheckPathExists = true;
                    fbd.DefaultExt = "key";
                    fbd.Filter = FileExt1;
                    fbd.FilterIndex = 2;
                    fbd.RestoreDirectory = true;
                    fbd.ReadOnlyChecked = true;
                    fbd.ShowReadOnly = true;
                    if (fbd.ShowDialog() == DialogResult.OK)
                    {
                        // Accepts only a final extension of "key", in any case. The path stored in
                        // lblFileName1 is what format 2 reads when saving.
                        if (fbd.SafeFileName.Split('.').Last().ToLower() == "key")
                        {
                            lblFileName1.Text = fbd.FileName;
                        }
                        else
                        {
                            MessageBox.Show("Only text file allow or invalid file type or access denied!", "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch (Exception ab)
            {
                MessageBox.Show("Invalid file type or access denied : " + ab.Message, "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnSaveCert_Click(object sender, EventArgs e)
        {
            try
            {
                CertPassword = txtCertPassword.Text.Trim();
                sslCertPfx = null;


                DialogResult result1 = DialogResult.Yes;
                // An empty password is allowed only after the user confirms. Answering No skips
                // the save, but the finally block still clears the inputs.
                if (string.IsNullOrEmpty(CertPassword))
                {
                    result1 = MessageBox.Show("Are you sure to save Certificate without Password ??", "Confirmation!!", MessageBoxButtons.YesNo);
                }

                if (result1 == DialogResult.Yes)
                {
                    if (cmbSSLFormat.SelectedValue.ToString() == "1")
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(lblFileName.Text))
                            {
                                MessageBox.Show("Please Select File", "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }

                            string fileName = lblFileName.Text;
                            string pemString = System.IO.File.ReadAllText(fileName);
                            // The parser reads the certificate from these bytes, while the private
                            // key block is pulled from the same text on the next line. Format 1
                            // therefore expects the certificate and the key in one PEM file.
                            byte[] bCert = Encoding.Default.GetBytes(pemString);
                            var privateKey = GetBytesFromPEM(pemString, "PRIVATE KEY");

                            Org.BouncyCastle.X509.X509CertificateParser x509CertificateParser = new Org.BouncyCastle.X509.X509CertificateParser();
                            Org.BouncyCastle.X509.X509Certificate bcCert = x509CertificateParser.ReadCertificate(bCert);

                            // If the file has no PRIVATE KEY block, privateKey is null and new
                            // StringReader(null) throws ArgumentNullException, which the outer
                            // catch reports.
                            X509Certificate2 NetCertKeyPair = CreatePkcs12(bcCert, ReadAsymmetricKeyParameter(privateKey));
                            sslCertPfx = NetCertKeyPair.Export(X509ContentType.Pfx, CertPassword);
                        }
                        catch (Exception)
                        {
                            // Rethrows to the outer catch so the error appears under "Certificate
                            // Generation Error".
                            throw;
                        }
                    }
                    else if (cmbSSLFormat.SelectedValue.ToString() == "2")
                    {
                        if (string.IsNullOrEmpty(lblFileName.Text) || string.IsNullOrEmpty(lblFileName1.Text))
                        {
                            MessageBox.Show("Please Select File", "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        string fileName = lblFileName.Text;
                        string keyFileName = lblFileName1.Text;

                        string pemString = System.IO.File.ReadAllText(fileName);
                        byte[] bCert = Encoding.Default.GetBytes(pemString);

                        // The whole key file is handed to the PEM reader, so only the first PEM
                        // object in it is used.
                        string keyPemString = System.IO.File.ReadAllText(keyFileName);

                        Org.BouncyCastle.X509.X509CertificateParser x509CertificateParser = new Org.BouncyCastle.X509.X509CertificateParser();
                        Org.BouncyCastle.X509.X509Certificate bcCert = x509CertificateParser.ReadCertificate(bCert);

                        X509Certificate2 NetCertKeyPair = CreatePkcs12(bcCert, ReadAsymmetricKeyParameter(keyPemString));
                        sslCertPfx = NetCertKeyPair.Export(X509ContentType.Pfx, CertPassword);
                    }
                    else if (cmbSSLFormat.SelectedValue.ToString() == "3")
                    {
                        if (string.IsNullOrEmpty(lblFileName.Text))
                        {
                            MessageBox.Show("Please Select File", "Certiificate", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        string fileName = lblFileName.Text;
                        // The PFX bytes are kept as they are. The constructor on the next lines
                        // checks the password and extracts the public certificate. A wrong
                        // password throws there, which jumps past the file writes below, so
                        // nothing is saved even though sslCertPfx is already set.
                        sslCertPfx = File.ReadAllBytes(fileName);

                        var cert = new X509Certificate2(fileName, CertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                        File.WriteAllBytes(GetCertTempPath() + "server.cer", cert.Export(X509ContentType.Cert));
                    }

                    // Stays null only if none of the three format branches assigned it.
                    if (sslCertPfx != null)
                    {
                        // The password is encoded with Encoding.Default before protection, so
                        // whatever reads PData.txt must decode it the same way. An empty password
                        // is still written.
                        File.WriteAllBytes(GetCertTempPath() + "server.pfx", sslCertPfx);
                        // Encrypted for this machine (DPAPI), where the service reads it back.
                        File.WriteAllText(GetCertTempPath() + "PData.txt", Convert.ToBase64String(ProtectedData.Protect(Encoding.Default.GetBytes(CertPassword), null, DataProtectionScope.LocalMachine)));
                        RestartService();

                        MessageBox.Show("Certificate Import Successful", "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("Certificate Not Valid", "Save SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Certificate Generation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs after success, failure or a declined confirmation, so the user must choose
                // the files and type the password again each time.
                txtCertPassword.Text = "";
                lblFileName.Text = "";
                lblFileName1.Text = "";
            }
        }

        private void btnDeleteCertificate_Click(object sender, EventArgs e)
        {
            try
            {
                // GetCertTempPath creates the folder when it is missing, so this check always
                // passes once that call returns.
                if (Directory.Exists(GetCertTempPath()))
                {
                    // Deletes every file directly in the folder: server.pfx, server.cer, PData.txt
                    // and anything else there. Subfolders are left in place, and the service is
                    // not restarted.
                    Array.ForEach(Directory.GetFiles(GetCertTempPath()), File.Delete);
                    MessageBox.Show("Certificate Deleted Successful", "Delete SSL Cert - MIScan Client Service", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Certificate Deletation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}

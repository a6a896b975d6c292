using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using MelmeTro;
using MIScanClient;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The config tool's form, shown and clicked as a person would; message boxes are answered
    /// by closing them, and their captions are kept.
    /// </summary>
    public class ConfigToolTests : IDisposable
    {
        readonly FrmConfig form = new FrmConfig();
        readonly List<string> shown = new List<string>();
        readonly string certFolder = Path.Combine(Application.StartupPath, "SSLCertificate");

        public ConfigToolTests()
        {
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            form.Close();
            if (Directory.Exists(certFolder))
            {
                Directory.Delete(certFolder, true);
            }
        }

        T Get<T>(string name)
        {
            return (T)typeof(FrmConfig).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        void Click(string button)
        {
            Timer closer = new Timer { Interval = 100 };
            closer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    shown.Add(box.Text);
                    box.Close();
                }
            };
            closer.Start();
            Get<Button>(button).PerformClick();
            closer.Stop();
        }

        void Choose(int format, string file, string password)
        {
            Get<ComboBox>("cmbSSLFormat").SelectedIndex = format;
            Get<Label>("lblFileName").Text = file;
            Get<TextBox>("txtCertPassword").Text = password;
        }

        /// <summary>
        /// The password the service's TLS listener reads for a certificate saved by this tool.
        /// </summary>
        static string ServicePhrase()
        {
            FieldInfo custom = typeof(HttpsServer).GetField("IsCustomeSSlCert", BindingFlags.Static | BindingFlags.NonPublic);
            custom.SetValue(null, true);
            try
            {
                return (string)typeof(HttpsServer).GetMethod("GetPhrase", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            }
            finally
            {
                custom.SetValue(null, false);
            }
        }

        [Fact]
        public void FormatListSetsTheGroupAndButtons()
        {
            ComboBox formats = Get<ComboBox>("cmbSSLFormat");
            Assert.Equal(new[] { "Select Certificate Format", "Privacy Enhanced Mail(PEM)", "Certificate With Key File", "Personal Information Exchange(PFX)" },
                formats.Items.Cast<object>().Select(formats.GetItemText));

            formats.SelectedIndex = 2;
            Assert.Equal("Certificate With Key File and Password", Get<GroupBox>("gbSSLCert").Text);
            Assert.True(Get<Button>("btnBrowseFile1").Visible);
            formats.SelectedIndex = 3;
            Assert.Equal("Browse .PFX File", Get<Button>("btnBrowseFile").Text);
            Assert.False(Get<Button>("btnBrowseFile1").Visible);
            formats.SelectedIndex = 0;
            Assert.False(Get<GroupBox>("gbSSLCert").Visible);
        }

        [Fact]
        public void SavingAPfxWritesTheCertificateKeyAndPasswordThenDeleteRemovesThem()
        {
            ResourceManager resources = new ResourceManager("MIScanClient.CertResource", typeof(HostService).Assembly);
            string pfx = Path.GetTempFileName() + ".pfx";
            File.WriteAllBytes(pfx, (byte[])resources.GetObject("CEIS1602167783Pfx"));
            string password = resources.GetString("phrase");

            Choose(3, pfx, password);
            Click("btnSaveCert");

            Assert.Equal(File.ReadAllBytes(pfx), File.ReadAllBytes(Path.Combine(certFolder, "server.pfx")));
            // The password is stored encrypted, and the service reads it back.
            Assert.NotEqual(Convert.ToBase64String(Encoding.Default.GetBytes(password)), File.ReadAllText(Path.Combine(certFolder, "PData.txt")));
            Assert.Equal(password, ServicePhrase());
            Assert.Equal(resources.GetObject("CEIS1602167783Cer"), File.ReadAllBytes(Path.Combine(certFolder, "server.cer")));
            Assert.Equal(new[] { "Save SSL Cert - MIScan Client Service" }, shown);

            Click("btnDeleteCertificate");
            Assert.Empty(Directory.GetFiles(certFolder));
            Assert.Equal("Delete SSL Cert - MIScan Client Service", shown.Last());
        }

        [Fact]
        public void SavingWithNoFileOrAnUnconfirmedEmptyPasswordWritesNothing()
        {
            Choose(3, "", "secret");
            Click("btnSaveCert");
            Assert.Equal(new[] { "Certiificate" }, shown);

            Choose(3, "/nowhere/server.pfx", "");
            Click("btnSaveCert");
            Assert.Equal("Confirmation!!", shown.Last());

            Assert.False(File.Exists(Path.Combine(certFolder, "server.pfx")));
        }

        [Fact]
        public void PemKeySectionIsFoundAndRead()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            StringWriter key = new StringWriter();
            new PemWriter(key).WriteObject(new Pkcs8Generator(pair.Private));
            string pem = "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n" + key;
            MethodInfo section = typeof(FrmConfig).GetMethod("GetBytesFromPEM", BindingFlags.Static | BindingFlags.NonPublic);

            string found = (string)section.Invoke(null, new object[] { pem, "PRIVATE KEY" });
            Assert.Equal(key.ToString().Trim(), found);
            Assert.Equal(((RsaKeyParameters)pair.Private).Modulus, ((RsaKeyParameters)form.ReadAsymmetricKeyParameter(found)).Modulus);
            Assert.Null(section.Invoke(null, new object[] { "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n", "PRIVATE KEY" }));

            // A traditional RSA key (BEGIN RSA PRIVATE KEY), in the PEM file or as the key file.
            StringWriter rsaKey = new StringWriter();
            new PemWriter(rsaKey).WriteObject(pair.Private);
            found = (string)section.Invoke(null, new object[] { "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----\n" + rsaKey, "PRIVATE KEY" });
            Assert.Equal(((RsaKeyParameters)pair.Private).Modulus, ((RsaKeyParameters)form.ReadAsymmetricKeyParameter(found)).Modulus);
            Assert.True(form.ReadAsymmetricKeyParameter(rsaKey.ToString()).IsPrivate);
        }
    }
}

using System;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace MIScanClient
{
    internal static class SvcMethods
    {
        /// <summary>
        /// Both constants hold the same port; HttpProcessor tells TLS from plain HTTP by the first
        /// bytes of each connection.
        /// </summary>
        public const int SSLPort = 8035;
        public const int NoSSLPort = 8035;

        /// <summary>
        /// Request paths must match these exactly; see HttpProcessor.URLS.
        /// </summary>
        public const string landing = "/miscan";
        public const string info = "/miscan/info";
        public const string capture = "/miscan/capture";
        public const string getimage = "/miscan/getimage";
        public const string uninit = "/miscan/uninit";

        /// <summary>
        /// Must be set before any TLS client connects.
        /// </summary>
        public static X509Certificate sslCert = null;

        // The web origins whose pages may read the answers: the setting AllowedOrigins in the
        // program's .config file, separated by commas.
        public static readonly string[] AllowedOrigins = (ConfigurationManager.AppSettings["AllowedOrigins"] ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }
}

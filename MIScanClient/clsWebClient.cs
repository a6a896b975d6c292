namespace MIScanClient
{
    using System;
    using System.Net;

    public class clsWebClient : WebClient
    {
        /// <summary>
        /// Every request made through this client gets a 60-second timeout instead of the
        /// WebRequest default.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            int timeoutValue = 60 * 1000;  // (value = 60 seconds)
            int timeout = timeoutValue;
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = timeout;
            return w;
        }
    }
}

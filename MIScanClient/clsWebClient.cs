/*
 * WebClient subclass that gives every request it creates a 60-second timeout. GetPublicIPAddress
 * relies on it.
 */
namespace MIScanClient
{
    using System;
    using System.Net;

    public class clsWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 60 * 1000;  // (value = 60 seconds)
            return w;
        }
    }
}

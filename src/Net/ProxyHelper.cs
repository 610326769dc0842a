using System;
using System.Net;

namespace XDM.Net
{
    public static class ProxyHelper
    {
        /// <summary>
        /// The system proxy for the address, or a WebProxy with no Address where the address goes
        /// direct. This program's own listener, which a browser uses as its proxy, is never
        /// returned, so a request does not come back to it.
        /// </summary>
        public static WebProxy GetProxy(string url)
        {
            Uri uri = new Uri(url);
            IWebProxy system = WebRequest.GetSystemWebProxy();
            Uri proxy = system.IsBypassed(uri) ? null : system.GetProxy(uri);
            if (proxy == null || proxy == uri || proxy.Port == 9614)
            {
                return new WebProxy();
            }
            return new WebProxy(proxy);
        }
    }
}

using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

namespace XDM.Net.Http
{
    /// <summary>
    /// HTTPClient over HttpWebRequest that connects to the server directly. Redirects are
    /// followed; a 4xx or 5xx answer is kept readable instead of thrown.
    /// </summary>
    public class XDMHTTPClient : HTTPClient
    {
        protected HttpWebRequest request;
        HttpWebResponse response;

        public XDMHTTPClient(string url, NetCredential credential, XDMConfig config)
        {
            request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = null;
            request.Timeout = config.timeOut;
            request.ReadWriteTimeout = config.timeOut;
            request.AllowAutoRedirect = true;
            if (credential != null && !String.IsNullOrEmpty(credential.user))
            {
                request.Headers["Authorization"] = "Basic " +
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.user + ":" + credential.pass));
            }
        }

        /// <summary>
        /// The client that HelperConnection chooses: through the system proxy where
        /// useSystemProxy is set, direct otherwise.
        /// </summary>
        public static HTTPClient Create(string url, NetCredential credential, XDMConfig config)
        {
            if (config.useSystemProxy)
            {
                return new DefaultHTTPClient(url, credential, config);
            }
            return new XDMHTTPClient(url, credential, config);
        }

        public void SetUserAgent(string ua)
        {
            request.UserAgent = ua;
        }

        public void SetReferer(string referer)
        {
            request.Referer = referer;
        }

        /// <summary>
        /// Asks for the bytes from r to the end.
        /// </summary>
        public void SetRange(long r)
        {
            request.AddRange(r);
        }

        public void AddCookies(ArrayList cookies)
        {
            if (cookies != null && cookies.Count > 0)
            {
                request.Headers["Cookie"] = String.Join("; ", cookies.ToArray());
            }
        }

        public void GetResponse()
        {
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }
        }

        public string[] GetServerCookies()
        {
            return response.Headers.GetValues("Set-Cookie");
        }

        public string GetLocation()
        {
            return response.Headers["Location"];
        }

        public long GetContentLength()
        {
            return response.ContentLength;
        }

        public Stream GetStream()
        {
            return response.GetResponseStream();
        }

        public string GetContentType()
        {
            return response.ContentType;
        }

        public string GetContentDisposition()
        {
            return response.Headers["Content-Disposition"];
        }

        /// <summary>
        /// Aborts the request, so that what is left of a longer answer is not read.
        /// </summary>
        public void Close()
        {
            request.Abort();
            if (response != null)
            {
                response.Close();
            }
        }

        public int GetResponseCode()
        {
            return (int)response.StatusCode;
        }

        public string GetResponseString()
        {
            return response.StatusDescription;
        }
    }

    /// <summary>
    /// XDMHTTPClient that goes through the system proxy.
    /// </summary>
    public class DefaultHTTPClient : XDMHTTPClient
    {
        public DefaultHTTPClient(string url, NetCredential credential, XDMConfig config)
            : base(url, credential, config)
        {
            request.Proxy = WebRequest.GetSystemWebProxy();
        }
    }
}

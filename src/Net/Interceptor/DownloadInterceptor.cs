/*
 * Runs one client connection of a local HTTP proxy on its own thread: Start spawns Run, which
 * calls HandleRequest and closes the client socket if anything escapes. HandleRequest reads the
 * first line and dispatches on it. A PARAM block or a /link or /flv request passes URLs to the
 * download manager or media grabber, /proxy.pac and /xdm.crx are served locally, CONNECT lines are
 * tunnelled either directly or through an upstream proxy, and absolute GET, HEAD and POST URLs are
 * replayed with HttpWebRequest. A GET whose 200 or 206 response looks like a configured file type
 * can be handed to the download manager, in which case the browser gets 204 No Content; otherwise
 * the status, selected headers and body are streamed back. Fields such as request, response,
 * remote, url, host and the header tables are filled by earlier steps and read by later ones, and
 * Close tears down whichever of them exist.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Principal;
using XDM;
using XDM.Net.MediaGrabber;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace XDM.Net.Interceptor
{
    /// <summary>
    /// Each instance handles a single accepted TcpClient. downloadManager and media_grabber are
    /// public fields the constructor leaves unset, so they must be assigned before Start for the
    /// paths that use them to report anything.
    /// </summary>
    public class DownloadInterceptor
    {
        /// <summary>
        /// local is the browser-side stream taken from client. remote is the upstream stream,
        /// either the HttpWebResponse body or a tunnel socket stream, and Close closes whichever is
        /// set.
        /// </summary>
        Stream local, remote;
        /// <summary>
        /// requestLine is kept after dispatch because HandleGET reads it again to choose between
        /// GET and HEAD. url holds the second token of that line, which is either an absolute
        /// target URL or a local path.
        /// </summary>
        string requestLine, url;
        /// <summary>
        /// These fields are filled by CrackURL; HandleGET later compares host against the block
        /// list.
        /// </summary>
        Uri uri;
        /// <summary>
        /// client is the browser's socket. server is the upstream socket that ConnectToHost opens;
        /// the tunnel methods use local variables of the same name instead.
        /// </summary>
        TcpClient client, server;
        Thread t;
        string host,path;
        int port;
        /// <summary>
        /// Supplies timeOut for both request timeouts and the FileTypes list used by
        /// MatchedFileType.
        /// </summary>
        XDMConfig config;
        public bool Intercept { get; set; }
        public bool Stop { get; set; }
        long dwn = 0;

        /// <summary>
        /// These are shared with Close, which aborts the request and closes the response. On an
        /// intercepted download the response is handed to the download manager instead.
        /// </summary>
        HttpWebRequest request;
        HttpWebResponse response;
        public IDownloadManager downloadManager;

        X509Certificate2 cert;
        string sslTarget;
        public IMediaGrabber media_grabber;
        bool connected;
        /// <summary>
        /// Set by DoTunnelling from ProxyHelper and read by CreateTunnelWithProxy for the upstream
        /// proxy's host and port.
        /// </summary>
        WebProxy proxy = null;

        /// <summary>
        /// Lower-case header names that HandleGET's generic copy loop skips. They are either set
        /// through typed properties or explicit Add calls earlier in the method, handled specially
        /// (xdm-skip), or are ones HttpWebRequest refuses through Headers.Add (host, connection,
        /// content-length and others). isHeaderBlocked compares exactly, which works only because
        /// stored keys are lower-cased too.
        /// </summary>
        private string[] blocked_headers = new string[]{
            "referer",
            "range",
            "user-agent",
            "authorization",
            "proxy-authorization",
            "if-modified-since",
            "cookie",
            "content-encoding",
            "accept-encoding",
            "connection",
            "proxy-connection",
            "content-length",
            "transfer-encoding",
            "xdm-skip",
            "host",
            "accept",
            "expect",
            "date",
            "content-type"
        };
        
        /// <summary>
        /// Raw reply sent to the browser when the upstream request fails before any response
        /// headers have been written. The body is the five bytes "ERROR", and the connection is
        /// closed afterwards.
        /// </summary>
        string error = "HTTP/1.1 502 Bad Gateway\r\n\r\nERROR";

        /// <summary>
        /// Keys are lower-cased and values trimmed when stored. Hashtable.Add throws on a repeated
        /// header name, and that exception ends in the handler's outer catch.
        /// </summary>
        Hashtable requestHeaders = new Hashtable();
        Hashtable responseHeaders = new Hashtable();
        StringBuilder cookies = new StringBuilder();
        StringBuilder serverCookie = new StringBuilder();
        string type = "GET";
        /// <summary>
        /// Collects every Cookie header value from the browser in arrival order. Each value is
        /// forwarded as its own Cookie header and passed on to InterceptDownload and MediaCaptured.
        /// </summary>
        ArrayList localCookies = new ArrayList();

        string proxy_pac = "function FindProxyForURL(url, host){var proxy_yes = \"PROXY 127.0.0.1:9614; DIRECT\";if(url.indexOf(\"http://\")==0)return proxy_yes; else return \"DIRECT\";}";

        /// <summary>
        /// Only stores its arguments; no socket I/O happens until Start.
        /// </summary>
        public DownloadInterceptor(TcpClient client, XDMConfig config)
        {
            this.client = client;
            this.config = config;
        } 
        /// <summary>
        /// Gives each connection its own thread and returns at once; the caller does not wait for
        /// the request to finish.
        /// </summary>
        public void Start()
        {
            t = new Thread(Run);
            t.Start();
        }

        /// <summary>
        /// Catches everything from HandleRequest, because an exception left unhandled on a worker
        /// thread would terminate the process.
        /// </summary>
        void Run()
        {
            try
            {
                HandleRequest();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
                // client.Close gets its own try because it can throw again on a socket that has
                // already failed.
                try
                {
                client.Close();
                }
                catch(Exception){}
            }          
        }

        /// <summary>
        /// The checks run in a fixed order. PARAM and CONNECT are recognised before the line is
        /// split as an HTTP request line, and local paths are recognised before CrackURL, so they
        /// never reach the upstream code.
        /// </summary>
        void HandleRequest()
        {

            local = client.GetStream();
            // ReadLine consumes bytes one at a time up to the newline. This leaves the rest of the
            // headers and any body unread on the stream for the later handlers, which a buffered
            // reader would swallow.
            requestLine = ReadLine(local);
            System.Console.WriteLine("Request Line: " + requestLine);

            // An empty result means the browser closed the connection or sent a blank first line,
            // so the connection is dropped without a reply.
            if (string.IsNullOrEmpty(requestLine))
            {
                try
                {
                    client.Close();
                }catch(Exception){}
                return;
            }
            // PARAM is not HTTP: it is followed by name:value lines ending at a blank line, and
            // the connection is closed without any reply.
            if (requestLine.Equals("PARAM"))
            {
                System.Console.WriteLine("Handle parameter");
                Hashtable hash = new Hashtable();
                while (true)
                {
                    String param = ReadLine(local);
                    if (string.IsNullOrEmpty(param))
                        break;

                    System.Console.WriteLine(param);

                    int idx = param.IndexOf(":");
                    if (idx > 0)
                    {
                        String name = param.Substring(0, idx);
                        string val = param.Substring(idx + 1);
                        System.Console.WriteLine("Key: " + name);
                        System.Console.WriteLine("Val: " + val);
                        // A repeated name makes Hashtable.Add throw; Run then logs the error and
                        // closes the client.
                        hash.Add(name, val);                        
                    }
                }

                // Missing keys come back as null, so only the exact lower-case names url, referer
                // and cookies are recognised.
                string url = (string)hash["url"];
                string referer = (string)hash["referer"];
                string cookies = (string)hash["cookies"];
                
                // Without a url nothing is reported, but the connection is still closed below.
                if (string.IsNullOrEmpty(url) ==false)
                {                    
                    DownloadInterceptInfo info = new DownloadInterceptInfo();
                    info.url = url;
                    info.referer = referer;
                    ArrayList cookieList = new ArrayList();
                    if (string.IsNullOrEmpty(cookies) == false)
                    {
                        // The whole cookies value becomes a single list entry and is not split
                        // into separate cookies.
                        cookieList.Add(cookies);
                    }
                    info.cookies = cookieList;
                    downloadManager.InterceptDownload(info, null);
                }
                try
                {
                    client.Close();
                }
                catch (Exception) { }
                
                return;
            }

            // The CONNECT test ignores case, and the tunnel code takes over the connection
            // completely.
            if (requestLine.ToLower().StartsWith("connect")){                              
                DoTunnelling(local, requestLine);
                return;
            }

            System.Console.WriteLine("Expecting HTTP Request");            
            string[] parts = requestLine.Split(' ');
            if (parts.Length < 2)
            {
                try
                {
                    client.Close();
                }
                catch (Exception) { }                
                return;
            }

            url = parts[1].Trim();
            // The remaining request headers are drained before replying. The HTTP/1.0 reply
            // carries no Content-Length, so the script body ends when the client is closed.
            if (url.Equals("/proxy.pac"))
            {
                //read till end of headers
                while (true)
                {
                    string line = ReadLine(local);
                    if (string.IsNullOrEmpty(line))
                        break;
                }
                WriteString(local, "HTTP/1.0 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n\r\n" + proxy_pac);
                client.Close();
            }
            // Both the relative and the absolute form are matched, because a browser that reaches
            // this port through the proxy settings sends an absolute URL.
            if (url.Equals("/xdm.crx") || url.Equals("http://localhost:9614/xdm.crx"))
            {
                while (true)
                {
                    String param = ReadLine(local);
                    if (string.IsNullOrEmpty(param))
                        break;
                }
                FileStream fin = null;
                try
                {                    
                    // The file is read from the application's base directory, and Content-Length
                    // is taken from its size so the browser knows where the body ends.
                    String file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "xdm.crx");
                    System.Console.WriteLine("Sending crx " + file);

                    // A missing file makes FileMode.Open throw, which is answered with 404 in the
                    // catch below.
                    fin = new FileStream(file, FileMode.Open);
                    byte[] buf = new byte[8 * 1024];
                    WriteString(local, "HTTP/1.1 200 OK\r\n" +
                            "Connection: close\r\n" +
                            "Content-Length: " + fin.Length + "\r\n\r\n");
                    
                    //send data
                    while (true)
                    {
                        int bread = fin.Read(buf, 0, buf.Length);
                        if (bread <= 0)
                            break;

                        local.Write(buf, 0, bread);
                    }  
                    local.Close();
                }
                catch (Exception)
                {
                        WriteString(local, "HTTP/1.0 404 Not Found\r\n\r\n");
                    local.Close();
                }
                finally
                {
                    if (fin != null)
                        fin.Close();
                }
                client.Close();
            }
            // Any path starting with "/" and any absolute URL on localhost:9614 is handled locally
            // and never forwarded upstream.
            if (url.StartsWith("/") ||url.StartsWith("http://localhost:9614"))
            {
                HandleLocalRequest(url);
                return;
            }
            
            // CrackURL fills uri, host, port and path. A URL that Uri cannot parse closes the
            // connection without a reply.
            if(!CrackURL(url))
            {
                client.Close();
                return;
            }
            
            // The method is taken from the upper-cased request line, and HEAD goes through
            // HandleGET, which sets the method from the same line.
            if (requestLine.ToUpper().StartsWith("GET") || requestLine.ToUpper().StartsWith("HEAD"))
            {
                System.Console.WriteLine("Handling get...");
                HandleGET();
                return;
            }

            if (requestLine.ToUpper().StartsWith("POST"))
            {
                System.Console.WriteLine("Handling post...");
                HandlePOST();
                return;
            }
                            
            System.Console.WriteLine("Invalid method neither GET/HEAD nor POST");
            // Methods other than GET, HEAD and POST (PUT, OPTIONS and so on) close the connection
            // without a response.
            Close();
        }

        /// <summary>
        /// Each step has its own try, so a field that is still null or already closed does not stop
        /// the remaining objects from being released. This also makes repeated calls harmless. The
        /// request is aborted first, then the upstream stream, the response and the client socket.
        /// </summary>
        void Close()
        {
            try
            {
                request.Abort();
            }
            catch (Exception)
            {
            }

            try
            {
                remote.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                response.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                client.Close();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Reads the header-style lines that follow the request line. Only /flv and /link produce a
        /// reply; any other local path gets nothing from this method.
        /// </summary>
        void HandleLocalRequest(string url)
        {
            System.Console.WriteLine("Handling local request: " + url);
            if (url.Equals("/flv")||url.Equals("http://localhost:9614/flv"))
            {
                ArrayList links = new ArrayList();
                while (true)
                {

                    String param = ReadLine(local);
                    System.Console.WriteLine(param);
                    if (string.IsNullOrEmpty(param))
                        break;
                    if (param.ToLower().StartsWith("link"))
                    {
                        String link = param.Substring(param.IndexOf(":") + 1);
                        links.Add(link.Trim());
                    }
                }
                for (int i = 0; i < links.Count; i++)
                {
                    // Each link is reported with a file name from XDMUtils.GetFileName and
                    // "unknown" for both type and size, since no response has been seen for it.
                    media_grabber.MediaCaptured(Utils.XDMUtils.GetFileName((String)links[i]), (String)links[i], "unknown", "unknown", "", null, new ArrayList(), false);
                }
                // A single notification is shown per request, and only when at least one link
                // arrived.
                if(links.Count >0)
                    media_grabber.ShowNotification();
           
                WriteString(local, "HTTP/1.0 200 OK\r\nConnection: Close\r\n\r\n");
                local.Flush();
                local.Close();
            }
            else if (url.Equals("/link")||url.Equals("http://localhost:9614/link"))
            {
                string link = null;
                string referer = null;
                string ua = null;
                ArrayList cookie = new ArrayList();
                while (true)
                {

                    String param = ReadLine(local);
                    System.Console.WriteLine(param);
                    // The loop stops at a line shorter than two characters, which includes the
                    // blank line that ends the headers.
                    if (param == null || param.Length < 2)
                        break;
                    // The tests are independent prefix matches on the lower-cased line. A later
                    // link, referer or user-agent line overwrites an earlier one, while cookie
                    // lines accumulate. Splitting at the first colon keeps the colons inside URLs.
                    if (param.ToLower().StartsWith("link"))
                    {
                        link = param.Substring(param.IndexOf(":") + 1).Trim();
                    }
                    if (param.ToLower().StartsWith("cookie"))
                    {
                        String cookies = param.Substring(param.IndexOf(":") + 1).Trim();
                        cookie.Add(cookies);                     
                    }
                    if (param.ToLower().StartsWith("referer"))
                    {
                        referer = param.Substring(param.IndexOf(":") + 1).Trim();
                    }
                    if (param.ToLower().StartsWith("user-agent"))
                    {
                        ua = param.Substring(param.IndexOf(":") + 1).Trim();
                    }
                }
                if(string.IsNullOrEmpty(link)==false)
                {
                    // URLs with this watch-page prefix go to YTCallback instead of being treated
                    // as a direct download.
                    if (link.StartsWith("http://www.youtube.com/watch"))
                    {
                        if (downloadManager != null)
                        {
                            downloadManager.YTCallback(link);
                        }
                    }
                    else
                    {
                        DownloadInterceptInfo info = new DownloadInterceptInfo();
                        info.url = link;
                        // Referer, user agent and cookies are set only when present, so otherwise
                        // the info object keeps its default values.
                        if (string.IsNullOrEmpty(referer) == false)
                        {
                            info.referer = referer;
                        }
                        if (string.IsNullOrEmpty(ua) == false)
                        {
                            info.ua = ua;
                        }
                        if (cookie.Count > 0)
                        {
                            info.cookies = cookie;
                        }
                       if (downloadManager != null)
                        {
                            bool blocked = false;
                            try
                            {
                                string linkHost = new Uri(link).Host;
                                
                                for (int i = 0; i < BlockedSiteMgr.Blist.Count; i++)
                                {
                                    if (linkHost.Equals(BlockedSiteMgr.Blist[i]))
                                    {
                                        blocked = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception) { }
                            if (!blocked)
                                downloadManager.InterceptDownload(info, null);
                        }
                    }
                }

                // The browser gets 200 whether or not the link was intercepted or blocked.
                WriteString(local, "HTTP/1.1 200 OK\r\nConnection: Close\r\n\r\n");
                local.Flush();
                local.Close();
            }
        }


        /// <summary>
        /// Encodes as UTF-8 and writes without flushing; the callers flush or close afterwards.
        /// </summary>
        void WriteString(Stream stream, string str)
        {
            byte[] data = UTF8Encoding.UTF8.GetBytes(str);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Replays a browser POST upstream. It reads the headers into requestHeaders and
        /// localCookies, builds an HttpWebRequest, copies the request body from local into the
        /// request stream, and relays the status line, selected headers and response body back to
        /// the browser.
        /// </summary>
        void HandlePOST()
        {
            System.Console.WriteLine("Handling post");
            try
            {
                string line = null;
                StringBuilder cookies = new StringBuilder();
                while (true)
                {
                    line = ReadLine(local);
                    if (string.IsNullOrEmpty(line))
                        break;
                    
                    System.Console.WriteLine("> " + line);
                    // A header line without a colon makes Substring throw, and the outermost catch
                    // closes the connection and rethrows that failure as an IOException.
                    int idx = line.IndexOf(":");
                    String key = line.Substring(0, idx).Trim().ToLower();
                    String val = line.Substring(idx + 1).Trim();

                    if (key.Equals("cookie"))
                    {
                        localCookies.Add(val);
                        System.Console.WriteLine("Adding cookie: " + val);
                    }
                    else
                    {
                        requestHeaders.Add(key, val);
                    }
                }

                // The absolute URL taken from the request line is the target, and ProxyHelper
                // decides which upstream proxy applies to it.
                request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Proxy = ProxyHelper.GetProxy(url);
                
                string refer = (string)requestHeaders["referer"];
                string range = (string)requestHeaders["range"];
                string ua = (string)requestHeaders["user-agent"];
                string auth = (string)requestHeaders["authorization"];
                string pauth = (string)requestHeaders["proxy-authorization"];
                string length = (string)requestHeaders["content-length"];
                string content_type = (string)requestHeaders["content-type"];
                string encoding = (string)requestHeaders["transfer-encoding"];
                string content_enc= (string)requestHeaders["content-encoding"];
                
                // This is a static setting, so it applies to every intercepted request, not to one
                // instance.
                if (XDMConfig.UseDefaultCredentials)
                {
                    System.Console.WriteLine("Using default credentials");
                    request.UseDefaultCredentials = true;
                    request.UnsafeAuthenticatedConnectionSharing = true;
                }

                
                request.Method = "POST";

                // A value of -1 means the body length is unknown. A Content-Length that fails to
                // parse leaves it at -1, so the body is then copied by availability instead.
                long content_length = -1;
                if (string.IsNullOrEmpty(length) == false)
                {
                    try
                    {
                        long l = long.Parse(length);
                        content_length = l;
                        request.ContentLength = l;
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex);
                    }
                }
                if (string.IsNullOrEmpty(content_type) == false)
                {
                    request.ContentType = content_type;
                }
                
                if (string.IsNullOrEmpty(encoding) == false)
                {
                    request.Headers["transfer-encoding"] = encoding;
                }

                if (string.IsNullOrEmpty(content_enc) == false)
                {
                    request.Headers["content-encoding"] = content_enc;
                }

                if (string.IsNullOrEmpty(refer) == false)
                {
                    request.Referer = refer;
                }

                if (string.IsNullOrEmpty(ua) == false)
                {
                    request.UserAgent = ua;
                }

              
                if (string.IsNullOrEmpty(range) == false)
                {
                    String[] p = range.Split('-');
                    if (p.Length == 1)
                    {
                        request.AddRange(int.Parse(p[0]));
                    }
                    if (p.Length == 2)
                    {
                        request.AddRange(int.Parse(p[0]), int.Parse(p[1]));
                    }
                }

                if(string.IsNullOrEmpty(auth)==false){
                    request.Headers.Add("authorization", auth);
                }

                if (string.IsNullOrEmpty(pauth) == false)
                {
                    request.Headers.Add("proxy-authorization", pauth);
                }
                
                // Each collected cookie value is added as its own Cookie header.
                for (int i = 0; i < localCookies.Count; i++)
                {
                    request.Headers.Add("Cookie", (string)localCookies[i]);
                    System.Console.WriteLine(localCookies[i]);
                }

                // Redirects are not followed here; the 3xx status and its Location header are
                // passed back so the browser follows them itself.
                request.AllowAutoRedirect = false;
                // The body is decompressed before it is relayed, and no Content-Encoding header is
                // sent on, so the browser receives plain bytes.
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                request.ReadWriteTimeout = config.timeOut;
                request.Timeout = config.timeOut;
                request.UnsafeAuthenticatedConnectionSharing = true;
                request.Pipelined = true;
                
                // ContentLength and the other headers must be in place before GetRequestStream
                // opens the upload.
                Stream remoteup = request.GetRequestStream();               
                request.AllowWriteStreamBuffering = true;
                byte[] buf = new byte[8192];
                long toread = content_length;
                System.Console.WriteLine("Sending post data of size: " + toread);                
                // With a known length it reads min(buffer, remaining) until nothing remains or the
                // browser's stream ends; for example 20000 bytes arrive as 8192, 8192 and 3616.
                // With an unknown length it forwards only what client.Available reports and stops
                // as soon as that is zero.
                while (true)
                {
                    if (content_length >= 0)
                    {
                        if (toread == 0)
                            break;

                        int rd = buf.Length > toread ? (int)toread : buf.Length;
                        int bytes = local.Read(buf, 0, rd);
                        if (bytes <= 0)
                            break;

                        remoteup.Write(buf, 0, bytes);
                        toread -= bytes;
                    }

                    if (content_length == -1)
                    {
                        int av = client.Available;
                        if (av == 0)
                            break;

                        int bytes = local.Read(buf, 0, Math.Min(av, buf.Length));
                        if (bytes <= 0)
                            break;

                        remoteup.Write(buf, 0, bytes);
                    }

                    Thread.Sleep(1);
                }
                remoteup.Flush();
                               
                try
                {
                    try
                    {
                        // GetResponse throws WebException for error statuses. Only 401 and 407 are
                        // kept as the response, so the browser sees the authentication challenge
                        // and can retry. Other error statuses leave response null and end in a
                        // 502, and a failure with no response at all (DNS, timeout) is rethrown,
                        // which also leads to the 502.
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        System.Console.WriteLine(ex);

                        if (ex.Response != null)
                        {
                            HttpWebResponse resp = (HttpWebResponse)ex.Response;
                            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                response = resp;
                            }
                        }
                        else
                        {
                            throw new WebException(ex.Message);
                        }
                    }

                    if (response == null)
                    {                        
                        System.Console.WriteLine("Response is null");
                        throw new WebException("Network Error");
                    }

                    int code = (int)response.StatusCode;
                    // The status line is rebuilt from the response; for example version 1.1, code
                    // 200 and description OK give "HTTP/1.1 200 OK".
                    string statusLine = "HTTP/" + response.ProtocolVersion + " " + code + " " + response.StatusDescription;

                    // Only Location, Content-Disposition, Content-Length, Content-Type, the two
                    // authenticate challenges and every Set-Cookie are relayed; all other response
                    // headers are dropped.
                    string loc = response.Headers["Location"];
                    long rlength = response.ContentLength;
                    string ctype = response.ContentType;

                    string cd = response.GetResponseHeader("content-disposition");

                    StringBuilder sb = new StringBuilder();                  
                   

                    string wwwAuthenticate = response.Headers["www-authenticate"];
                    string proxyAuthenticate = response.Headers["proxy-authenticate"];

                    sb.Append(statusLine + "\r\n");
                    if (string.IsNullOrEmpty(loc) == false)
                    {
                        sb.Append("Location: " + loc + "\r\n");
                    }

                    if (string.IsNullOrEmpty(cd) == false)
                    {
                        sb.Append("Content-Disposition: " + cd + "\r\n");
                    }

                    // ContentLength is -1 when unknown, and then the header is omitted, so the
                    // body ends when the connection closes.
                    if (rlength > 0)
                    {
                        sb.Append("Content-Length: " + rlength + "\r\n");
                    }

                    if (string.IsNullOrEmpty(ctype) == false)
                    {
                        sb.Append("Content-Type: " + ctype + "\r\n");
                    }
                    if (string.IsNullOrEmpty(wwwAuthenticate) == false)
                    {
                        sb.Append("www-authenticate: " + wwwAuthenticate + "\r\n");
                    }
                    if (string.IsNullOrEmpty(proxyAuthenticate) == false)
                    {
                        sb.Append("proxy-authenticate: " + proxyAuthenticate + "\r\n");
                    }
                    // GetValues returns each Set-Cookie value separately, so each gets its own
                    // header line. It returns null when there is no Set-Cookie header.
                    string[] val = response.Headers.GetValues("Set-Cookie");
                    if (val != null)
                    {
                        for (int i = 0; i < val.Length; i++)
                        {
                            sb.Append("Set-Cookie: " + val[i] + "\r\n");
                        }
                    }
                    
                    sb.Append("\r\n");
                    System.Console.WriteLine(sb);

                    WriteString(local, sb.ToString());
                    local.Flush();

                    try
                    {
                        remote = response.GetResponseStream();
                        buf = new byte[8192];
                        int read = 0;
                        // Copies until the upstream stream ends or the bytes read reach the
                        // announced length. For example, with rlength 10000 the loop stops on the
                        // first read that brings the total to 10000 or more.
                        while (true)
                        {
                            int bytes = remote.Read(buf, 0, buf.Length);
                            if (bytes == 0)
                                break;

                            local.Write(buf, 0, bytes);
                            read+= bytes;
                            if (rlength > 0 && read >= rlength)
                                break;

                            Thread.Sleep(1);
                        }
                        // Close runs whether the copy succeeds or fails. Once headers have been
                        // sent, a mid-body failure can only end the connection; it can no longer
                        // send a 502.
                        Close();
                    }
                    catch (Exception ex)
                    {
                        Close();
                    }
                    
                }
                catch (Exception ex)
                {
                    // Reached when no usable response exists before any headers are written, so
                    // the browser gets the 502 reply.
                    System.Console.WriteLine(ex);
                    WriteString(local, error);
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Failures while reading headers or building the request end here. The connection
                // is closed and the error is rethrown as an IOException, which Run logs.
                System.Console.WriteLine(ex);
                Close();
                throw new IOException(ex.Message);
            }
        }


        /// <summary>
        /// Replays a GET or HEAD like HandlePOST and also decides whether the response is a
        /// download to take over. A 200 or 206 response from a host not on the block list, without
        /// xdm-skip, with a non-text type and a matching extension, and without a Range header is
        /// handed to the download manager, and the browser gets 204 No Content. Audio and video
        /// responses are reported to the media grabber and still relayed. All other responses are
        /// streamed back unchanged.
        /// </summary>
        void HandleGET()
        {
            System.Console.WriteLine("Handling get");  

            try
            {
                string line =null;
                StringBuilder cookies = new StringBuilder();
            System.Console.WriteLine("========Browser Request=======");
                int count = 0;
                //Local to remote
                while (true)
                {
                    count++;
                    line = ReadLine(local);
                    if (string.IsNullOrEmpty(line))
                        break;

                    System.Console.WriteLine(line);
                    int idx = line.IndexOf(":");
                    // Keys are lower-cased here, which both the lookups below and isHeaderBlocked
                    // rely on. A line without a colon throws, which ends in the outermost catch.
                    String key = line.Substring(0, idx).Trim().ToLower();
                    String val = line.Substring(idx + 1).Trim();

                    if (key.Equals("cookie"))
                    {
                        localCookies.Add(val);
                        System.Console.WriteLine("Adding cookie: " + val);
                    }
                    else
                    {
                        requestHeaders.Add(key, val);
                    }
                }

                System.Console.WriteLine("=============================\n" + url);
                request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Proxy = ProxyHelper.GetProxy(url);

                string refer = (string)requestHeaders["referer"];
                string range = (string)requestHeaders["range"];
                string ua = (string)requestHeaders["user-agent"];
                string auth = (string)requestHeaders["authorization"];
                string pauth = (string)requestHeaders["proxy-authorization"];
                string timestamp = (string)requestHeaders["if-modified-since"];

                if (XDMConfig.UseDefaultCredentials)
                {
                    System.Console.WriteLine("Using default credentials");
                    request.UseDefaultCredentials = true;
                    request.UnsafeAuthenticatedConnectionSharing = true;
                }
                else System.Console.WriteLine("Not using default credentials");

                // GET or HEAD is taken from the original request line, since both methods reach
                // this handler.
                if (requestLine.ToUpper().StartsWith("GET"))
                {
                    request.Method = "GET";
                }
                else
                {
                    request.Method = "HEAD";
                }

                if (string.IsNullOrEmpty(refer) == false)
                {
                    request.Referer = refer;
                }

                // A timestamp that parses becomes IfModifiedSince. Otherwise the raw string is
                // tried through Headers.Add, and an exception from that is only logged, so the
                // request goes ahead without the header.
                if (string.IsNullOrEmpty(timestamp) == false)
                {
                    try
                    {
                        try
                        {
                            DateTime d = DateTime.Parse(timestamp);
                            request.IfModifiedSince = d;
                        }
                        catch(Exception ex)
                        {
                            System.Console.WriteLine(ex);
                            request.Headers.Add("if-modified-since", timestamp);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("If modified since failed\n" + ex);
                    }
                }
                if (string.IsNullOrEmpty(ua) == false)
                {
                    request.UserAgent = ua;
                }

              
                // Only the part after '=' is used. "bytes=100-" gives AddRange(100), "bytes=-500"
                // gives AddRange(0, 500), and "bytes=0-99" gives AddRange(0, 99). A value that
                // fails to parse, such as "bytes=0-1,5-9", is logged and the request goes ahead
                // without a range. AddRange sets the Range header that the interception test
                // checks later.
                if (string.IsNullOrEmpty(range) == false)
                {
                    try
                    {
                        int idx = range.IndexOf("=");
                        if (idx > 0)
                        {
                            string rval = range.Substring(idx + 1).Trim();
                            String[] p = rval.Split('-');
                            if (p.Length == 1)
                            {
                                System.Console.WriteLine("Parsing range: " + p[0]);
                                request.AddRange(long.Parse(p[0].Trim()));
                            }
                            if (p.Length == 2)
                            {
                                string r1 = p[0].Trim();
                                string r2 = p[1].Trim();
                                if (string.IsNullOrEmpty(r2))
                                {
                                    System.Console.WriteLine("Adding r1: " + r1);
                                    request.AddRange(long.Parse(r1));
                                }
                                else if (string.IsNullOrEmpty(r1))
                                {
                                    System.Console.WriteLine("Adding 0-r2: " + r2);
                                    request.AddRange(0, long.Parse(r2));
                                }
                                else
                                {
                                    System.Console.WriteLine("Adding r1-r2: " + r1 + "-" + r2);
                                    request.AddRange(long.Parse(r1), long.Parse(r2));
                                }
                                System.Console.WriteLine("Parsing range: " + r1 + " , " + r2);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex);
                    }
                }

              

                if(string.IsNullOrEmpty(auth)==false){
                    request.Headers.Add("authorization",auth);
                }

                if (string.IsNullOrEmpty(pauth) == false)
                {
                    request.Headers.Add("proxy-authorization", pauth);
                }
                for(int i=0; i< localCookies.Count; i++){
                    request.Headers.Add("Cookie", (string)localCookies[i]);
                    System.Console.WriteLine(localCookies[i]);
                }
                
                // Copies every remaining browser header. Accept goes through its property, blocked
                // names are skipped, and a header that HttpWebRequest rejects is ignored on its
                // own so the rest are still copied.
                try
                {
                    foreach(DictionaryEntry dict in requestHeaders)
                    {
                        String header = (String)dict.Key;
                        String value = (String)dict.Value;
                        if (header.Equals("accept"))
                        {
                            request.Accept = value;
                        }
                        else if (!isHeaderBlocked(header))
                        {
                            try
                            {
                                request.Headers.Add(header, value);
                            }
                            catch (Exception ex) { }
                        }
                    }
                }
                catch (Exception ex) { };
                // Same request options as HandlePOST. The ServicePoint settings belong to the
                // service point, which is shared by requests to the same host and scheme, not to
                // this request alone.
                request.AllowAutoRedirect = false;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.ReadWriteTimeout = config.timeOut;
                request.Timeout = config.timeOut;
                request.UnsafeAuthenticatedConnectionSharing = true;
                request.Pipelined = true;
                request.ServicePoint.ReceiveBufferSize = 8192;
                request.ServicePoint.UseNagleAlgorithm = false;
                try
                {
                    try
                    {
                        // As in HandlePOST, only 401 and 407 error responses are kept; any other
                        // failure leads to the 502 reply.
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        System.Console.WriteLine(ex);
                        
                        if (ex.Response != null)
                        {
                            HttpWebResponse resp = (HttpWebResponse)ex.Response;
                            if (resp.StatusCode == HttpStatusCode.Unauthorized ||
                                resp.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                response = resp;
                            }
                        }
                        else
                        {
                            throw new WebException(ex.Message);
                        }
                    }

                    if (response == null)
                    {                        
                        System.Console.WriteLine("Response is null");
                        throw new WebException("Network Error");
                    }

                    int code = (int)response.StatusCode;
                    string statusLine = "HTTP/" + response.ProtocolVersion + " " + code + " " + response.StatusDescription;

                    string loc = response.Headers["Location"];
                    long length = response.ContentLength;
                    string ctype = response.ContentType;
                    
                    string cd = response.GetResponseHeader("content-disposition");
                    
                    StringBuilder sb = new StringBuilder();

                    string wwwAuthenticate = response.Headers["www-authenticate"];
                    string proxyAuthenticate = response.Headers["proxy-authenticate"];

                    sb.Append(statusLine + "\r\n");
                    if (string.IsNullOrEmpty(loc) == false)
                    {
                        sb.Append("Location: " + loc + "\r\n");
                    }

                    if (string.IsNullOrEmpty(cd) == false)
                    {
                        sb.Append("Content-Disposition: " + cd + "\r\n");
                    }

                    if (length > 0)
                    {
                        sb.Append("Content-Length: " + length + "\r\n");
                    }

                    if (string.IsNullOrEmpty(ctype) == false)
                    {
                        sb.Append("Content-Type: " + ctype + "\r\n");
                    }
                    if(string.IsNullOrEmpty(wwwAuthenticate)==false){
                        sb.Append("www-authenticate: "+wwwAuthenticate+"\r\n");
                    }
                    if (string.IsNullOrEmpty(proxyAuthenticate) == false)
                    {
                        sb.Append("proxy-authenticate: " + proxyAuthenticate + "\r\n");
                    }
                    string[] val = response.Headers.GetValues("Set-Cookie");
                    if (val != null)
                    {
                        for (int i = 0; i < val.Length; i++)
                        {
                            sb.Append("Set-Cookie: " + val[i] + "\r\n");
                        }
                    }

                    // Connection and Proxy-Connection are both set to Close, telling the browser
                    // that this connection carries only this one response, which matches the Close
                    // after the body.
                    sb.Append("Connection: Close\r\n");
                    sb.Append("Proxy-Connection: Close\r\n");
                    sb.Append("\r\n");
                    System.Console.WriteLine(sb);
                    
                    // Only 200 and 206 responses are considered for interception or media capture;
                    // every other status is relayed unchanged.
                    if (response.StatusCode == HttpStatusCode.PartialContent || response.StatusCode == HttpStatusCode.OK)
                    {
                        bool blocked = false;
                        
                        for (int i = 0; i < BlockedSiteMgr.Blist.Count; i++)
                        {
                            // The host from CrackURL must equal a block-list entry exactly;
                            // subdomains do not match a parent entry.
                            if (host.Equals(BlockedSiteMgr.Blist[i]))
                            {
                                blocked = true;
                                break;
                            }
                        }
                        
                        // The mere presence of an xdm-skip header, whatever its value, keeps the
                        // response away from interception.
                        if (requestHeaders["xdm-skip"] != null)
                        {
                            blocked = true;
                        }

                        if (blocked == false)
                        {

                            // A missing Content-Type qualifies, while any text/ type never does.
                            if (ctype == null || ctype.ToLower().StartsWith("text/") == false)
                            {
                                // The extension is taken either from the URL path or from the
                                // Content-Disposition file name; for example "attachment;
                                // filename=a.zip" matches the type ZIP even when the URL has no
                                // extension.
                                if (MatchedFileType(url) || MatchedFileType(GetFileNameFromDisposition(cd)))
                                {
                                    // A response that carries a Range header is relayed rather
                                    // than taken over.
                                    if (request.Headers["range"] == null)
                                    {
                                        // The process that owns the browser's source port is
                                        // looked up. Only an IPv4 socket with a known process name
                                        // is checked against BrowserList.IsCapturing; when that
                                        // says no, the response falls through and is relayed. An
                                        // IPv6 socket or an unknown process goes to the else
                                        // branch and is intercepted without that check.
                                        IPEndPoint ep = (IPEndPoint)client.Client.RemoteEndPoint;
                                        string exe = XDM.Utils.TcpTableHelper.GetExeName(ep.Port);
                                        if (client.Client.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6 && exe != null)
                                        {
                                            if (BrowserList.IsCapturing(exe))
                                            {
                                                System.Console.WriteLine("Intercepting download url: " + url);
                                                DownloadInterceptInfo info = new DownloadInterceptInfo();
                                                info.url = url;
                                                info.cookies = localCookies;
                                                info.ua = ua;
                                                info.referer = refer;
                                                // The live response is handed to the download
                                                // manager, and the return below skips Close, so the
                                                // response and its stream stay open for it to use.
                                                info.response = response;
                                                if (downloadManager != null)
                                                {
                                                    System.Console.WriteLine("Intercepting download url: " + url);

                                                    downloadManager.InterceptDownload(info, null);
                                                    // 204 No Content ends the browser's request with no
                                                    // body, so the browser itself does not save the
                                                    // file.
                                                    WriteString(local, "HTTP/1.1 204 No Content\r\nConnection: Close\r\n\r\n");
                                                    System.Console.WriteLine("Closing local stream");
                                                    local.Flush();
                                                    local.Close();
                                                    return;

                                                }
                                            }
                                        }
                                        else
                                        {
                                            System.Console.WriteLine("Intercepting download url: " + url);
                                            DownloadInterceptInfo info = new DownloadInterceptInfo();
                                            info.url = url;
                                            info.cookies = localCookies;
                                            info.ua = ua;
                                            info.referer = refer;
                                            info.response = response;
                                            if (downloadManager != null)
                                            {
                                                System.Console.WriteLine("Intercepting download url: " + url);

                                                downloadManager.InterceptDownload(info, null);
                                                WriteString(local, "HTTP/1.1 204 No Content\r\nConnection: Close\r\n\r\n");
                                                System.Console.WriteLine("Closing local stream");
                                                local.Close();

                                            }
                                            return;
                                        }
                                    }
                                }
                                else if (ctype != null)
                                {
                                    // Responses with a non-matching extension but an audio or
                                    // video type are reported to the media grabber with the
                                    // formatted size, or "" when the length is unknown, and are
                                    // still relayed to the browser.
                                    String type = ctype.ToLower();                                    
                                    if (type.StartsWith("video/") || type.StartsWith("audio/"))
                                    {
                                        if (media_grabber != null)
                                        {
                                            try
                                            {
                                                media_grabber.MediaCaptured(Utils.XDMUtils.GetFileName(url), url, ctype, length > 0 ? Utils.XDMUtils.GetFormattedLength(length) : "", refer, ua, localCookies, false);
                                                media_grabber.ShowNotification();
                                            }
                                            catch (Exception ex)
                                            {
                                                System.Console.WriteLine(ex);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Headers are sent only after the interception decision, because an
                    // intercepted response must produce the 204 instead.
                    WriteString(local, sb.ToString());
                    local.Flush();

                    System.Console.WriteLine("Sending data...");

                    string tmpfile = null;
                    FileStream fout =null;
                    bool writeToTmp = false;
                    // Watch-page responses are also copied to a temporary file so that the page
                    // can be parsed after it has been relayed.
                    if (url.StartsWith("http://www.youtube.com/watch"))
                    {
                        tmpfile = Path.GetTempFileName();
                        fout = new FileStream(tmpfile, FileMode.Create);
                        writeToTmp = true;
                    }
                    try
                    {                       
                        remote = response.GetResponseStream();
                        byte[] buf = new byte[8192];
                        int read = 0;
                        while (true)
                        {
                            int bytes = remote.Read(buf, 0, buf.Length);
                            if (bytes == 0)
                                break;
                            
                            local.Write(buf, 0, bytes);
                            // A failed temp-file write is ignored so that relaying to the browser
                            // continues.
                            try
                            {
                                if (writeToTmp)
                                {
                                    fout.Write(buf, 0, bytes);
                                }
                            }catch(Exception){}
                            local.Flush();
                            read += bytes;
                            // Same end-of-body rule as in HandlePOST. Each chunk is flushed, and
                            // the loop sleeps 10 ms between reads.
                            if (length > 0 && read >= length)
                                break;

                            Thread.Sleep(10);
                        }

                        // The browser connection is closed before parsing, so the page is complete
                        // on the browser side before the parser reads the temp file.
                        Close();
                        
                        //parse file data
                        if (writeToTmp)
                        {
                            fout.Close();
                            fout = new FileStream(tmpfile, FileMode.Open);
                            XDM.Net.YouTube.JSONParser parser = new XDM.Net.YouTube.JSONParser();
                            
                                // The temp file is reopened for reading. Each entry the parser
                                // returns is reported with the page URL as its referer, then the
                                // file is deleted.
                                ArrayList videos = parser.List(fout);
                                System.Console.WriteLine("TOTAL VIDEO:" + videos.Count);
                                for (int i = 0; i < videos.Count; i++)
                                {
                                    XDM.Net.YouTube.YouTubeVideoInfo video = (XDM.Net.YouTube.YouTubeVideoInfo)videos[i];
                                    media_grabber.MediaCaptured(Utils.XDMUtils.GetFileName(video.url), video.url, video.type, video.quality, url, ua, localCookies, false);
                                }
                                media_grabber.ShowNotification();
                            fout.Close();
                            File.Delete(tmpfile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the connection is closed, and the temp file, if one was
                        // created, is closed and deleted.
                        System.Console.WriteLine(ex);
                        Close();
                        if (fout != null)
                        {
                            fout.Close();
                            File.Delete(tmpfile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex);
                    // No usable response before any headers were written, so the browser gets the
                    // 502 reply.
                    WriteString(local, error);
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Failures while reading headers or building the request end here. The connection
                // is closed and the error is rethrown as an IOException for Run to log.
                System.Console.WriteLine(ex);
                Close();
                throw new IOException(ex.Message);
            }
            System.Console.WriteLine("Data transfer complete");
        }

        /// <summary>
        /// A linear, case-sensitive search; callers pass lower-cased keys to match the lower-case
        /// list.
        /// </summary>
        bool isHeaderBlocked(string header)
        {
            for (int i = 0; i < blocked_headers.Length; i++)
            {
                if (header.Equals(blocked_headers[i]))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns the value of the first parameter starting with "filename", lower-cased and
        /// without quotes. For example 'attachment; filename="Report.PDF"' gives "report.pdf", and
        /// "filename*=UTF-8''a.zip" gives "utf-8''a.zip", which still ends in ".zip". Null input
        /// throws inside the try and yields "", as does a header with no filename part.
        /// </summary>
        string GetFileNameFromDisposition(string content_disposition)
        {
            System.Console.WriteLine("*** checking : " + content_disposition);
            try
            {
                String[] parts = content_disposition.Split(';');
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i].Trim().ToLower();
                    System.Console.WriteLine(parts[i]);
                    if (part.StartsWith("filename"))
                    {
                        int ix = part.IndexOf('=');
                        string f = part.Substring(ix + 1);
                        f = f.Replace("\"", "");
                        System.Console.WriteLine(f);
                        return f;
                    }
                }
            }
            catch (Exception ex)
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// Returns the bytes up to a newline, with every carriage return dropped. At end of stream
        /// it returns what it has collected, possibly "", so callers treat "" as both a blank line
        /// and a closed connection. Each byte becomes one char, so non-ASCII bytes are not decoded
        /// as UTF-8.
        /// </summary>
        private string ReadLine(Stream inStream)
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                int ch = inStream.ReadByte();
                if (ch == -1)
                    return sb.ToString();
                if (ch == '\n')
                {
                    return sb.ToString();
                }
                if (ch != '\r')
                    sb.Append((char)ch);
            }
        }

        private bool CrackURL(string url)
        {
            try
            {
                System.Console.WriteLine("Cracking URL: " + url);
                uri = new Uri(url);
                host = uri.Host;
                port = uri.Port;
                path =uri.PathAndQuery;
                System.Console.WriteLine("Host: " + host + " Port: " + port+" Path: "+path);
                return true;
            }catch(Exception ex){
                System.Console.WriteLine("Crack Error\n" + ex);
                return false;
            }
        }

        /// <summary>
        /// Opens a raw TCP connection to host and port, sets remote to its stream, and starts fresh
        /// header tables. It returns false instead of throwing when the connection fails.
        /// </summary>
        private bool ConnectToHost()
        {
            try
            {
                server = new TcpClient();
                server.NoDelay = true;
                server.ReceiveBufferSize = 8192;
                server.SendBufferSize = 512;                

                System.Console.WriteLine("Connecting to: " + host + ":" + port);

                server.Connect(host, port);

                remote = server.GetStream();
                requestHeaders = new Hashtable();
                responseHeaders = new Hashtable();
                return true;
            }catch(Exception ex){
                System.Console.WriteLine(ex.Message);
                return false;
            }
        }


        bool MatchedFileType(string url)
        {
            string path = null;
            try
            {
                Uri uri = new Uri(url);
                path = uri.LocalPath;
            }
            catch (Exception ex)
            {
                path = url;
            }
            for (int i = 0; i < config.FileTypes.Length; i++)
            {
                string ptrn = config.FileTypes[i].Trim();                
                if (ptrn.Length < 1)
                    continue;

                if (path.ToUpper().EndsWith("." + ptrn))
                    return true;
            }
            return false;
        }

        public void DoTunnelling(Stream local, String stat)
        {
            bool useproxy = false;
            String host = stat.Split(' ')[1].Trim();
            proxy = ProxyHelper.GetProxy("https://" + host);
            // A proxy whose Address is null means a direct connection.
            if (proxy.Address != null)
            {
                useproxy = true;
                Console.WriteLine("Tunnelling via proxy");
            }

            try
            {
                if (useproxy)
                {
                    CreateTunnelWithProxy(local, stat);
                }
                else
                {
                    CreateTunnelDirect(local, stat);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
                Close();
            }
        }

        /// <summary>
        /// The CONNECT line needs at least three tokens and a host:port whose colon is not the
        /// first character; otherwise the browser stream is closed. A port that is not a number
        /// makes int.Parse throw, which DoTunnelling catches.
        /// </summary>
        private void CreateTunnelDirect(Stream local, String stat){
            System.Console.WriteLine(stat);

           
           
                System.Console.WriteLine("Direct");
                String[] parts = stat.Split(' ');
                if (parts.Length < 3)
                {
                    local.Close();
                    return;
                }
                String clientHost = parts[1];
                int clientPort;
                int idx = clientHost.IndexOf(':');
                if (idx < 1)
                {
                    local.Close();
                    return;
                }
                String clhost = clientHost.Substring(0, idx);
                clientPort = int.Parse(clientHost.Substring(idx + 1));

                String line;
                //read til the end of request line
                while (true)
                {
                    line = ReadLine(local);
                    // Because ReadLine also returns "" at end of stream, this loop ends either at
                    // the blank line or when the browser closes.
                    if (line.Length < 1)
                        break;

                    System.Console.WriteLine(line);
                }

                //for https requests back to client 200
                byte[] resp = UTF8Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\n" +
                         "Proxy-Connection: Close"+
                        "\r\n\r\n");
               
                // The 200 is written before the upstream connection is opened; if the connect then
                // fails, the exception reaches DoTunnelling, which closes the client.
                local.Write(resp, 0, resp.Length);
                local.Flush();
                // This is a local variable, not the server field, so Close does not see this
                // socket.
                TcpClient server = new TcpClient(clhost, clientPort);
                remote = server.GetStream();
                // Two Tunnel objects are built: one with the client and the local then remote
                // streams, the other with the server and the streams swapped.
                new Tunnel(client, local, remote);
                new Tunnel(server, remote, local);
           
        }


        /// <summary>
        /// Forwards the CONNECT request and its headers to the upstream proxy. It relays the
        /// proxy's status and headers with the body length forced to zero and discards the proxy's
        /// body. On 200 it starts the two tunnels. On any other status with Proxy-Connection:
        /// keep-alive it reads the browser's next request, such as a retry carrying
        /// Proxy-Authorization after 407, and repeats on the same proxy connection; otherwise it
        /// closes both sides.
        /// </summary>
        private void CreateTunnelWithProxy(Stream local, String status)
        {
            System.Console.WriteLine("Proxy");

            bool alive = true;
            // The first pass reuses the already-read CONNECT line; setting line to null later
            // makes the next pass read a new request line from the browser.
            String line = status;


            System.Console.WriteLine(status);
            System.Console.WriteLine("Proxy: " + proxy.Address.Host);
            TcpClient server = new TcpClient(proxy.Address.Host, proxy.Address.Port);
            

            while (alive)
            {
                if (line == null)
                    line = ReadLine(local);

                System.Console.WriteLine(line);
                StringBuilder headers = new StringBuilder();
                headers.Append(line + "\r\n");
                while (true)
                {
                    String requestHeader = ReadLine(local);
                    if (requestHeader.Length < 1)
                        break;
                    System.Console.WriteLine(requestHeader);
                    headers.Append(requestHeader + "\r\n");
                }
                headers.Append("\r\n");

                // The proxy stream is opened once and reused for every round of the loop.
                if (remote == null)
                {
                    remote = server.GetStream();
                }
                byte[] b = Encoding.UTF8.GetBytes(headers.ToString());
                remote.Write(b, 0, b.Length);
                remote.Flush();


                //second response
                headers = new StringBuilder();
                String statusLine = ReadLine(remote);
                if (statusLine.Length < 1)
                {
                    System.Console.WriteLine("Proxy returned empty status");
                    Close();
                    return;
                }
                headers.Append(statusLine + "\r\n");

                // isOK throws IOException when the status line has fewer than three tokens, and
                // DoTunnelling catches it.
                bool isOk = isOK(statusLine);
                int contentLength = 0;
                // alive starts false for each response and becomes true only on a
                // Proxy-Connection: keep-alive header.
                alive = false;
                while (true)
                {
                    String responseHeader = ReadLine(remote);
                    if (responseHeader.Length < 1)
                        break;
                    // Content-Length lines, in any case, are dropped here and replaced by
                    // "Content-Length: 0", because the proxy's body is not forwarded to the
                    // browser.
                    if (!responseHeader.ToLower().StartsWith("content-length"))
                    {
                        headers.Append(responseHeader + "\r\n");
                    }
                    int idx = responseHeader.IndexOf(":");
                    if (idx > 0)
                    {
                        String key = responseHeader.Substring(0, idx).Trim().ToLower();
                        String val = responseHeader.Substring(idx + 1).Trim();
                        if (key.Equals("proxy-connection"))
                        {
                            if (val.ToLower().Equals("keep-alive"))
                            {
                                alive = true;
                            }
                            else
                            {
                                alive = false;
                            }
                        }

                        if (key.Equals("content-length"))
                        {
                            // A malformed length makes int.Parse throw, which DoTunnelling
                            // catches.
                            contentLength = int.Parse(val);
                        }
                    }
                }
                headers.Append("Content-Length: " + 0 + "\r\n");

                headers.Append("\r\n");
                b = Encoding.UTF8.GetBytes(headers.ToString());
                local.Write(b, 0, b.Length);
                local.Flush();

                // The announced body is read and discarded so that the next response starts at the
                // right byte. For example, a 407 with Content-Length 120 reaches the browser with
                // length 0, and 120 bytes are skipped on the proxy side.
                for (int i = 0; i < contentLength; i++)
                {
                    remote.ReadByte();
                }

                if (isOk)
                {
                    new Tunnel(client, local, remote);
                    new Tunnel(server, remote, local);
                    break;
                }
                else
                {
                    if (alive)
                    {
                        line = null;
                        continue;
                    }
                    else
                    {
                        local.Close();
                        remote.Close();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// For example "HTTP/1.1 200 Connection established" gives parts[1] "200" and returns true.
        /// A bare "HTTP/1.0 200" has only two tokens and throws IOException.
        /// </summary>
        private bool isOK(String stat)
        {
            String[] parts = stat.Split(' ');
            if (parts.Length < 3)
                throw new IOException(stat);
            return short.Parse(parts[1]) == 200;
        }
    }
}

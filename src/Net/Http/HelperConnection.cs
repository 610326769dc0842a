/*
 * Downloads one byte range of a URL on its own thread into memory and hands the buffered bytes to
 * a listener. Start launches Run, which picks an HTTP client from config.useSystemProxy, applies
 * the referer, user agent, start offset and cookies from the intercept info, requires a 206 reply,
 * and then reads exactly length bytes into memStream. Stop only sets a flag. Run checks that flag
 * between steps and around each read, so a read that is blocked is not interrupted. Every exit,
 * whether by success, stop or exception, ends in Close, and exceptions are swallowed without
 * notifying the listener.
 */
using System;
using System.IO;
using System.Threading;
using XDM.Net.Interceptor;

namespace XDM.Net.Http {
    class HelperConnection {
        public long start, length;
        public XDMConfig config;
        public String url;
        public HTTPClient webclient;
        public Stream stream;
        public MemoryStream memStream;
        public HelpListener listener;
        public Connection c;
        /// <summary>
        /// Set by Stop from another thread; Run polls it at each checkpoint and returns after
        /// closing the client.
        /// </summary>
        public bool stop;
        public String fileName;
        public NetCredential credential;
        public int timeout;
        public DownloadInterceptInfo info;
        bool useDefaultClient;


        public HelperConnection(XDMConfig config, long start, long length, String url,
            HelpListener l, Connection c, String fileName, int timeout, DownloadInterceptInfo info, NetCredential credential, bool useDefaultClient
            ) {
            this.config = config;
            this.start = start;
            this.length = length;
            this.url = url;
            this.listener = l;
            this.c = c;
            this.fileName = fileName;
            this.info = info;
            this.credential = credential;
            this.timeout = timeout;
            this.useDefaultClient = useDefaultClient;
        }

        public void Start() {
            Thread t = new Thread(new ThreadStart(Run));
            t.Start();
        }

        public void Stop() {
           stop = true;
        }
        
        public void Run() {
            try {


                // False selects XDMHTTPClient and true selects DefaultHTTPClient; both get the
                // same URL, credential and config.
                if (!config.useSystemProxy) {
                    webclient = new XDMHTTPClient(this.url, credential, config);
                } else {
                    webclient = new DefaultHTTPClient(this.url, credential, config);
                }
                if (stop) {
                    this.Close();
                    return;
                }
                if (!String.IsNullOrEmpty(info.referer)) {
                    webclient.SetReferer(info.referer);
                }
                if (!String.IsNullOrEmpty(info.ua)) {
                    webclient.SetUserAgent(info.ua);
                }
                if (this.length > 0) {
                    // Only the start offset is sent; the loop below limits the bytes read to length.
                    webclient.SetRange(this.start);
                }
                webclient.AddCookies(info.cookies);
                webclient.GetResponse();
                if (stop) {
                    this.Close();
                    return;
                }

                int responseCode = webclient.GetResponseCode();
                // Any other code counts as failure, including 200, which a server sends when it
                // ignores the range. The exception is caught below, so the connection just closes.
                if (responseCode != 206) {
                    throw new Exception("Invalid RESPONSE CODE");
                }

                this.stream = webclient.GetStream();

                memStream = new MemoryStream();

                byte[] buff = new byte[config.TcpBufferSize];

                long total = 0;

                do {
                    if (stop) {
                        Utils.Logger.Log("Stop signal in helper connection");
                        this.Close();
                        return;
                    }
                    int r;
                    // This caps each read at what is still missing. For example, with an 8192-byte
                    // buffer and length 10000, the first read asks for 8192; if it gets all of
                    // them, remain becomes 1808 and the next read asks for only 1808. Read may
                    // return fewer bytes, and the loop simply continues.
                    int remain = (int)(length - total);
                    if (buff.Length > remain) {
                        r = this.stream.Read(buff, 0, remain);
                    } else {
                        r = this.stream.Read(buff, 0, buff.Length);
                    }
                    if (stop) {
                        this.Close();
                        return;
                    }
                    // A zero-byte read means the stream ended before length bytes arrived, which
                    // is treated as failure.
                    if (r == 0) {
                        throw new Exception("UNEXPECTED EOF");
                    }
                    memStream.Write(buff, 0, r);
                    total += r;
                } while (total < length);
                if (listener != null) {
                    if (stop) {
                        this.Close();
                        return;
                    }
                    Utils.Logger.Log("HelperConnection: notifying listener");
                    // The connection is passed as both arguments, and the listener reads the data
                    // through its public fields. memStream's position is left at its end after the
                    // last write.
                    listener.HelpComplete(this, this);
                } else {
                    Utils.Logger.Log("HelperConnection: listener is null");
                }
                this.Close();
            } catch (Exception) {
                this.Close();
            }
        }

        /// <summary>
        /// Only the client is closed; memStream stays intact for the listener. When the client
        /// constructor threw, webclient is still null, and the resulting exception is swallowed
        /// here.
        /// </summary>
        public void Close() {
            try {
                webclient.Close();
            } catch (Exception) { }
        }
    }
}

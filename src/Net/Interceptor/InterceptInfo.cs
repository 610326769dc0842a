/*
 * Groups one download's URL, cookies, referer, ua, content disposition and HTTP response.
 */
namespace XDM.Net.Interceptor {
	using System.Net;
	using System.Collections;

	public struct DownloadInterceptInfo {
		public string url;
		public ArrayList cookies;
		public string referer;
		public string ua;
		public string content_disposition;
		public HttpWebResponse response;
	}
}

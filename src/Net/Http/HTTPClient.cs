using System.Collections;
using System.IO;

namespace XDM.Net.Http
{
	public interface HTTPClient
	{
		void SetUserAgent(string ua);
		void SetReferer(string referer);
		/// <summary>
		/// Sets the range start for the request; call before GetResponse.
		/// </summary>
		void SetRange(long r);
		void AddCookies(ArrayList cookies);
		/// <summary>
		/// Sends the request; the getters below read from the response it obtains.
		/// </summary>
		void GetResponse();
		string[] GetServerCookies();
		string GetLocation();
		long GetContentLength();
		Stream GetStream();
		string GetContentType();
		string GetContentDisposition();
		void Close();
		int GetResponseCode();
		string GetResponseString();
	}
}

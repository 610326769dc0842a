/*
 * Receives captured media metadata through three overloads and exposes two parameterless display
 * calls.
 */
namespace XDM.Net.Interceptor
{
	using System.Collections;

	public interface IMediaGrabber {

		void MediaCaptured(string file, string url, string type, string size, string referer, string user_agent, ArrayList cookies, bool playlist);

		/// <summary>
		/// Variant taking separate video and audio URLs instead of one.
		/// </summary>
		void MediaCaptured(string file, string v_url, string a_url, string type, string size, string referer, string user_agent, ArrayList cookies);

		void MediaCaptured(string file, string url, string type, string size, string referer, string user_agent, ArrayList cookies, byte[] data);

		void ShowGrabber();

		void ShowNotification();
	}
}

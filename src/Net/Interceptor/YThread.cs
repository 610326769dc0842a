namespace XDM.Net.Interceptor {
	using System;
	using System.Threading;
	using System.Collections;

	/**
	 * Runs in background and parses the captured video data
	 * to report every URL found for the same video
	 * with different resolution
	 */
	class YThread {
		public IMediaGrabber mg;
		public BlockStream bs;
		public string referer;
		public ArrayList cookies;

		public void Start() {
			Thread t = new Thread(Run);
			t.Start();
		}

		public void Run() {
			try {
				Console.WriteLine("========JSON PARSER STARTED=======");
				XDM.Net.YouTube.JSONParser jp = new XDM.Net.YouTube.JSONParser();

				// Reads the whole captured block stream before any stream is reported.
				ArrayList found = jp.List(bs);

				Console.WriteLine("TOTAL VIDEO:" + found.Count);
				for (int i = 0; i < found.Count; i++) {
					XDM.Net.YouTube.YouTubeVideoInfo info = (XDM.Net.YouTube.YouTubeVideoInfo)found[i];
					// Every stream found is reported with the same referer and cookies.
					mg.MediaCaptured(Utils.XDMUtils.GetFileName(info.url), info.url, info.type, info.quality, referer, null, cookies, false);
				}

				Console.WriteLine("========JSON PARSER FINISHED=======");
			} catch (Exception e) {
				Console.WriteLine(e);
			}
		}
	}
}

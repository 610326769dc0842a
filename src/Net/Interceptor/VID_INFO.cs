/*
 * Mutable value type of four public strings, returned in lists by IVideoExtractor.
 */
namespace XDM.Net.Interceptor
{
	using XDM.Net;

	struct VID_INFO {
        public string url;
        public string quality;
        public string type;
        public string name;
    }
}

/*
 * Internal contract that reads a stream and returns a list of VID_INFO entries.
 */
namespace XDM.Net.Interceptor
{
	using System.Collections.Generic;
	using System.IO;

	interface IVideoExtractor {

		List<VID_INFO> GetVideoList(Stream s);
	}
}

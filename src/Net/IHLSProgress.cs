/*
 * Callbacks reporting a downloaded count and each BasicDownloader's failure or completion.
 */
namespace XDM.Net
{
	public interface IHLSProgress
	{
		void SetDownloaded(long downloaded);
		void DownloadFailed(BasicDownloader bd);
		void DownloadComplete(BasicDownloader bd);
	}
}

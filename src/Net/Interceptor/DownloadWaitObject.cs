using System.Threading;

namespace XDM.Net.Interceptor
{
    /// <summary>
    /// Carries the user's answer from a NewDownloadWindow to whoever waits on evt.
    /// </summary>
    public class DownloadWaitObject
    {
        public bool Cancelled;
        public ManualResetEvent evt = new ManualResetEvent(false);
    }
}

using System.IO;

namespace XDM.Net
{
    /// <summary>
    /// The browsers whose downloads are captured, each behind its switch in the settings.
    /// </summary>
    public static class BrowserList
    {
        public static XDMConfig config;

        public static bool IsCapturing(string exe)
        {
            switch (Path.GetFileNameWithoutExtension(exe).ToLower())
            {
                case "chrome": return config.chromeActive;
                case "firefox": return config.ffActive;
                case "opera": return config.operaActive;
                case "iexplore": return config.enableie;
                case "msedge": return config.msedge;
                default: return false;
            }
        }
    }
}

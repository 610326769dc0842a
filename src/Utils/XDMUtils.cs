using System;

namespace XDM.Utils
{
    public static class XDMUtils
    {
        /// <summary>
        /// Replaces each character that a Windows file name cannot hold with '_'.
        /// </summary>
        public static string CreateSafeFileName(string name)
        {
            foreach (char c in "\\/:*?\"<>|")
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        /// <summary>
        /// The last segment of the address's path, without its query.
        /// </summary>
        public static string GetFileName(string url)
        {
            Uri uri;
            string path = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.LocalPath : url;
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// A byte count as B, KB, MB or GB text, with one decimal above B.
        /// </summary>
        public static string GetFormattedLength(long length)
        {
            string[] units = { "KB", "MB", "GB" };
            if (length < 1024)
            {
                return length + " B";
            }
            double value = length / 1024.0;
            int i = 0;
            while (value >= 1024 && i < units.Length - 1)
            {
                value /= 1024;
                i++;
            }
            return value.ToString("F1") + " " + units[i];
        }
    }
}

using System.Collections.Generic;
using System.IO;

namespace XDM.Net
{
    /// <summary>
    /// The hosts whose downloads are not captured, one a line in blocked.txt in the program's
    /// folder.
    /// </summary>
    public static class BlockedSiteMgr
    {
        public static List<string> Blist = new List<string>();

        static string FilePath
        {
            get { return Path.Combine(Program.AppDir, "blocked.txt"); }
        }

        public static void Load()
        {
            Blist = File.Exists(FilePath) ? new List<string>(File.ReadAllLines(FilePath)) : new List<string>();
        }

        public static void Save()
        {
            File.WriteAllLines(FilePath, Blist);
        }
    }
}

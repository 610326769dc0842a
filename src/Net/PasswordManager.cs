using System;
using System.Collections.Generic;
using System.IO;

namespace XDM.Net
{
    /// <summary>
    /// A user name and password.
    /// </summary>
    public class NetCredential
    {
        public string user;
        public string pass;
    }

    /// <summary>
    /// The credentials saved for each host, one "host TAB user TAB password" line each in
    /// passwords.txt in the program's folder.
    /// </summary>
    public static class PasswordManager
    {
        static string FilePath
        {
            get { return Path.Combine(Program.AppDir, "passwords.txt"); }
        }

        /// <summary>
        /// The saved credential of the host, or null.
        /// </summary>
        public static NetCredential GetCredential(string host)
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split('\t');
                if (parts.Length == 3 && parts[0].Equals(host))
                {
                    return new NetCredential { user = parts[1], pass = parts[2] };
                }
            }
            return null;
        }

        /// <summary>
        /// Saves the credential of the host in place of any saved before.
        /// </summary>
        public static void SaveCredential(string host, string user, string pass)
        {
            List<string> lines = new List<string>();
            if (File.Exists(FilePath))
            {
                lines.AddRange(File.ReadAllLines(FilePath));
            }
            lines.RemoveAll(line => line.StartsWith(host + "\t"));
            lines.Add(host + "\t" + user + "\t" + pass);
            File.WriteAllLines(FilePath, lines);
        }
    }
}

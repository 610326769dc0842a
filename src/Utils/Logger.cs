using System;

namespace XDM.Utils
{
    /// <summary>
    /// Writes the program's log to the console.
    /// </summary>
    public static class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }

        public static void Log(Exception ex)
        {
            Console.WriteLine(ex);
        }
    }
}

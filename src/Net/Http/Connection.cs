using System;

namespace XDM.Net.Http
{
    /// <summary>
    /// The state of one range that a HelperConnection fills: the bytes it has received, when they
    /// last grew, and whether the range is written to the file.
    /// </summary>
    public class Connection
    {
        public long received;
        public DateTime lastData = DateTime.Now;
        public bool done;
    }
}

using System.Drawing;
using System.Resources;

namespace XDM.Properties
{
    /// <summary>
    /// The program's images, read from Resources.resx.
    /// </summary>
    internal static class Resources
    {
        static readonly ResourceManager manager = new ResourceManager("XDM.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The badge drawn on a queued download.
        /// </summary>
        internal static Bitmap q
        {
            get { return (Bitmap)manager.GetObject("q"); }
        }
    }
}

using System.Drawing;

namespace BriroFen.Properties
{
    /// <summary>
    /// The program's resources, embedded in its assembly.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The tray icon: a blank placeholder.
        /// </summary>
        internal static Icon pawicon_GCl_icon { get; } =
            new Icon(typeof(Resources).Assembly.GetManifestResourceStream("BriroFen.Properties.pawicon.ico"));
    }
}

/*
 * Loads the tray icons and notification images embedded in the assembly, building a new Icon or
 * Bitmap from the embedded file's stream on every property read.
 */
using System.Drawing;
using System.IO;

namespace Obrotro.NetHealth.Properties
{
    /// <summary>
    /// The tray icons and the notifier's images, embedded from src/Resources (placeholder art: a
    /// plain square each)
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Each read creates a separate object that the caller owns and should dispose; the
        /// notifier's painting disposes each image it reads.
        /// </summary>
        internal static Icon systray_gray => new Icon(GetStream("systray_gray.ico"));
        internal static Icon systray_green => new Icon(GetStream("systray_green.ico"));
        internal static Icon systray_orange => new Icon(GetStream("systray_orange.ico"));
        internal static Icon systray_red => new Icon(GetStream("systray_red.ico"));

        internal static Bitmap notification_green => new Bitmap(GetStream("notification_green.png"));
        internal static Bitmap notification_yellow => new Bitmap(GetStream("notification_yellow.png"));
        internal static Bitmap notification_red => new Bitmap(GetStream("notification_red.png"));
        internal static Bitmap notification_nodata => new Bitmap(GetStream("notification_nodata.png"));

        internal static Bitmap toggle_on => new Bitmap(GetStream("toggle_on.png"));
        internal static Bitmap toggle_off => new Bitmap(GetStream("toggle_off.png"));
        internal static Bitmap check => new Bitmap(GetStream("check.png"));

        private static Stream GetStream(string fileName)
        {
            // The manifest name is the fixed prefix plus the file name, e.g.
            // "Obrotro.NetHealth.Resources.check.png"; a name with no matching resource gives
            // null.
            return typeof(Resources).Assembly.GetManifestResourceStream("Obrotro.NetHealth.Resources." + fileName);
        }
    }
}

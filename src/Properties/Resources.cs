using System.Drawing;
using System.IO;

namespace ZenraRo.Properties
{
    /// <summary>
    /// The add-in's art, shipped as embedded resources. Both pictures are
    /// blank placeholders.
    /// </summary>
    internal static class Resources
    {
        internal static Icon Selnoren_Icon
        {
            get { return new Icon(Stream("Selnoren_Icon.ico")); }
        }

        internal static Image Selnoren_Logo
        {
            get { return Image.FromStream(Stream("Selnoren_Logo.png")); }
        }

        private static Stream Stream(string name)
        {
            return typeof(Resources).Assembly.GetManifestResourceStream("ZenraRo.Properties." + name);
        }
    }
}

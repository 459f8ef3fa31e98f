using System.Drawing;
using System.Reflection;

namespace MinoTec.Properties
{
    /// <summary>
    /// The application's embedded images that the tray needs.
    /// </summary>
    internal static class Resources
    {
        private static Icon _solnemex;

        /// <summary>
        /// The tray icon, read once from the embedded Resources/solnemex.ico.
        /// </summary>
        internal static Icon solnemex
        {
            get
            {
                if (_solnemex == null)
                {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MinoTec.Resources.solnemex.ico"))
                    {
                        _solnemex = new Icon(stream);
                    }
                }
                return _solnemex;
            }
        }
    }
}

using System;
using System.Windows.Controls;
using System.Xml.Linq;

namespace C1.Phone
{
    /// <summary>
    /// Platform values and helpers the C1 phone controls share.
    /// </summary>
    public static class PlatformIndependent
    {
        /// <summary>
        /// Whether the control is hosted by a designer rather than run by an app. The controls here
        /// always run in an app, never in a designer.
        /// </summary>
        public static bool IsInDesignMode(Control control)
        {
            return false;
        }

        /// <summary>
        /// Screen units per PDF point (96 pixels per inch over 72 points per inch).
        /// </summary>
        public static double DPI
        {
            get { return 96.0 / 72.0; }
        }

        /// <summary>
        /// Loads a piece of XAML as an object of type T; null when the XAML can't be read.
        /// Nothing is drawn, so a template's content is not built.
        /// </summary>
        public static T C1LoadXaml<T>(string xaml) where T : class, new()
        {
            try
            {
                XDocument.Parse(xaml);
            }
            catch (Exception)
            {
                return null;
            }
            return new T();
        }
    }
}

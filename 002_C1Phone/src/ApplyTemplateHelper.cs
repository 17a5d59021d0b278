using System;
using System.Globalization;

namespace C1.Phone
{
    /// <summary>
    /// Checks the parts a control finds in its template.
    /// </summary>
    internal static class ApplyTemplateHelper
    {
        /// <summary>
        /// Appends a line to errors when a required child is missing or a child is not of the expected type.
        /// </summary>
        internal static void VerifyTemplateChild(Type type, string kind, string name, object child, bool required, ref string errors)
        {
            if (child == null)
            {
                if (required)
                {
                    errors += string.Format(CultureInfo.InvariantCulture, "Missing {0} '{1}' of type {2}.\n", kind, name, type.Name);
                }
            }
            else if (!type.IsInstanceOfType(child))
            {
                errors += string.Format(CultureInfo.InvariantCulture, "The {0} '{1}' is a {2}, not a {3}.\n", kind, name, child.GetType().Name, type.Name);
            }
        }
    }
}

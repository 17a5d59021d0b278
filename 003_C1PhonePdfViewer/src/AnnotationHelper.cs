/*
 * Reads annotation dictionaries as the parser stores them, keyed by PDF names with their leading
 * slash. The subtype tests compare the /Subtype value with a name constant. The field type, full
 * name and flags walk the /Parent chain from the annotation upward: GetInherited returns the first
 * non-null value it meets, while GetFieldFullName gathers every /T on the way. A missing key reads
 * as null through Get, so callers get null, 0 or Rect.Empty instead of an exception.
 */
using System.Collections.Generic;
using System.Windows;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Reads the entries of annotation and form field dictionaries; field entries may be inherited
    /// from the field's parents.
    /// </summary>
    internal static class AnnotationHelper
    {
        public const string title_QuadPoints = "/QuadPoints";

        public static bool IsWidget(Dictionary<string, object> annot)
        {
            // The static object.Equals compares the stored string with the constant by value, so a
            // missing /Subtype (null) gives false.
            return Equals(Get(annot, PdfObject.title_Subtype), PdfObject.title_Widget);
        }

        public static bool IsHighLight(Dictionary<string, object> annot)
        {
            return Equals(Get(annot, PdfObject.title_Subtype), PdfObject.title_Highlight);
        }

        public static bool IsText(Dictionary<string, object> annot)
        {
            return Equals(Get(annot, PdfObject.title_Subtype), PdfObject.title_Text);
        }

        public static PdfObject GetParent(Dictionary<string, object> annot)
        {
            return Get(annot, "/Parent") as PdfObject;
        }

        public static string GetFieldType(Dictionary<string, object> annot)
        {
            return PdfObject.Dereference(GetInherited(annot, "/FT")) as string;
        }

        /// <summary>
        /// The field's partial names (/T) from the top parent down, joined by dots.
        /// </summary>
        public static string GetFieldFullName(Dictionary<string, object> annot)
        {
            string name = null;
            // Each step follows /Parent to its dictionary. The walk ends at a dictionary with no
            // /Parent reference, or at one whose parent's content is not a dictionary.
            for (var dic = annot; dic != null; dic = GetParent(dic) == null ? null : GetParent(dic).Dictionary)
            {
                // Partial names are PDF strings (byte[]) decoded by PdfEncoding; a level whose
                // part comes back null adds nothing, so the result stays null if no level gives
                // one.
                var part = PdfEncoding.GetString(PdfObject.Dereference(Get(dic, "/T")) as byte[]);
                if (part != null)
                {
                    // The leaf is read first and each parent is put in front. Example: a widget
                    // with /T (b) under a parent with /T (a) gives "b", then "a.b".
                    name = name == null ? part : part + "." + name;
                }
            }
            return name;
        }

        public static uint GetFf(Dictionary<string, object> annot)
        {
            var ff = PdfObject.Dereference(GetInherited(annot, PdfObject.title_Ff));
            // With no /Ff on the field or any parent, no flags are set. The number token is parsed
            // as a double and cast to uint.
            return ff == null ? 0 : (uint)Util.ParseDouble(ff);
        }

        /// <summary>
        /// Whether the flag at the 1-based bit position is set.
        /// </summary>
        public static bool ParseFfCore(uint ff, int bit)
        {
            // Example: bit 1 tests mask 1, and bit 3 tests mask 4 (1u << 2).
            return (ff & (1u << (bit - 1))) != 0;
        }

        public static Rect GetRect(Dictionary<string, object> annot)
        {
            var rect = PdfObject.Dereference(Get(annot, PdfObject.title_Rect)) as List<object>;
            // Fewer than four numbers gives Rect.Empty. Rect's two-point constructor takes the
            // smallest rectangle holding both corners, so a /Rect written with its corners swapped
            // still gives a positive size.
            if (rect == null || rect.Count < 4)
            {
                return Rect.Empty;
            }
            return new Rect(new Point(Util.ParseDouble(rect[0]), Util.ParseDouble(rect[1])),
                new Point(Util.ParseDouble(rect[2]), Util.ParseDouble(rect[3])));
        }

        private static object Get(Dictionary<string, object> dic, string key)
        {
            object value;
            return dic.TryGetValue(key, out value) ? value : null;
        }

        private static object GetInherited(Dictionary<string, object> annot, string key)
        {
            // Stops at the first dictionary in the chain that has the key, so a field's own value
            // hides any value on its parents.
            for (var dic = annot; dic != null; dic = GetParent(dic) == null ? null : GetParent(dic).Dictionary)
            {
                var value = Get(dic, key);
                if (value != null)
                {
                    return value;
                }
            }
            return null;
        }
    }
}

/*
 * Builds the document outline (bookmark) tree from parsed PDF objects and resolves each entry to a
 * page and a vertical position. The constructor recurses: starting from an object ID it walks the
 * /First child and then each child's /Next link, so a whole subtree is built as soon as its root
 * node is created. TargetPage tries an explicit /Dest array, then a named destination, then a /D
 * entry inside an /A action dictionary, and maps the result onto the parser's page list. TopOffset
 * reads the vertical coordinate from the same explicit destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;

namespace C1.Phone.PdfViewer
{
    internal class PdfOutlineNode : PdfObjectWrapper
    {
        /// <summary>
        /// Holds the child entries in document order. Only the constructor fills it, and it stays
        /// empty for a leaf.
        /// </summary>
        List<PdfOutlineNode> _children;

        /// <summary>
        /// idFirst must be a key in parser.Objects, and the node wraps that object.
        /// </summary>
        internal PdfOutlineNode(PdfParser parser, int idFirst)
        {
            PdfObject = parser.Objects[idFirst];

            _children = new List<PdfOutlineNode>();
            PdfObject obj = PdfObject.GetPdfObject("/First");

            while (obj != null)
            {
                var child = new PdfOutlineNode(parser, obj.ID);
                _children.Add(child);
                // Each child's constructor has already captured its own /Next, so the sibling
                // chain is followed through the child. The loop ends at a child with no /Next.
                obj = child.Next;
            }

            Next = PdfObject.GetPdfObject("/Next");
        }

        public PdfObject Next { get; private set; }

        public string Title
        {
            get
            {
                if (PdfObject == null)
                {
                    return null;
                }
                var str = PdfObject.Dereference(PdfObject.GetValue("/Title"));
                // A title stored as a raw byte string is decoded first. Any other value that is
                // not a string becomes null before unquoting.
                string result = str is byte[] ? PdfEncoding.GetString((byte[])str) : str as string;
                return PdfParser.UnquoteString(result);
            }
        }

        public PdfPage TargetPage
        {
            get
            {
                var target = PdfObject.GetValue("/Dest");
                var targetList = target as List<object>;
                // An explicit destination is an array whose first element is the page object, for
                // example [pageRef /XYZ 0 792 0].
                if (targetList != null && targetList[0] is PdfObject)
                {
                    return GetPage((PdfObject)targetList[0]);
                }
                // A byte string is a named destination, and it is resolved through the /Names
                // arrays.
                if (target is byte[])
                {
                    return GetPage(PdfEncoding.GetString((byte[])target));
                }
                var action = PdfObject.Dereference(PdfObject.GetValue("/A")) as Dictionary<string, object>;
                if (action != null)
                {
                    action.TryGetValue("/D", out target);
                    targetList = target as List<object>;
                    if (targetList != null && targetList.Count > 0 && targetList[0] is PdfObject)
                    {
                        return GetPage((PdfObject)targetList[0]);
                    }
                    if (target is byte[])
                    {
                        return GetPage(PdfEncoding.GetString((byte[])target));
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the first parsed page whose underlying object Equals obj, or null.
        /// </summary>
        PdfPage GetPage(PdfObject obj)
        {
            foreach (var p in Parser.Pages)
            {
                if (Equals(p.PdfObject, obj))
                {
                    return p;
                }
            }
            return null;
        }
        /// <summary>
        /// Resolves a named destination by scanning every parsed object that has a /Names array.
        /// </summary>
        PdfPage GetPage(string name)
        {
            foreach (var pdfObject in Parser.Objects.Values)
            {
                object objNames;
                if (pdfObject.Dictionary != null && pdfObject.Dictionary.TryGetValue("/Names", out objNames))
                {
                    var listNames = objNames as List<object>;
                    if (listNames != null)
                    {
                        // /Names arrays alternate key and value, so names sit only at even
                        // indexes. The first matching name ends the search, and the result is null
                        // when its value is not an object with a non-empty /D array.
                        for (var i = 0; i < listNames.Count; i += 2)
                        {
                            string nameRef = PdfEncoding.GetString(listNames[i] as byte[]);

                            if (nameRef.Equals(name))
                            {
                                var obj = listNames[i + 1] as PdfObject;

                                if (obj != null)
                                {
                                    var dest = obj.GetValue("/D") as List<object>;
                                    if (dest != null && dest.Count > 0)
                                    {
                                        return GetPage(dest[0] as PdfObject);
                                    }
                                }
                                return null;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public List<PdfOutlineNode> Children
        {
            get { return _children; }
        }


        public double TopOffset
        {
            get
            {
                var target = PdfObject.GetValue("/Dest");
                var targetList = target as List<object>;
                if (targetList != null && targetList[0] is PdfObject)
                {
                    double offset = 0;
                    if (targetList.Count > 3)
                    {
                        // Index 3 of an /XYZ destination is the top coordinate, so [page /XYZ 0
                        // 700 0] yields 700. A value that fails to parse leaves offset at 0.
                        double.TryParse(targetList[3].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out offset);
                    }
                    return offset;
                }
                // Named destinations and /A actions are not examined here, so they always give 0.
                return 0;
            }
        }

    }
}

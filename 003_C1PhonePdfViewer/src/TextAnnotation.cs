using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// A sticky note (Text or Highlight annotation): its text (/Contents) shown at its anchor.
    /// </summary>
    internal class TextAnnotation
    {
        private readonly Dictionary<string, object> _annot;
        private readonly Point _anchor;

        public TextAnnotation(Canvas canvas, Dictionary<string, object> annot, Point anchor, PdfPageElement pageElement)
        {
            Canvas = canvas;
            _annot = annot;
            _anchor = anchor;
        }

        public Canvas Canvas { get; private set; }

        public string Contents
        {
            get
            {
                object contents;
                _annot.TryGetValue("/Contents", out contents);
                return PdfEncoding.GetString(PdfObject.Dereference(contents) as byte[]);
            }
        }

        /// <summary>
        /// Adds the note's text to the canvas at the anchor, upright in the page's flipped space.
        /// </summary>
        public TextBlock CreateStickyNote(Canvas canvas, bool isText)
        {
            var note = new TextBlock { Text = Contents ?? "", Tag = _annot };
            note.RenderTransform = new MatrixTransform { Matrix = new Matrix(1, 0, 0, -1, _anchor.X, _anchor.Y) };
            canvas.Children.Add(note);
            return note;
        }
    }
}

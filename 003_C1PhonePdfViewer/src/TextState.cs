using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// The text state of a content stream. Text blocks are built at a font size of 1000, so their
    /// width is in the 1/1000 units of glyph widths; Offset is the pen position on the line in units
    /// of the font size.
    /// </summary>
    internal class TextState
    {
        /// <summary>
        /// Font size of the text blocks, the unit glyph widths are given in.
        /// </summary>
        private const double GlyphUnits = 1000;

        /// <summary>
        /// Height of the baseline below the top of a text block, in units of the font size.
        /// </summary>
        private const double Ascent = 0.8;

        public TextState()
        {
            Th = 100;
            Tm = Matrix.Identity;
            Tlm = Matrix.Identity;
        }

        public double Tc { get; set; }

        public double Tw { get; set; }

        public double Th { get; set; }

        public double Tl { get; set; }

        public double Tfs { get; set; }

        public int Tr { get; set; }

        public double Trise { get; set; }

        public Matrix Tm { get; set; }

        public Matrix Tlm { get; set; }

        public double Offset { get; set; }

        public PdfObject FontObject { get; set; }

        public FontObject CurrentFontObject { get; set; }

        public FontWidths CurrentWidth { get; set; }

        public TextState Clone()
        {
            return (TextState)MemberwiseClone();
        }

        /// <summary>
        /// The widths cache of the font (kept with its FontObject), made the current one.
        /// </summary>
        public FontWidths CreateFontWidths(PdfObject font)
        {
            if (font == null)
            {
                return null;
            }
            var fontObject = font.Parser.GetFontObject(font);
            CurrentFontObject = fontObject;
            if (fontObject.Widths == null)
            {
                fontObject.Widths = new FontWidths(fontObject);
            }
            CurrentWidth = fontObject.Widths;
            return CurrentWidth;
        }

        public TextBlock GetTextBlock()
        {
            var textBlock = new TextBlock { FontSize = GlyphUnits };
            var baseFont = FontObject == null ? null : FontObject.GetString(PdfObject.title_BaseFont);
            if (baseFont != null)
            {
                textBlock.FontFamily = new FontFamily(baseFont.Substring(1));
            }
            return textBlock;
        }

        public TextBox GetTextBox(PdfObject font)
        {
            var textBox = new TextBox();
            var baseFont = font == null ? null : font.GetString(PdfObject.title_BaseFont);
            if (baseFont != null)
            {
                textBox.FontFamily = new FontFamily(baseFont.Substring(1));
            }
            return textBox;
        }

        public string GetString(byte[] data)
        {
            return FontObject == null ? PdfEncoding.GetString(data) : FontObject.Parser.DecodeString(data, FontObject);
        }

        /// <summary>
        /// From a text block (top-left origin, y down, glyph units) to user space: onto the
        /// baseline at the pen position plus dx, then by font size, scaling, rise and the text matrix.
        /// </summary>
        public Transform GetRenderTransform(double dx)
        {
            Matrix m = new Matrix(1 / GlyphUnits, 0, 0, -1 / GlyphUnits, Offset + dx, Ascent + (Tfs == 0 ? 0 : Trise / Tfs));
            m = Util.AppendMatrix(Util.AppendMatrix(m, new Matrix(Tfs * Th / 100, 0, 0, Tfs, 0, 0)), Tm);
            return new MatrixTransform { Matrix = m };
        }

        public bool IsVerticalEncoding()
        {
            var encoding = FontObject == null ? null : FontObject.GetValue("/Encoding") as string;
            return encoding != null && encoding.EndsWith("-V");
        }
    }
}

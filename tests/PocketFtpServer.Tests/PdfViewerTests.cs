/*
 * Builds small PDF files byte by byte and loads them into the PDF viewer control. The tests check
 * what the viewer lays out, how its page, zoom and find commands move, how a link raises
 * navigation, and how the parser handles shadings, signature fields, outlines and broken files.
 * Pdf numbers the given objects from 1 and writes the cross-reference table and trailer itself, so
 * each test writes only object dictionaries. Open loads the bytes into a fresh viewer and collects
 * ParsingError events, and Elements and PageText flatten the viewer's PageElement so tests can
 * find its text blocks, paths, rectangles and images. Some tests use PdfParser or PdfOutlineNode
 * directly over the same bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using C1.Phone.PdfViewer;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The PDF viewer (003) as InternalPreview uses it: LoadDocument, the page, find and zoom
    /// commands, ParsingError and RequestNavigate, over small PDFs written here.
    /// </summary>
    public class PdfViewerTests
    {
        /// <summary>
        /// Two pages in Helvetica: the first plain with a link, the second Flate-compressed.
        /// </summary>
        internal static byte[] TwoPagePdf()
        {
            // The second page's content is deflated in zlib format, the framing FlateDecode
            // expects, so paging to it exercises decompression.
            byte[] page2 = Encoding.ASCII.GetBytes("BT /F1 12 Tf 20 150 Td (Second page with needle) Tj ET");
            // The ZLibStream leaves this stream open (last argument true), so its bytes can still
            // be read after the using block disposes the compressor, which is what flushes the
            // final block.
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                z.Write(page2, 0, page2.Length);
            // Draws a blue (0 0 1 rg) rectangle at 10,10 of size 50 by 20, then text at 20,150.
            // Its /Length below uses the string length, which equals the byte count because the
            // text is all ASCII.
            string content1 = "0 0 1 rg 10 10 50 20 re f BT /F1 12 Tf 20 150 Td (Hello page one) Tj ET";
            // Objects 1 to 8 in order: catalog, page tree with a shared 200 by 200 MediaBox, the
            // two pages, the shared Helvetica font, the two content streams and page one's link
            // annotation. The "n 0 R" references rely on this order.
            return Pdf(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 200 200] >>",
                "<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 5 0 R >> >> /Contents 6 0 R /Annots [8 0 R] >>",
                "<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 5 0 R >> >> /Contents 7 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {content1.Length} >>\nstream\n{content1}\nendstream",
                $"<< /Length {compressed.Length} /Filter /FlateDecode >>\nstream\n{Encoding.Latin1.GetString(compressed.ToArray())}\nendstream",
                "<< /Type /Annot /Subtype /Link /Rect [10 10 100 30] /A << /S /URI /URI (http://127.0.0.1/doc) >> >>");
        }

        /// <summary>
        /// A PDF file of the given objects (numbered from 1) with its cross-reference table.
        /// </summary>
        static byte[] Pdf(params string[] objects)
        {
            // Built as a string and encoded as Latin1 at the end, so every character is exactly
            // one byte and character counts are byte offsets.
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // An object's offset is the byte count of everything written before its "N 0 obj"
                // line. For the first object this is 9, the length of "%PDF-1.4\n".
                offsets.Add(Encoding.Latin1.GetByteCount(sb.ToString()));
                sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            // startxref must point at the "xref" keyword, so its offset is taken before the table
            // is appended.
            int xref = Encoding.Latin1.GetByteCount(sb.ToString());
            // The table starts at object 0, the free-list head with generation 65535, so it has
            // one entry more than there are objects. Each entry is 20 bytes, counting the trailing
            // space and newline.
            sb.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int o in offsets)
                sb.Append($"{o:D10} 00000 n \n");
            // /Size counts entry 0 too. /Root is always object 1, so callers must pass the catalog
            // first.
            sb.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Loads the bytes into a new viewer in FitWidth mode. The handler is attached before
        /// LoadDocument so errors raised while loading are caught; when errors is null, they are
        /// dropped.
        /// </summary>
        static C1PdfViewer Open(byte[] pdf, List<ParsingErrorEventArgs> errors = null)
        {
            var viewer = new C1PdfViewer();
            viewer.ParsingError += (s, e) => errors?.Add(e);
            viewer.ViewMode = ViewMode.FitWidth;
            viewer.LoadDocument(new MemoryStream(pdf), null);
            return viewer;
        }

        /// <summary>
        /// Flattens a panel depth-first, placing each element before its own children, so the order
        /// follows the visual tree.
        /// </summary>
        static IEnumerable<UIElement> Elements(Panel panel) =>
            panel.Children.SelectMany(c => new[] { c }.Concat(c is Panel p ? Elements(p) : Enumerable.Empty<UIElement>()));

        /// <summary>
        /// Joins every text block's text with no separator, so text drawn as several blocks reads
        /// as one string.
        /// </summary>
        static string PageText(C1PdfViewer viewer) =>
            string.Concat(Elements(viewer.PageElement).OfType<TextBlock>().Select(t => t.Text));

        [Fact]
        public void LoadDocument_LaysOutFirstPageTextAndPathsWhereThePdfPutsThem()
        {
            var errors = new List<ParsingErrorEventArgs>();
            var viewer = Open(TwoPagePdf(), errors);

            Assert.Empty(errors);
            // Pages are numbered from 1, and the viewer opens on the first.
            Assert.Equal(1, viewer.PageNumber);
            Assert.Equal(2, viewer.PageCount);
            Assert.Equal("Hello page one", PageText(viewer));

            // The text block's baseline start lands on the Td point, at the font size.
            var text = Elements(viewer.PageElement).OfType<TextBlock>().Single();
            // The text block is placed only by its RenderTransform. Applying that transform to the
            // point 0.8 of the font size below the block's top gives where the baseline starts.
            var m = ((MatrixTransform)text.RenderTransform).Matrix;
            var baseline = new MatrixTransform { Matrix = m }.Transform(new Point(0, text.FontSize * 0.8));
            Assert.Equal(20, baseline.X, 6);
            Assert.Equal(150, baseline.Y, 6);
            // M22 is negative because the PDF y axis points up, and its size scales the block's
            // font size to the 12 set by Tf; a block font size of 24, for example, gives -0.5.
            Assert.Equal(-12 / text.FontSize, m.M22, 6);

            // The blue rectangle is a filled path with the rectangle's corners.
            var path = Elements(viewer.PageElement).OfType<System.Windows.Shapes.Path>().Single();
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), ((SolidColorBrush)path.Fill).Color);
            // The figure starts at the re operator's corner 10,10, and one segment reaches the
            // opposite corner 10+50, 10+20, that is 60,30.
            var figure = ((PathGeometry)path.Data).Figures[0];
            Assert.Equal(new Point(10, 10), figure.StartPoint);
            Assert.Contains(figure.Segments.Cast<LineSegment>(), s => s.Point == new Point(60, 30));
        }

        [Fact]
        public void PageAndZoomCommands_MoveBetweenPagesOfACompressedDocument()
        {
            var viewer = Open(TwoPagePdf());

            viewer.NextPageCommand.Execute(null);
            Assert.Equal(2, viewer.PageNumber);
            Assert.Equal("Second page with needle", PageText(viewer));

            // Next on the last page leaves the viewer on that page.
            viewer.NextPageCommand.Execute(null);
            Assert.Equal(2, viewer.PageNumber);
            viewer.PreviousPageCommand.Execute(null);
            Assert.Equal(1, viewer.PageNumber);
            viewer.LastPageCommand.Execute(null);
            Assert.Equal(2, viewer.PageNumber);
            viewer.FirstPageCommand.Execute(null);
            Assert.Equal(1, viewer.PageNumber);

            // From a zoom of 1, one step up gives 1.25 and one step down returns to 1.
            viewer.IncreaseZoomCommand.Execute(0);
            Assert.Equal(1.25, viewer.Zoom, 6);
            viewer.DecreaseZoomCommand.Execute(0);
            Assert.Equal(1, viewer.Zoom, 6);
        }

        [Fact]
        public void FindCommands_LocateAWordForwardOnPageTwoAndBackward()
        {
            var viewer = Open(TwoPagePdf());

            // Upper case still finds the lower-case word, so the search ignores case; starting on
            // page one, it moves forward to page two.
            viewer.FindText = "NEEDLE";
            viewer.FindNextCommand.Execute(null);
            Assert.Equal(2, viewer.PageNumber);
            Assert.Equal("Second page with needle", viewer.FoundTextBlock.Text);

            viewer.FindText = "page";
            // The first backward search with the new text stays on page two, where "Second page"
            // matches; the next one goes back to page one.
            viewer.FindPreviousCommand.Execute(null);
            Assert.Equal(2, viewer.PageNumber);
            viewer.FindPreviousCommand.Execute(null);
            Assert.Equal(1, viewer.PageNumber);
            Assert.Equal("Hello page one", viewer.FoundTextBlock.Text);
        }

        [Fact]
        public void TappingALink_RaisesRequestNavigateWithItsUri()
        {
            var viewer = Open(TwoPagePdf());
            Uri asked = null;
            viewer.RequestNavigate += (s, e) => asked = e.Uri;

            // The link is the one rectangle with a Tag. Its /Rect [10 10 100 30] gives a left of
            // 10 and a width of 100 - 10 = 90.
            var link = Elements(viewer.PageElement).OfType<Rectangle>().Single(r => r.Tag != null);
            Assert.Equal(10, Canvas.GetLeft(link));
            Assert.Equal(90, link.Width);
            // RaiseTouch is non-public, so it is called by reflection to tap the rectangle as a
            // touch would.
            typeof(UIElement).GetMethod("RaiseTouch", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(link, new object[] { false });

            Assert.Equal(new Uri("http://127.0.0.1/doc"), asked);
        }

        [Fact]
        public void ContentStream_TextAfterCmykInlineImageAndUnbalancedQ_IsShownAndFound()
        {
            // A rotated page off the origin; TJ with kerning (shown as one block per string), hex,
            // escaped and WinAnsi strings; an unfiltered CMYK inline image (8 bytes) before the text;
            // one Q too many.
            string content = "q BI /W 2 /H 1 /BPC 8 /CS /DeviceCMYK ID \x01\x02\x03\x04\x05\x06(( EI Q Q " +
                "BT /F1 10 Tf 30 60 Td [(Kern) -250 <6564> ( \\(word\\) \\223q\\224)] TJ ET";
            // The MediaBox is 200 wide and 100 high, off the origin at 10,20, and /Rotate 90 turns
            // it a quarter. The inline image is 2 by 1 pixels of 4 components at 8 bits, so 8 data
            // bytes follow ID; the last two are written as parentheses and must be read as image
            // data, not as the start of a string.
            var pdf = Pdf(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [10 20 210 120] /Rotate 90 /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            var errors = new List<ParsingErrorEventArgs>();
            var viewer = Open(pdf, errors);

            // Neither the inline image nor the extra Q raises a parsing error.
            Assert.Empty(errors);
            Assert.Equal("Kerned (word) \u201Cq\u201D", PageText(viewer));
            // "ed" starts after Helvetica's "Kern" (667+556+333+556) and the kerning (250), at size 10.
            var ed = Elements(viewer.PageElement).OfType<TextBlock>().Single(t => t.Text == "ed");
            // The widths 667+556+333+556 add up to 2112 thousandths of an em, or 2.112. The TJ
            // number -250 moves the next string 0.25 em to the right. At size 10 that is 23.62, so
            // "ed" starts at 30 + 23.62 = 53.62.
            Assert.Equal(30 + 10 * (2.112 + 0.25), ((MatrixTransform)ed.RenderTransform).Matrix.OffsetX, 6);
            Assert.Single(Elements(viewer.PageElement).OfType<Image>());
            // The quarter turn swaps the sides, so the 200 by 100 box shows 100 wide and 200 high,
            // scaled by the platform's DPI factor.
            Assert.Equal(100 * C1.Phone.PlatformIndependent.DPI, viewer.PageElement.Width, 6);
            Assert.Equal(200 * C1.Phone.PlatformIndependent.DPI, viewer.PageElement.Height, 6);

            // Only the TJ array's third string holds "(word)", so that block is the one found.
            viewer.FindText = "(word)";
            viewer.FindNextCommand.Execute(null);
            Assert.Equal(" (word) \u201Cq\u201D", viewer.FoundTextBlock.Text);
        }

        [Fact]
        public void ShOperator_PaintsTheAxialShadingInPageSpace_AndNothingForAShadingWithoutType()
        {
            // Sh2 is painted first at the identity matrix; then the matrix moves 50 units to the
            // right and Sh1 is painted.
            string content = "/Sh2 sh 1 0 0 1 50 0 cm /Sh1 sh";
            var pdf = Pdf(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 /MediaBox [0 0 200 200] >>",
                "<< /Type /Page /Parent 2 0 R /Resources << /Shading << /Sh1 4 0 R /Sh2 6 0 R >> >> /Contents 5 0 R >>",
                "<< /ShadingType 2 /ColorSpace /DeviceRGB /Coords [0 0 100 0] /Function << /FunctionType 2 /Domain [0 1] /C0 [1 0 0] /C1 [0 0 1] /N 1 >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /ColorSpace /DeviceRGB /Coords [0 0 100 0] /Function << /FunctionType 2 /Domain [0 1] /C0 [1 0 0] /C1 [0 0 1] /N 1 >> >>");
            var viewer = Open(pdf);

            // There is only one rectangle, so Sh2, which has no /ShadingType, painted nothing, and
            // the rectangle comes from Sh1.
            var brush = (LinearGradientBrush)Elements(viewer.PageElement).OfType<Rectangle>().Single().Fill;
            // Sh1's axis from 0,0 to 100,0, moved by the 50-unit translation, gives 50,0 to 150,0,
            // so the brush is in page space and not the shading's own.
            Assert.Equal(new Point(50, 0), brush.StartPoint);
            Assert.Equal(new Point(150, 0), brush.EndPoint);
            // The stops run from C0 (red) to C1 (blue).
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), brush.GradientStops.First().Color);
            Assert.Equal(Color.FromArgb(255, 0, 0, 255), brush.GradientStops.Last().Color);
        }

        [Fact]
        public void Page_WithABrokenMediaBoxAndAFontGivenDirectly_LoadsAndItsTextIsFound()
        {
            string content = "BT /F1 12 Tf 20 150 Td (Direct font needle) Tj ET";
            // The MediaBox has a name where a number belongs, and the font is an inline dictionary
            // in /Resources rather than a reference.
            var pdf = Pdf(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [/Bad 0 200 200] /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> /Contents 4 0 R >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            var viewer = Open(pdf);

            viewer.FindText = "needle";
            viewer.FindNextCommand.Execute(null);
            // Finding the text shows that the page loaded and its text was drawn with the inline
            // font.
            Assert.Equal("Direct font needle", viewer.FoundTextBlock.Text);
        }

        [Fact]
        public void PageText_HoldsASignatureFieldsTextOnce_WhetherThePagePaintsFormsOrNot()
        {
            // Page one paints the form Fm1 twice, and Fm1 holds no text; page two's content paints
            // nothing. Both pages carry the same signature widget, whose appearance stream shows
            // "Signed".
            string paintsTwice = "/Fm1 Do /Fm1 Do", paintsNone = "0 0 m", form = "0 0 m", signed = "BT /F1 10 Tf (Signed) Tj ET";
            var pdf = Pdf(
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 200 200] >>",
                "<< /Type /Page /Parent 2 0 R /Resources << /XObject << /Fm1 5 0 R >> >> /Contents 6 0 R /Annots [8 0 R] >>",
                "<< /Type /Page /Parent 2 0 R /Contents 7 0 R /Annots [8 0 R] >>",
                $"<< /Type /XObject /Subtype /Form /BBox [0 0 10 10] /Length {form.Length} >>\nstream\n{form}\nendstream",
                $"<< /Length {paintsTwice.Length} >>\nstream\n{paintsTwice}\nendstream",
                $"<< /Length {paintsNone.Length} >>\nstream\n{paintsNone}\nendstream",
                "<< /Type /Annot /Subtype /Widget /FT /Sig /Rect [0 0 50 20] /AP << /N 9 0 R >> >>",
                $"<< /Type /XObject /Subtype /Form /BBox [0 0 50 20] /Resources << /Font << /F1 10 0 R >> >> /Length {signed.Length} >>\nstream\n{signed}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            // Uses the parser on its own, without a viewer, with the two nulls passed as they
            // stand.
            var parser = new PdfParser(new MemoryStream(pdf), null, null);

            // Each page's text holds "Signed" once, from the widget, whether its content paints
            // forms or not.
            Assert.Equal(new[] { "Signed", "Signed" }, parser.Pages.Select(p => p.PageText));
        }

        [Fact]
        public void OutlineItem_GoToActionTargetsItsPage_AndAPageNumberTargetsNone()
        {
            var pdf = Pdf(
                "<< /Type /Catalog /Pages 2 0 R /Outlines 5 0 R >>",
                "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 200 200] >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /Page /Parent 2 0 R >>",
                "<< /Type /Outlines /First 6 0 R /Last 7 0 R /Count 2 >>",
                "<< /Title (Two) /Parent 5 0 R /Next 7 0 R /A << /S /GoTo /D [4 0 R /Fit] >> >>",
                "<< /Title (Number) /Parent 5 0 R /Prev 6 0 R /A << /S /GoTo /D [0 /Fit] >> >>");
            // Builds the outline tree from object 5, the /Outlines dictionary.
            var outline = new PdfOutlineNode(new PdfParser(new MemoryStream(pdf), null, null), 5);

            // The first item's GoTo destination names object 4, the second page, whose zero-based
            // index is 1.
            Assert.Equal(1, outline.Children[0].TargetPage.PageIndex);
            // The second item's destination starts with the number 0 instead of a page reference,
            // so it has no target page.
            Assert.Null(outline.Children[1].TargetPage);
        }

        [Fact]
        public void BrokenFile_RaisesParsingErrorAndThrows()
        {
            var errors = new List<ParsingErrorEventArgs>();
            // The first 300 bytes cut the file inside its objects, before the cross-reference
            // table and trailer.
            var broken = TwoPagePdf().Take(300).ToArray();

            // Loading throws, and before that ParsingError is raised exactly once with its
            // ErrorException set.
            Assert.ThrowsAny<Exception>(() => Open(broken, errors));
            Assert.Single(errors);
            Assert.NotNull(errors[0].ErrorException);
        }
    }
}

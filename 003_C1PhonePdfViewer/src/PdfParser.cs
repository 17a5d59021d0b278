/*
 * Reads a PDF through PdfPig and presents it as this viewer's own objects. The constructor buffers
 * the whole input and opens it, then creates one PdfObject for each cross-reference entry, keyed
 * by object number. It then walks the page tree from the catalog into a flat page list in reading
 * order. PdfObject instances call back into ReadObject, which turns PdfPig tokens into plain
 * values: strings for names and numbers, byte arrays for strings, lists, dictionaries, and the
 * shared PdfObject for each reference. Content streams are split into tokens separately, by a
 * static byte-level reader that needs a seekable stream; text decoding caches one FontObject per
 * font object, and tapped links become the RequestNavigate or NavigatePage events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Reads a PDF file: its objects (through PdfPig), its pages, and the tokens of content streams.
    /// </summary>
    internal class PdfParser
    {
        /// <summary>
        /// Operator strings exactly as ReadRawToken returns them, so a token can be compared with
        /// these constants directly.
        /// </summary>
        public const string commandSetLineWidth = "w";
        public const string commandSetLineCap = "J";
        public const string commandSetLineJoin = "j";
        public const string commandSetMiterLimit = "M";
        public const string commandSetDashPattern = "d";
        public const string commandExternalGraphicsState = "gs";
        public const string commandSave = "q";
        public const string commandRestore = "Q";
        public const string commandConcatenate = "cm";
        public const string commandMoveTo = "m";
        public const string commandLineTo = "l";
        public const string commandBezierCurveTo = "c";
        public const string commandBezierCurveTo2 = "v";
        public const string commandBezierCurveTo3 = "y";
        public const string commandClosePath = "h";
        public const string commandRectangle = "re";
        public const string commandStroke = "S";
        public const string commandCloseAndStroke = "s";
        public const string commandFill = "f";
        public const string commandFillAlt = "F";
        public const string commandEofill = "f*";
        public const string commandFillAndStroke = "B";
        public const string commandEofillAndStroke = "B*";
        public const string commandCloseFillAndStroke = "b";
        public const string commandCloseEofillAndStroke = "b*";
        public const string commandEndPath = "n";
        public const string commandClip = "W";
        public const string commandEoclip = "W*";
        public const string commandBeginText = "BT";
        public const string commandEndText = "ET";
        public const string commandSetCharacterSpacing = "Tc";
        public const string commandSetWordSpacing = "Tw";
        public const string commandSetHorzScaling = "Tz";
        public const string commandSetTextLeading = "TL";
        public const string commandSetFontAndSize = "Tf";
        public const string commandSetTextRendering = "Tr";
        public const string commandSetTextRise = "Ts";
        public const string commandMoveTextPosition = "Td";
        public const string commandMoveTextPositionAndSetLeading = "TD";
        public const string commandSetTextMatrix = "Tm";
        public const string commandMoveToNextLine = "T*";
        public const string commandShowText = "Tj";
        public const string commandShowTextArray = "TJ";
        public const string commandMoveToNextLineAndShowText = "'";
        public const string commandSetSpacingMoveToNextLineAndShowText = "\"";
        public const string commandSetStrokeColorSpace = "CS";
        public const string commandSetFillColorSpace = "cs";
        public const string commandSetStrokeColor = "SC";
        public const string commandSetStrokeColorN = "SCN";
        public const string commandSetFillColor = "sc";
        public const string commandSetFillColorN = "scn";
        public const string commandSetStrokeGray = "G";
        public const string commandSetFillGray = "g";
        public const string commandSetStrokeRgbColor = "RG";
        public const string commandSetFillRgbColor = "rg";
        public const string commandSetStrokeCmykColor = "K";
        public const string commandSetFillCmykColor = "k";
        public const string commandShadingImage = "sh";
        public const string commandInlineImage = "BI";
        public const string commandInvokeXObject = "Do";
        public const string commandDo = "Do";

        /// <summary>
        /// The operators of content streams; any other bare token is an operand.
        /// </summary>
        public static readonly Dictionary<string, string> Operators = new[]
        {
            "w", "J", "j", "M", "d", "ri", "i", "gs", "q", "Q", "cm", "m", "l", "c", "v", "y", "h", "re",
            "S", "s", "f", "F", "f*", "B", "B*", "b", "b*", "n", "W", "W*", "BT", "ET", "Tc", "Tw", "Tz", "TL",
            "Tf", "Tr", "Ts", "Td", "TD", "Tm", "T*", "Tj", "TJ", "'", "\"", "d0", "d1", "CS", "cs", "SC", "SCN",
            "sc", "scn", "G", "g", "RG", "rg", "K", "k", "sh", "BI", "ID", "EI", "Do", "MP", "DP", "BMC", "BDC",
            "EMC", "BX", "EX"
        }.ToDictionary(o => o);

        /// <summary>
        /// Kept for the parser's whole lifetime, because ReadObject resolves object contents on
        /// demand through its Structure.
        /// </summary>
        private readonly PdfDocument _document;
        /// <summary>
        /// Filled only by AddPages, in document order; each page's index is its position in this
        /// list, starting at 0.
        /// </summary>
        private readonly List<PdfPage> _pages = new List<PdfPage>();

        /// <summary>
        /// Reads the file's objects and pages; a file that can't be read throws.
        /// </summary>
        public PdfParser(Stream stream, string password, Action<object, ParsingErrorEventArgs> parsingErrorAction)
        {
            ParsingErrorAction = parsingErrorAction;
            var options = new ParsingOptions();
            // With a null password the parsing options are left at their defaults.
            if (password != null)
            {
                options.Password = password;
            }
            try
            {
                // The input is read to its end into memory, so PdfPig receives a byte array
                // whatever kind of stream the caller passes.
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                _document = PdfDocument.Open(ms.ToArray(), options);
            }
            catch (Exception e)
            {
                // Any exception thrown while opening surfaces as PdfParserException carrying only
                // the message; the inner exception and its type are not kept.
                throw new PdfParserException(e.Message);
            }

            Objects = new Dictionary<int, PdfObject>();
            // Only PdfObject shells are made here, and their content is read later through
            // ReadObject. If two entries share an object number, the one enumerated last replaces
            // the other.
            foreach (var reference in _document.Structure.CrossReferenceTable.ObjectOffsets.Keys)
            {
                Objects[(int)reference.ObjectNumber] = new PdfObject(this, (int)reference.ObjectNumber, reference.Generation);
            }
            // Starts empty and fills as GetFontObject meets fonts it has not seen before.
            FontObjects = new Dictionary<PdfObject, FontObject>();

            PdfObject root;
            // The catalog is taken from Objects, not from PdfPig, so it is the same instance that
            // references elsewhere resolve to; an unknown number leaves root null.
            Objects.TryGetValue((int)_document.Structure.Trailer.Root.ObjectNumber, out root);
            if (root == null || root.GetPdfObject("/Pages") == null)
            {
                // Throw always throws, so the walk below is never reached with a null root or a
                // missing page tree.
                Throw("The file has no page tree");
            }
            // The walk starts with a null media box, so pages with no /MediaBox on themselves or
            // any ancestor get null.
            AddPages(root.GetPdfObject("/Pages"), null);
        }

        public Dictionary<int, PdfObject> Objects { get; private set; }

        public IEnumerable<PdfPage> Pages
        {
            get { return _pages; }
        }

        public Dictionary<PdfObject, FontObject> FontObjects { get; private set; }

        /// <summary>
        /// Told of errors that leave the rest of the document readable.
        /// </summary>
        public Action<object, ParsingErrorEventArgs> ParsingErrorAction { get; private set; }

        /// <summary>
        /// Raised for a tapped link to a web address.
        /// </summary>
        public event EventHandler<RequestNavigateEventArgs> RequestNavigate;

        /// <summary>
        /// Raised for a tapped link to a page of the document.
        /// </summary>
        public event Action<PdfPage> NavigatePage;

        /// <summary>
        /// Raised for each text block a page element adds.
        /// </summary>
        public event Action<TextBlock> TextBlockAdded;

        /// <summary>
        /// Depth-first walk where any node without /Kids counts as a page. A node's own /MediaBox
        /// replaces the inherited one. For example, a root box [0 0 612 792] with kids A (no box)
        /// and B ([0 0 300 300]) gives A 612 by 792 and B 300 by 300, and the pages get the indexes
        /// 0 and 1 in that order.
        /// </summary>
        private void AddPages(PdfObject node, List<object> mediaBox)
        {
            mediaBox = node.GetList("/MediaBox") ?? mediaBox;
            var kids = node.GetList("/Kids");
            if (kids == null)
            {
                _pages.Add(new PdfPage(node, mediaBox, _pages.Count));
                return;
            }
            // Kids that did not resolve to a PdfObject, such as references to unknown object
            // numbers (which ToObject returns as null), are skipped.
            foreach (var kid in kids.OfType<PdfObject>())
            {
                AddPages(kid, mediaBox);
            }
        }

        /// <summary>
        /// The content of one object of the file, and the (decrypted, still encoded) data if it is a stream.
        /// </summary>
        internal object ReadObject(PdfObject obj, out byte[] streamData)
        {
            streamData = null;
            // Looked up by both number and generation through PdfPig's structure.
            var token = _document.Structure.GetObject(new IndirectReference(obj.ID, obj.Generation)).Data;
            var stream = token as StreamToken;
            if (stream != null)
            {
                // For a stream, only its dictionary is converted and returned; the data goes out
                // through streamData, and Decrypted is set for every stream read here.
                streamData = stream.Data.ToArray();
                obj.Decrypted = true;
                return ToObject(stream.StreamDictionary);
            }
            return ToObject(token);
        }

        /// <summary>
        /// Turns a PdfPig token into this viewer's values. Names get their slash back ("/Type"),
        /// numbers and booleans become invariant-culture text, and strings become bytes. Any other
        /// token kind, such as a null token, gives null.
        /// </summary>
        private object ToObject(IToken token)
        {
            if (token is NameToken)
            {
                return "/" + ((NameToken)token).Data;
            }
            if (token is NumericToken)
            {
                var n = (NumericToken)token;
                // Integers go through Long, so 3 becomes "3" and not "3.0"; 0.5 becomes "0.5" in
                // any culture.
                return n.HasDecimalPlaces ? n.Double.ToString(CultureInfo.InvariantCulture) : n.Long.ToString(CultureInfo.InvariantCulture);
            }
            if (token is StringToken)
            {
                return ((StringToken)token).GetBytes();
            }
            if (token is HexToken)
            {
                return ((HexToken)token).Bytes.ToArray();
            }
            if (token is BooleanToken)
            {
                return ((BooleanToken)token).Data ? "true" : "false";
            }
            if (token is ArrayToken)
            {
                return ((ArrayToken)token).Data.Select(ToObject).ToList();
            }
            if (token is DictionaryToken)
            {
                // Keys get the slash prefix, so lookups elsewhere use "/Kids" and "/MediaBox";
                // values are converted recursively.
                return ((DictionaryToken)token).Data.ToDictionary(p => "/" + p.Key, p => ToObject(p.Value));
            }
            if (token is IndirectReferenceToken)
            {
                PdfObject obj;
                // Only the object number is used; the reference's generation is not compared, and
                // an unknown number gives null.
                Objects.TryGetValue((int)((IndirectReferenceToken)token).Data.ObjectNumber, out obj);
                return obj;
            }
            if (token is StreamToken)
            {
                return ToObject(((StreamToken)token).StreamDictionary);
            }
            return null;
        }

        /// <summary>
        /// Always throws; used where a parse cannot go on.
        /// </summary>
        public static void Throw(string message)
        {
            throw new PdfParserException(message);
        }

        /// <summary>
        /// The text of a "(...)" literal, with its escapes undone; any other string as it is.
        /// </summary>
        public static string UnquoteString(string str)
        {
            // Null, strings shorter than two characters, and anything not wrapped in parentheses
            // are returned unchanged.
            if (str == null || str.Length < 2 || str[0] != '(' || str[str.Length - 1] != ')')
            {
                return str;
            }
            // Latin1 maps each character 0 to 255 to one byte, so the text becomes its original
            // bytes again. Dropping the opening "(" lets ReadLiteral start at depth 1 and stop at
            // the matching ")".
            using (var s = new MemoryStream(Encoding.Latin1.GetBytes(str.Substring(1))))
            {
                return PdfEncoding.GetString(ReadLiteral(s));
            }
        }

        #region content stream tokens

        private static bool IsWhite(int b)
        {
            // PDF white space: NUL, tab, line feed, form feed, carriage return and space.
            return b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;
        }

        private static bool IsDelimiter(int b)
        {
            // PDF delimiters; each ends a bare token.
            return b == '(' || b == ')' || b == '<' || b == '>' || b == '[' || b == ']' || b == '{' || b == '}' || b == '/' || b == '%';
        }

        /// <summary>
        /// Reads one byte and steps back, so the stream must be seekable; at the end it returns -1
        /// without moving.
        /// </summary>
        private static int Peek(Stream s)
        {
            int b = s.ReadByte();
            if (b >= 0)
            {
                s.Position--;
            }
            return b;
        }

        /// <summary>
        /// A "%" comment counts as white space: the bytes up to and including its line end are
        /// consumed. The stream is left on the first significant byte.
        /// </summary>
        private static void SkipWhite(Stream s)
        {
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '%')
                {
                    while ((b = s.ReadByte()) >= 0 && b != '\n' && b != '\r')
                    {
                    }
                }
                else if (!IsWhite(b))
                {
                    s.Position--;
                    return;
                }
            }
        }

        /// <summary>
        /// The next token of a content stream as text: a name ("/F1"), a number, an operator, or a
        /// delimiter ("[", "]", "&lt;&lt;", "&gt;&gt;", "(", "&lt;"); null at the end. The one white-space
        /// byte ending a bare token is consumed with it.
        /// </summary>
        public string GetToken(BinaryReader br)
        {
            return ReadRawToken(br);
        }

        /// <summary>
        /// The next object of a content stream: string (name, number, operator), byte[] (string),
        /// List (array) or Dictionary; null at the end of the stream.
        /// </summary>
        public object GetObject(BinaryReader br)
        {
            return ReadToken(br);
        }

        /// <summary>
        /// Splits a content stream into text tokens; for example, "/F1 12 Tf" gives "/F1", "12" and
        /// "Tf". A leading "/" keeps reading, so names come back whole, and "/F1/F2" gives two
        /// names because the second slash is pushed back. A doubled angle bracket becomes
        /// "&lt;&lt;" or "&gt;&gt;".
        /// </summary>
        internal static string ReadRawToken(BinaryReader br)
        {
            var s = br.BaseStream;
            SkipWhite(s);
            int b = s.ReadByte();
            if (b < 0)
            {
                return null;
            }
            if ((b == '<' || b == '>') && Peek(s) == b)
            {
                s.ReadByte();
                return b == '<' ? "<<" : ">>";
            }
            var sb = new StringBuilder();
            sb.Append((char)b);
            // Every delimiter except "/" is a one-character token, and the caller reads what
            // follows it.
            if (IsDelimiter(b) && b != '/')
            {
                return sb.ToString();
            }
            while ((b = s.ReadByte()) >= 0)
            {
                if (IsWhite(b))
                {
                    break;
                }
                // A delimiter ends the token but is pushed back to start the next one, so "12("
                // gives "12" and then "(".
                if (IsDelimiter(b))
                {
                    s.Position--;
                    break;
                }
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds values recursively from raw tokens; arrays and dictionaries may nest. Operators
        /// come back as plain strings, just like names and numbers.
        /// </summary>
        internal static object ReadToken(BinaryReader br)
        {
            string token = ReadRawToken(br);
            switch (token)
            {
                case null:
                    return null;
                case "(":
                    return ReadLiteral(br.BaseStream);
                case "<":
                    return ASCIIHex(br.BaseStream);
                case "[":
                    var list = new List<object>();
                    while (true)
                    {
                        // The closing "]" is found and consumed here, so a nested ReadToken never
                        // sees it. An array that is still open at the end of the stream returns
                        // the items read so far.
                        SkipWhite(br.BaseStream);
                        int b = Peek(br.BaseStream);
                        if (b < 0)
                        {
                            return list;
                        }
                        if (b == ']')
                        {
                            br.BaseStream.ReadByte();
                            return list;
                        }
                        list.Add(ReadToken(br));
                    }
                case "<<":
                    var dic = new Dictionary<string, object>();
                    while (true)
                    {
                        // Keys are read raw and are normally names such as "/W"; a repeated key
                        // keeps its last value, and the end of the stream also ends the
                        // dictionary.
                        string key = ReadRawToken(br);
                        if (key == null || key == ">>")
                        {
                            return dic;
                        }
                        dic[key] = ReadToken(br);
                    }
                default:
                    return token;
            }
        }

        /// <summary>
        /// Collects the bytes up to the closing "&gt;", which is consumed, and lets
        /// PdfObject.ASCIIHexDecode turn them into bytes; the end of the stream also ends the
        /// collection.
        /// </summary>
        private static byte[] ASCIIHex(Stream s)
        {
            var data = new MemoryStream();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '>')
            {
                data.WriteByte((byte)b);
            }
            return PdfObject.ASCIIHexDecode(data.ToArray());
        }

        /// <summary>
        /// Starts just after an opening "(" at depth 1, so balanced unescaped parentheses stay in
        /// the data. For example, "a(b)c)" gives depth 2 at "(", 1 at the first ")" and 0 at the
        /// last, and the result is "a(b)c". The depth checks run before the escape check, so "\("
        /// and "\)" never change the depth.
        /// </summary>
        private static byte[] ReadLiteral(Stream s)
        {
            var data = new MemoryStream();
            int depth = 1;
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == ')' && --depth == 0)
                {
                    break;
                }
                if (b == '(')
                {
                    depth++;
                }
                if (b == '\\')
                {
                    b = s.ReadByte();
                    switch (b)
                    {
                        case 'n': b = '\n'; break;
                        case 'r': b = '\r'; break;
                        case 't': b = '\t'; break;
                        case 'b': b = '\b'; break;
                        case 'f': b = '\f'; break;
                        // A backslash before CR, LF or CR LF continues the line: those bytes are
                        // dropped and nothing is written.
                        case '\r':
                            if (Peek(s) == '\n')
                            {
                                s.ReadByte();
                            }
                            continue;
                        case '\n':
                            continue;
                        // Any other escaped character, such as a backslash or a parenthesis, is
                        // written as itself.
                        default:
                            // Takes up to three octal digits. For example, "\101" is 1*64+0*8+1 =
                            // 65, and "\777" is 511, which & 0xFF cuts to 255.
                            if (b >= '0' && b <= '7')
                            {
                                int value = b - '0';
                                for (int i = 0; i < 2 && Peek(s) >= '0' && Peek(s) <= '7'; i++)
                                {
                                    value = value * 8 + s.ReadByte() - '0';
                                }
                                b = value & 0xFF;
                            }
                            break;
                    }
                }
                // b is negative only when a backslash is the last byte of the stream; nothing is
                // written, and the next read ends the loop.
                if (b >= 0)
                {
                    data.WriteByte((byte)b);
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// The bytes up to the white-space-delimited marker (e.g. the "EI" that ends inline image
        /// data); the marker itself is left to be read.
        /// </summary>
        public byte[] GetBuffer(BinaryReader br, string end)
        {
            var s = br.BaseStream;
            var data = new MemoryStream();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == end[0] && data.Length > 0 && IsWhite(data.GetBuffer()[data.Length - 1]))
                {
                    long start = s.Position - 1;
                    int i = 1;
                    while (i < end.Length && s.ReadByte() == end[i])
                    {
                        i++;
                    }
                    int after = Peek(s);
                    if (i == end.Length && (after < 0 || IsWhite(after)))
                    {
                        // The stream goes back to the marker's first byte, and the white-space
                        // byte before the marker is dropped as a separator, not data.
                        s.Position = start;
                        var result = data.ToArray();
                        return result.Take(result.Length - 1).ToArray();
                    }
                    // After a partial match, the scan goes back to one byte past the candidate, so
                    // the bytes compared are read again as data.
                    s.Position = start + 1;
                }
                data.WriteByte((byte)b);
            }
            // With no marker found, every remaining byte is returned and the stream is left at its
            // end.
            return data.ToArray();
        }

        #endregion

        #region text

        /// <summary>
        /// Joins the Unicode text of each character that ParseCharObjects finds.
        /// </summary>
        public string DecodeString(byte[] data, PdfObject font)
        {
            var sb = new StringBuilder();
            foreach (var c in ParseCharObjects(data, font))
            {
                sb.Append(c.UnicodeString);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The characters a shown string stands for in the font: one per byte, or per two bytes for
        /// a composite (Type0) font.
        /// </summary>
        public List<CharObject> ParseCharObjects(byte[] data, PdfObject font)
        {
            // CodeLength sets the bytes per code. With two-byte codes, a trailing odd byte is
            // ignored because the loop needs i + size <= length: bytes 00 41 00 give one code,
            // 0x0041 = 65.
            var fontObject = GetFontObject(font);
            var result = new List<CharObject>();
            int size = fontObject.CodeLength;
            for (int i = 0; i + size <= data.Length; i += size)
            {
                int code = size == 2 ? (data[i] << 8) | data[i + 1] : data[i];
                // The last argument is true only for the single-byte code 32; a two-byte 0x0020 is
                // not flagged.
                result.Add(new CharObject(code, fontObject.ToUnicode(code), size == 1 && code == 32));
            }
            return result;
        }

        /// <summary>
        /// A null font gets FontObject.Default. Otherwise one FontObject is cached per font
        /// PdfObject, and Load runs on every lookup, whether cached or new.
        /// </summary>
        internal FontObject GetFontObject(PdfObject font)
        {
            if (font == null)
            {
                return FontObject.Default;
            }
            FontObject fontObject;
            if (FontObjects == null || !FontObjects.TryGetValue(font, out fontObject))
            {
                fontObject = new FontObject();
                if (FontObjects != null)
                {
                    FontObjects[font] = fontObject;
                }
            }
            fontObject.Load(font);
            return fontObject;
        }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        internal void OnTextBlockAdded(TextBlock textBlock)
        {
            if (TextBlockAdded != null)
            {
                TextBlockAdded(textBlock);
            }
        }

        #endregion

        /// <summary>
        /// Follows a tapped link annotation: a URI action asks for the browser, a destination or
        /// GoTo action moves to its page.
        /// </summary>
        internal void OnNavigateLink(Dictionary<string, object> annot, IEnumerable<PdfPage> pages)
        {
            // /Dest is read first, and an action dictionary, if present, takes over. A URI action
            // raises RequestNavigate and returns, even with no subscriber. Otherwise the
            // destination is an array whose first item is matched against the pages. A named
            // destination is not a list and moves to no page.
            object dest;
            annot.TryGetValue(PdfObject.title_Dest, out dest);
            var action = PdfObject.Dereference(annot.TryGetValue(PdfObject.title_ActionInDictionary, out var a) ? a : null) as Dictionary<string, object>;
            if (action != null)
            {
                object value;
                action.TryGetValue("/S", out value);
                if (Equals(value, "/URI") && action.TryGetValue("/URI", out value))
                {
                    // The URI bytes are decoded through PdfEncoding; UriKind.RelativeOrAbsolute
                    // accepts a relative address as well as an absolute one.
                    var uri = PdfEncoding.GetString(PdfObject.Dereference(value) as byte[]);
                    if (RequestNavigate != null)
                    {
                        RequestNavigate(this, new RequestNavigateEventArgs(new Uri(uri, UriKind.RelativeOrAbsolute)));
                    }
                    return;
                }
                // TryGetValue sets dest to null when the action has no /D, so such an action also
                // drops the annotation's /Dest.
                action.TryGetValue("/D", out dest);
            }
            var target = PdfObject.Dereference(dest) as List<object>;
            // ToObject returns the one PdfObject stored in Objects for each reference, so the
            // destination's page reference and the page's PdfObject are the same instance.
            var targetPage = target != null && target.Count > 0 ? pages.FirstOrDefault(p => Equals(p.PdfObject, target[0])) : null;
            if (targetPage != null && NavigatePage != null)
            {
                NavigatePage(targetPage);
            }
        }
    }
}

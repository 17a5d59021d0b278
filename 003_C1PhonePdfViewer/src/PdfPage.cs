/*
 * Wraps one PDF page: it computes the media and crop rectangles and the rotation at construction,
 * exposes the content stream and font resources, and extracts searchable text on demand. Text
 * extraction tokenizes the content stream through the parser and tracks the text-state operators
 * that affect spacing (Tc, Tw, q/Q, Tf). It decodes each shown string with the current font and
 * recurses into Form XObjects by temporarily switching PdfObject to the form, so the form's
 * resources are used. Signature widget appearances are parsed the same way after the main stream.
 * An inline image is read and decoded, and its result is discarded, which moves the reader past
 * its binary data.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Text;
using System.Globalization;
using C1.C1Zip;

namespace C1.Phone.PdfViewer
{
    internal class PdfPage : PdfObjectWrapper
    {
        private Rect _cropBox;
        private Rect _mediaBox;
        private string _pageText;
        private double _rotate;
        private int _pageIndex;
        /// <summary>
        /// _isStartText, _prePdfObject and _preToken are instance state. They persist across
        /// GetPageTextByBr calls, including nested XObject and annotation parses, and ET resets
        /// them.
        /// </summary>
        private bool _isStartText;
        private PdfObject _prePdfObject;
        private object _preToken;

        /// <summary>
        /// defaultMediaBox is used when the page has no /MediaBox of its own, and the crop box
        /// falls back to the media box.
        /// </summary>
        internal PdfPage(PdfObject page, List<object> defaultMediaBox, int index)
        {
            PdfObject = page;

            _pageIndex = index;

            List<object> cropBox = page.GetList("/CropBox");
            List<object> mediaBox = page.GetList("/MediaBox");

            if (mediaBox == null)
                mediaBox = defaultMediaBox;

            if (cropBox == null)
                cropBox = mediaBox;

            // A null or too-short list, or a number that will not parse, throws here. Any failure
            // in either box sets both to Rect.Empty, which triggers the default size below.
            try
            {
                _mediaBox = new Rect(new Point(Util.ParseDouble(mediaBox[0]), Util.ParseDouble(mediaBox[1])),
                    new Point(Util.ParseDouble(mediaBox[2]), Util.ParseDouble(mediaBox[3])));

                _cropBox = new Rect(new Point(Util.ParseDouble(cropBox[0]), Util.ParseDouble(cropBox[1])),
                     new Point(Util.ParseDouble(cropBox[2]), Util.ParseDouble(cropBox[3])));
            }
            catch
            {
                _mediaBox = Rect.Empty;
                _cropBox = Rect.Empty;
            }

            // Only the catch can leave _mediaBox empty, because a Rect built from two points never
            // is. The offsets negate the original lower-left corner when it parses: a /MediaBox
            // starting 10 20 gives XOffset -10 and YOffset -20. Otherwise they stay 0.
            if (_mediaBox.IsEmpty)
            {
                _mediaBox = new Rect(0, 0, 595.3, 841.9);
                XOffset = mediaBox != null && mediaBox.Count > 1 && Util.TryParseDouble(mediaBox[0], out double x) ? -x : 0;
                YOffset = mediaBox != null && mediaBox.Count > 1 && Util.TryParseDouble(mediaBox[1], out double y) ? -y : 0;
                _cropBox = _mediaBox;
            }

            object objectRotate = page.GetValue("/Rotate");

            // /Rotate is used only when the parser returned it as a string. The loops normalise it
            // into [0, 360), so -90 becomes 270.
            if (objectRotate is string && double.TryParse((string)objectRotate, out _rotate))
            {
                while (_rotate < 0)
                {
                    _rotate += 360;
                }
                while (_rotate >= 360)
                {
                    _rotate -= 360;
                }

                // For 90 and 270, (rotate / 90) % 2 is 1, and both boxes swap width with height
                // and X with Y. 180 gives 0 and 45 gives 0.5, so neither swaps.
                if ((_rotate / 90) % 2 == 1)
                {
                    _mediaBox = new Rect(new Point(_mediaBox.Y, _mediaBox.X), new Point(_mediaBox.Y + _mediaBox.Height, _mediaBox.X + _mediaBox.Width));
                    _cropBox = new Rect(new Point(_cropBox.Y, _cropBox.X), new Point(_cropBox.Y + _cropBox.Height, _cropBox.X + _cropBox.Width));
                }
            }

        }

        public int PageIndex
        {
            get { return _pageIndex; }
        }

        public Rect PageContentRectangle
        {
            get { return _cropBox; }
        }

        public Rect PageRectangle
        {
            get { return _mediaBox; }
        }

        public double Rotate
        {
            get { return _rotate; }
        }

        /// <summary>
        /// The text is extracted once on first access and cached. GetPageText never returns null,
        /// so an empty result is cached too.
        /// </summary>
        public string PageText
        {
            get
            {
                if (_pageText == null)
                {
                    _pageText = GetPageText();
                }
                return _pageText;
            }
        }

        internal double XOffset { get; private set; }

        internal double YOffset { get; private set; }

        /// <summary>
        /// Any failure while assembling the content bytes is reported through ParsingErrorAction,
        /// when one is set, and becomes an empty stream. Callers therefore always receive a
        /// readable reader.
        /// </summary>
        internal BinaryReader GetContent()
        {
            object contents = PdfObject.GetValue("/Contents");

            byte[] data;
            try
            {
                data = GetContentData(contents);
            }
            catch (Exception e)
            {
                if (Parser != null && Parser.ParsingErrorAction != null)
                {
                    Parser.ParsingErrorAction(this, new ParsingErrorEventArgs(e));
                }
                data = new byte[0];
            }
            return new BinaryReader(new MemoryStream(data), Encoding.Default);
        }

        /// <summary>
        /// Looks up a font resource by name, such as /F1. It returns null when the page has no
        /// /Font resources, when the key is absent, or when the entry is not an indirect object.
        /// GetDictionaryFont does the same lookup for fonts given inline as dictionaries.
        /// </summary>
        internal PdfObject GetFont(string fontKey)
        {
            var resFonts = PdfObject.GetResource("/Font");
            if (resFonts == null)
            {
                return null;
            }
            object font;
            resFonts.TryGetValue(fontKey, out font);
            return font as PdfObject;
        }

        internal Dictionary<string, object> GetDictionaryFont(string fontKey)
        {
            var resFonts = PdfObject.GetResource("/Font");
            if (resFonts == null)
            {
                return null;
            }
            object font;
            resFonts.TryGetValue(fontKey, out font);
            return font as Dictionary<string, object>;
        }

        /// <summary>
        /// When a reader is passed in, the caller keeps ownership and it is not disposed here.
        /// Without one, the page's own content stream is opened and disposed.
        /// </summary>
        private string GetPageText(BinaryReader xObjectBr = null)
        {
            if (xObjectBr != null) // validate xObject's Page text
            {
                return GetPageTextByBr(xObjectBr).ToString();
            }
            using (var br = GetContent())
            {
                return GetPageTextByBr(br).ToString();
            }
        }

        /// <summary>
        /// Reads objects until the parser returns null. Non-operator objects are pushed as
        /// operands, and operators pop what they need. token holds the object read just before the
        /// current one and preToken the one before that, so at "/F1 12 Tf" token is 12 and preToken
        /// is /F1, and at "(abc) Tj" token is the string.
        /// </summary>
        private StringBuilder GetPageTextByBr(BinaryReader br)
        {
            var pageText = new StringBuilder();
            bool isNeedMergeSpaceWords = false;
            var pdfTokenStack = new Stack<object>();
            var tcStack = new Stack<object>();
            var twStack = new Stack<object>();
            object preToken = null;
            object token = null;
            var stackFonts = new Stack<PdfObject>();

            PdfObject fontObject = null;
            double tw = 0; //Tw
            double tc = 0; // Tc
            while (true)
            {
                object obj = Parser.GetObject(br);
                if (obj == null)
                {
                    break;
                }
                if (obj is string && PdfParser.Operators.ContainsKey(obj.ToString()))
                {
                    switch (obj.ToString())
                    {
                        // TD marks that the text position has moved. This enables the
                        // repeated-string skip below until the next ET.
                        case "TD":
                            isNeedMergeSpaceWords = true;
                            break;
                        // q and Q save and restore Tc, Tw and the current font. A null font is not
                        // pushed, so the matching Q leaves the font unchanged unless an older one
                        // is on the stack.
                        case "q":
                            if (fontObject != null)
                            {
                                stackFonts.Push(fontObject);
                            }

                            tcStack.Push(tc);
                            twStack.Push(tw);
                            break;
                        case "Q":
                            if (stackFonts.Count > 0)
                            {
                                fontObject = stackFonts.Pop();
                            }

                            if (tcStack.Count > 0)
                            {
                                tc = double.Parse(tcStack.Pop().ToString(),
                                    CultureInfo.InvariantCulture);
                                tw = double.Parse(twStack.Pop().ToString(),
                                    CultureInfo.InvariantCulture);
                            }
                            break;
                        // The font name is the operand two objects back, as in the example above.
                        case "Tf":
                            if (preToken != null)
                            {
                                fontObject = GetFont(preToken.ToString());
                            }
                            break;
                        case "BT":
                            _isStartText = true;
                            break;
                        case "ET":
                            _isStartText = false;
                            isNeedMergeSpaceWords = false;
                            _prePdfObject = null;
                            _preToken = null;
                            break;
                        case "Tc":
                            tc = double.Parse(pdfTokenStack.Pop().ToString(), CultureInfo.InvariantCulture);
                            break;
                        case "Tw":
                            tw = double.Parse(pdfTokenStack.Pop().ToString(), CultureInfo.InvariantCulture);
                            break;
                        case "Tj":
                        case "TJ":
                        case "'":
                        case "\"":
                            // The quote operator takes word spacing, character spacing and then
                            // the string. After the string is dropped, the next two pops give Tc
                            // and then Tw.
                            if (obj.ToString() == "\"")
                            {
                                pdfTokenStack.Pop();
                                tc = double.Parse(pdfTokenStack.Pop().ToString(),
                                    CultureInfo.InvariantCulture);
                                tw = double.Parse(pdfTokenStack.Pop().ToString(),
                                    CultureInfo.InvariantCulture);
                            }

                            // Inside a BT block, a byte string identical to the previous one shown
                            // with the same font is skipped once a TD has been seen, so it is not
                            // appended twice.
                            if (_isStartText && _prePdfObject != null && _preToken != null &&
                                _prePdfObject == fontObject && _preToken is byte[] &&
                                token is byte[] && IsEqualBytes(_preToken as byte[], token as byte[]))
                            {
                                if (isNeedMergeSpaceWords)
                                {
                                    break;
                                }
                            }

                            // token is the show operator's operand: a byte string for Tj and the
                            // quote operators, and a list for TJ.
                            HandleStringToken(pageText, fontObject, token, tw, tc);

                            _prePdfObject = fontObject;
                            _preToken = token;
                            break;
                        case "BI":
                            ReadInlineImage(br);
                            break;
                        // The XObject name is popped from the operand stack. Each continue skips
                        // the bookkeeping at the bottom of the loop, so token and preToken keep
                        // their previous values.
                        case "Do":
                            // 递归解析XObject
                            var resourceXObject = PdfObject.GetResource("/XObject");
                            if (resourceXObject == null)
                            {
                                continue;
                            }
                            if (pdfTokenStack.Count < 1)
                            {
                                continue;
                            }
                            PdfObject xObject = null;
                            var xObjectName = pdfTokenStack.Pop() as string;
                            object xObjectRef;
                            if (resourceXObject.TryGetValue(xObjectName, out xObjectRef))
                            {
                                xObject = xObjectRef as PdfObject;
                            }

                            if (xObject == null)
                            {
                                continue;
                            }
                            // Only Form XObjects carry content streams to parse. Image XObjects
                            // are passed over.
                            if (object.Equals(xObject.GetValue("/Subtype"), "/Form"))
                            {
                                var xObjectData = GetContentData(xObject);
                                using (var xObjectStream = new MemoryStream(xObjectData))
                                using (var xObjectBr = new BinaryReader(xObjectStream, Encoding.Default))
                                {
                                    // PdfObject is switched to the form so that GetResource,
                                    // GetFont and the recursive GetPageText resolve against the
                                    // form's resources. PageParentForXObject points the form at
                                    // the object it was invoked from. Both are put back
                                    // afterwards.
                                    var preObject = PdfObject;
                                    var preObjectParent = xObject.PageParentForXObject;
                                    PdfObject = xObject;
                                    xObject.PageParentForXObject = preObject;
                                    pageText.Append(GetPageText(xObjectBr));
                                    PdfObject = preObject;
                                    xObject.PageParentForXObject = preObjectParent; // for many levels of xObject
                                }
                            }
                            break;
                    }
                }
                else
                {
                    pdfTokenStack.Push(obj);
                }
                preToken = token;
                token = obj;
            }
            // After the content stream, text from widget annotations is appended, whether they are
            // given as indirect objects or as inline dictionaries. A null string from
            // TextFromAnnotation appends nothing.
            var annots = PdfObject.Dereference(PdfObject.GetValue("/Annots")) as List<Object>;
            if (annots != null)
            {
                foreach (var annot in annots)
                {
                    var annotObject = annot as PdfObject;
                    if (annotObject != null)
                    {
                        pageText.Append(TextFromAnnotation(annotObject.Dictionary));
                    }
                    var annotDic = annot as Dictionary<string, object>;
                    if (annotDic != null)
                    {
                        pageText.Append(TextFromAnnotation(annotDic));
                    }
                }
            }
            return pageText;
        }

        private string TextFromAnnotation(Dictionary<string, object> annot)
        {
            object subtype = null;
            annot.TryGetValue("/Subtype", out subtype);
            var sType = subtype as string;
            if (sType != null && sType == "/Widget")
            {
                return GetTextFromAnnotation(annot);
            }
            return null;
        }

        /// <summary>
        /// Only signature fields (/Sig) with a normal appearance stream contribute. That stream is
        /// parsed as content, with the same object swap as the Do operator. Other widgets give an
        /// empty string, and a missing /AP or /N gives null.
        /// </summary>
        private string GetTextFromAnnotation(Dictionary<string, object> annot)
        {
            StringBuilder sb = new StringBuilder();
            object appearance;
            annot.TryGetValue("/AP", out appearance);
            var apDic = appearance as Dictionary<string, object>;
            if (apDic == null)
            {
                return null;
            }
            apDic.TryGetValue("/N", out appearance);
            var normalAppearance = appearance as PdfObject;
            if (normalAppearance == null)
            {
                return null;
            }

            if (AnnotationHelper.IsWidget(annot))
            {
                var fieldType = AnnotationHelper.GetFieldType(annot);
                if (fieldType == "/Sig")
                {
                    var data = GetContentData(normalAppearance);
                    using (var ms = new MemoryStream(data))
                    using (var br = new BinaryReader(ms, Encoding.Default))
                    {
                        var oldObjRef = PdfObject;
                        var oldPageRef = normalAppearance.PageParentForXObject;
                        this.PdfObject = normalAppearance;
                        normalAppearance.PageParentForXObject = oldObjRef;
                        sb.Append(GetPageText(br));
                        this.PdfObject = oldObjRef;
                        normalAppearance.PageParentForXObject = oldPageRef;
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns true when either argument is null, so a null counts as a match. Otherwise it
        /// compares length and then each byte.
        /// </summary>
        internal bool IsEqualBytes(byte[] bytes1, byte[] bytes2)
        {
            if (bytes1 == null || bytes2 == null)
            {
                return true;
            }
            if (bytes1.Length != bytes2.Length)
            {
                return false;
            }
            for (var i = 0; i < bytes1.Length; i++)
            {
                if (bytes1[i] != bytes2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Called right after BI. Key/value pairs are read until a token that does not start with
        /// '/', which ends the image dictionary. Both full and abbreviated keys are accepted, such
        /// as /Width or /W and /Filter or /F.
        /// </summary>
        public PdfObject ReadInlineImage(BinaryReader br)
        {
            var imgDictionary = new Dictionary<string, object>();
            object value;
            string op;
            while (true)
            {
                op = Parser.GetToken(br);

                if (!op.StartsWith("/"))
                {
                    break;
                }

                value = Parser.GetObject(br);

                imgDictionary[op] = value;

            }

            byte[] data = null;

            // With neither /Filter nor /F, the data is raw and its length must be computed.
            // Otherwise value now holds the filter name or filter array.
            if (!(imgDictionary.TryGetValue("/Filter", out value) || imgDictionary.TryGetValue("/F", out value)))
            {
                if (!imgDictionary.TryGetValue("/Width", out value))
                {
                    imgDictionary.TryGetValue("/W", out value);
                }
                var Width = int.Parse((string)value);

                if (!imgDictionary.TryGetValue("/Height", out value))
                {
                    imgDictionary.TryGetValue("/H", out value);
                }

                var Height = int.Parse((string)value);

                var BitsPerComponent = 8;
                if (imgDictionary.TryGetValue("/BitsPerComponent", out value) || imgDictionary.TryGetValue("/BPC", out value))
                {
                    BitsPerComponent = int.Parse((string)value);
                }
                // A color space name ending in RGB counts as 3 components and one ending in CMYK
                // as 4. Anything else counts as 1.
                int components = 1;
                if (imgDictionary.TryGetValue("/ColorSpace", out value) || imgDictionary.TryGetValue("/CS", out value))
                {
                    var colorSpace = (string)value;
                    if (colorSpace.EndsWith("RGB"))
                    {
                        components = 3;
                    }
                    else if (colorSpace.EndsWith("CMYK"))
                    {
                        components = 4;
                    }
                }

                // Rows are padded to whole bytes before multiplying by the component count. Width
                // 10 at 8 bits in RGB gives (80 + 7) / 8 * 3 = 30 bytes per row, so Height 4 needs
                // 120 bytes. Comparing against available / Height rejects sizes beyond the rest of
                // the stream without forming the row-times-height product first.
                var rowLength = ((long)Width * BitsPerComponent + 7) / 8 * components;
                var available = br.BaseStream.Length - br.BaseStream.Position;
                if (Width < 0 || Height < 0 || BitsPerComponent < 0 || (Height > 0 && rowLength > available / Height))
                {
                    PdfParser.Throw("Invalid inline image size");
                }

                data = new byte[rowLength * Height];

                br.BaseStream.Read(data, 0, data.Length);

                // Consumes the token that follows the pixel data.
                Parser.GetToken(br);


            }
            else
            {
                // A single filter name becomes a one-element array so that both forms run through
                // the same loop. Filters are applied in their listed order.
                var filters = value is string ? new string[] { value as string } : (IEnumerable<Object>)value;

                // Encoded data has no declared length, so the bytes up to the EI marker are taken.
                data = Parser.GetBuffer(br, "EI");

                Dictionary<string, object> parms = null;

                if (imgDictionary.TryGetValue("/DecodeParms", out value) || imgDictionary.TryGetValue("/DP", out value))
                {
                    parms = value as Dictionary<string, object>;
                }

                foreach (string filter in filters)
                {
                    switch (filter)
                    {
                        case "/AHx":
                        case "/ASCIIHexDecode":
                            data = PdfObject.ASCIIHexDecode(data);
                            break;

                        case "/RL":
                        case "/RunLengthDecode":
                            data = PdfObject.RunLengthDecode(data);
                            break;

                        case "/Fl":
                        case "/FlateDecode":
                            using (var stream = new MemoryStream(data))
                            using (var reader = new C1ZStreamReader(stream))
                            using (var ms = new MemoryStream())
                            {
                                Util.CopyTo(reader, ms);
                                data = ms.ToArray();
                            }
                            // Predictor post-processing runs only when decode parameters were
                            // given.
                            if (parms != null)
                            {
                                data = PdfObject.DecodePredictor(data, parms);
                            }
                            break;
                        case "/A85":
                        case "/ASCII85Decode":
                            {
                                using (var memoryStream = new MemoryStream(data))
                                {
                                    data = PdfObject.ASCII85Decode(memoryStream);
                                }
                                break;
                            }
                        case "/LZW":
                        case "/LZWDecode":
                            {
                                LZWDecoder lzwd = new LZWDecoder(Parser.ParsingErrorAction);
                                using (var memoryStream = new MemoryStream())
                                {
                                    lzwd.Decode(data, memoryStream);
                                    data = memoryStream.ToArray();
                                    if (parms != null)
                                    {
                                        data = PdfObject.DecodePredictor(data, parms);
                                    }
                                }
                                break;
                            }
                        case "/CCF":
                            data = PdfObject.Decode(filter, parms, data, imgDictionary);
                            break;
                        // DCT data is kept as the encoded bytes. Any filter not listed here
                        // throws.
                        case "/DCT":
                        case "/DCTDecode":
                            break;
                        default:
                            PdfParser.Throw("Unsupported filter in inline image");
                            break;
                    }
                }
            }

            if (data == null)
            {
                return null;
            }

            // The result is a standalone object with -1 identifiers, marked as decrypted and
            // holding the decoded bytes, with /Filter removed from its dictionary.
            var pdfObj = new PdfObject(Parser, -1, -1);
            imgDictionary.Remove("/Filter");
            pdfObj.Decrypted = true;
            pdfObj.Content = imgDictionary;
            pdfObj._streamData = data;

            return pdfObj;

        }

        /// <summary>
        /// Appends the text of one show operator, and a stray ) or ] token is ignored. A byte
        /// string is decoded with the font, and its runs of spaces are collapsed unless
        /// ValidateNeedSplitChars or a Type3 font says to keep them. NUL characters are always
        /// removed in this branch.
        /// </summary>
        private void HandleStringToken(StringBuilder sb, PdfObject fontObject, object args, double tw, double tc)
        {
            if (args is string)
            {
                if (args.ToString().Equals(")") || args.ToString().Equals("]"))
                {
                    return;
                }
            }

            byte[] arg;
            if ((arg = args as byte[]) != null)
            {
                string text = Parser.DecodeString(arg, fontObject);
                if (!ValidateNeedSplitChars(text, tc, tw, fontObject) && !ValidateFont3(fontObject))
                {
                    text = MergeSpaces(text);
                }

                text = text.Replace("\0", "");
                sb.Append(text);

            }
            else
            {
                // For a TJ array, the numeric entries are positioning adjustments in thousandths
                // of text space. ttotal sums them and tsingle keeps the largest magnitude, and
                // literal strings starting with '(' are skipped in this pass.
                var argList = args as List<object>;

                var sb1 = new StringBuilder();

                const int e = 1000;
                const double _c = 0.1;
                double tsingle = 0;
                double ttotal = 0;

                foreach (var s in argList)
                {
                    if (!(s is byte[]) && (s is string))
                    {
                        var str = s as string;
                        if (str.StartsWith("("))
                        {
                            continue;
                        }
                        var tcurrent = double.Parse(str, CultureInfo.InvariantCulture);
                        ttotal += tcurrent;
                        tcurrent = Math.Abs(tcurrent);
                        if (tcurrent > tsingle)
                        {
                            tsingle = tcurrent;
                        }
                    }
                }

                // Either a net shift over 1000 or a single adjustment of at least 0.1 / |Tw| turns
                // on per-chunk space merging. With Tw 0 the divisor is clamped to 0.001, so the
                // threshold is 100 and an entry of -250 qualifies. With Tw 0.5 the threshold is
                // 0.2.
                bool isNeedMergeSpaceWords = Math.Abs(ttotal) > e || (tsingle >= _c * 1 / (Math.Max(0.001, Math.Abs(tw))));

                foreach (var s in argList)
                {
                    if ((arg = s as byte[]) != null)
                    {
                        var temp = "";
                        var chars = Parser.ParseCharObjects(arg, fontObject);
                        for (int i = 0; i < chars.Count; i++)
                        {
                            temp += chars[i].UnicodeString;
                        }
                        if (isNeedMergeSpaceWords)
                        {
                            if (!ValidateNeedSplitChars(temp, tc, tw, fontObject) && !ValidateFont3(fontObject))
                            {
                                temp = MergeSpaces(temp);
                            }
                            sb1.Append(temp);
                        }
                        else
                        {
                            sb1.Append(temp);
                        }
                    }
                    else if (s is string)
                    {
                        var temp = s as string;
                        if (temp.StartsWith("("))
                        {
                            sb1.Append(PdfParser.UnquoteString(temp));
                        }
                    }
                }
                // Type3 text and chunks that were already merged are appended as they are.
                // Otherwise the joined text is collapsed unless spacing must be kept.
                string lastText = default(string);
                if (ValidateFont3(fontObject))
                {
                    lastText = sb1.ToString();
                }
                else if (isNeedMergeSpaceWords)
                {
                    lastText = sb1.ToString();
                }
                else
                {
                    var temp = sb1.ToString();

                    if (ValidateNeedSplitChars(temp, tc, tw, fontObject))
                        lastText = temp;
                    else
                        lastText = MergeSpaces(temp);
                }

                sb.Append(lastText);

            }

        }

        private bool ValidateFont3(PdfObject fontObject)
        {
            return fontObject != null && object.Equals(fontObject.GetValue("/Subtype"), "/Type3");
        }

        /// <summary>
        /// Collapses each run of consecutive space characters to one and keeps every other
        /// character, so "a   b " becomes "a b ". An empty input returns an empty string.
        /// </summary>
        private string MergeSpaces(string str)
        {
            string textAfterFilter = "";
            for (int i = 0; i < str.Length; i++)
            {
                if (textAfterFilter.Length == 0)
                {
                    textAfterFilter += str[i];
                }
                else
                {
                    if (textAfterFilter.Length > 0 && (textAfterFilter[textAfterFilter.Length - 1] != ' ' || str[i] != ' '))
                    {
                        textAfterFilter += str[i];
                    }
                }
            }

            return textAfterFilter;
        }

        /// <summary>
        /// Returns true when spacing must be preserved: |Tc| above 0.01, a nonzero Tc together with
        /// a nonzero Tw, or text containing a character below space or an underscore. For example,
        /// Tc 0.005 with Tw 0 and plain letters gives false, so spaces are merged.
        /// </summary>
        private bool ValidateNeedSplitChars(string str, double tc, double tw, PdfObject fontObject)
        {
            tc = Math.Abs(tc);
            tw = Math.Abs(tw);
            if (tc > 0.01)
            {
                return true;
            }
            if (tc > 0 && tw > 0)
            {
                return true;
            }
            if (str.Any((x => x < ' ' || (x.ToString() == "_"))))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Content may be a single stream object, an array of stream references, or an object whose
        /// content is such an array. Anything else, or a stream with no data and no such array,
        /// yields an empty array.
        /// </summary>
        internal static byte[] GetContentData(object obj)
        {
            var list = obj as List<object>;
            if (list != null)
            {
                return GetContentDataFromList(list);
            }
            var pdfObject = obj as PdfObject;
            if (pdfObject != null)
            {
                var data = pdfObject.GetStreamData();
                if (data != null && data.Length > 0)
                {
                    return data;
                }
                list = pdfObject.Content as List<object>;
                if (list != null)
                {
                    return GetContentDataFromList(list);
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Streams are joined with one space byte between them, so a token at the end of one stream
        /// cannot fuse with the first token of the next. Every entry is cast to PdfObject, so any
        /// other element throws, which GetContent reports and turns into empty content.
        /// </summary>
        static byte[] GetContentDataFromList(List<object> refs)
        {
            var separator = new byte[] { 32 };
            var strm = new MemoryStream();
            foreach (PdfObject reference in refs)
            {
                var data = reference.GetStreamData();
                if (data != null)
                {
                    if (strm.Position > 0)
                    {
                        strm.Write(separator, 0, separator.Length);
                    }
                    strm.Write(data, 0, data.Length);
                }

            }
            return strm.ToArray();
        }
    }
}

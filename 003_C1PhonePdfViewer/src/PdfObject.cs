/*
 * Represents one PDF object and holds the stream filters the viewer can undo. Content is read
 * lazily: the first get asks the parser for the object, but only when the ID is 0 or more, and
 * keeps the raw stream bytes aside; a set replaces the content for objects built in memory.
 * GetStreamData runs the /Filter chain with matching /DecodeParms over those bytes once and caches
 * the result. The typed getters dereference on the way. GetResource searches this object, then the
 * object it was drawn from, then the page tree. The static decoders take whole byte arrays and
 * return new ones, and unknown filters go to PdfParser.Throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using C1.C1Zip;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// One object of the file (or a temporary one, ID -1): its content in the parser's token model
    /// (names, numbers and operators as string, PDF strings as byte[], arrays as List, dictionaries as
    /// Dictionary, references as PdfObject) and, for a stream, its data.
    /// </summary>
    internal class PdfObject
    {
        /// <summary>
        /// Names keep their leading slash, as the parser stores them, so they compare directly with
        /// dictionary keys and name values.
        /// </summary>
        public const string title_true = "true";
        public const string title_Subtype = "/Subtype";
        public const string title_Annots = "/Annots";
        public const string title_Rect = "/Rect";
        public const string title_Dest = "/Dest";
        public const string title_ActionInDictionary = "/A";
        public const string title_AppearInDictionary = "/AP";
        /// <summary>
        /// title_Normal and title_N hold the same name, as do title_Pattern and
        /// title_ColorSpace_Pattern, and title_StrokingAlpha and title_CA; a lookup matches
        /// whichever constant of a pair is used.
        /// </summary>
        public const string title_Normal = "/N";
        public const string title_N = "/N";
        public const string title_Link = "/Link";
        public const string title_Widget = "/Widget";
        public const string title_Square = "/Square";
        public const string title_Circle = "/Circle";
        public const string title_Line = "/Line";
        public const string title_Polygon = "/Polygon";
        public const string title_PolyLine = "/PolyLine";
        public const string title_Highlight = "/Highlight";
        public const string title_Caret = "/Caret";
        public const string title_Text = "/Text";
        public const string title_FreeText = "/FreeText";
        public const string title_ExtGState = "/ExtGState";
        public const string title_StrokingAlpha = "/CA";
        public const string title_NonStrokingAlpha = "/ca";
        public const string title_LineWidth = "/LW";
        public const string title_LineCap = "/LC";
        public const string title_LineJoin = "/LJ";
        public const string title_MiterLimit = "/ML";
        public const string title_Shading = "/Shading";
        public const string title_Pattern = "/Pattern";
        public const string title_PatternType = "/PatternType";
        public const string title_TilingType = "/TilingType";
        public const string title_Matrix = "/Matrix";
        public const string title_BBox = "/BBox";
        public const string title_XObject = "/XObject";
        public const string title_Image = "/Image";
        public const string title_Form = "/Form";
        public const string title_ImageMask = "/ImageMask";
        public const string title_IM = "/IM";
        public const string title_SMask = "/SMask";
        public const string title_ColorSpace = "/ColorSpace";
        public const string title_ColorSpace_Pattern = "/Pattern";
        public const string title_ColorSpace_CalGray = "/CalGray";
        public const string title_ColorSpace_CalRGB = "/CalRGB";
        public const string title_ColorSpace_DeviceRGB = "/DeviceRGB";
        public const string title_ColorSpace_DeviceCMYK = "/DeviceCMYK";
        public const string title_ColorSpace_Lab = "/Lab";
        public const string title_ColorSpace_ICCBased = "/ICCBased";
        public const string title_ColorSpace_Separation = "/Separation";
        public const string title_ColorSpace_DeviceN = "/DeviceN";
        public const string title_BaseFont = "/BaseFont";
        public const string title_FontMatrix = "/FontMatrix";
        public const string title_Type3 = "/Type3";
        public const string title_FT_Tx = "/Tx";
        public const string title_FT_Ch = "/Ch";
        public const string title_FT_Btn = "/Btn";
        public const string title_FT_Sig = "/Sig";
        public const string title_Ff = "/Ff";
        public const string title_FF_I = "/I";
        public const string title_FF_Opt = "/Opt";
        public const string title_FF_V = "/V";
        public const string title_AS = "/AS";
        public const string title_MK = "/MK";
        public const string title_CA = "/CA";
        public const string title_BC = "/BC";
        public const string title_BG = "/BG";
        public const string title_DA = "/DA";
        public const string title_C = "/C";

        /// <summary>
        /// _content is only meaningful once _contentRead is set. _rawStreamData is the
        /// still-encoded stream body, filled by the same parser call that reads the content.
        /// </summary>
        private object _content;
        private bool _contentRead;
        private byte[] _rawStreamData;

        /// <summary>
        /// The decoded stream data (set directly for inline images).
        /// </summary>
        internal byte[] _streamData;

        public PdfObject(PdfParser parser, int id, int generation)
        {
            Parser = parser;
            ID = id;
            Generation = generation;
        }

        public PdfParser Parser { get; private set; }

        public int ID { get; private set; }

        public int Generation { get; private set; }

        /// <summary>
        /// Set when the data needs no more decrypting (the file reader hands out decrypted data).
        /// </summary>
        public bool Decrypted { get; set; }

        /// <summary>
        /// The object whose resources this form or pattern falls back on.
        /// </summary>
        public PdfObject PageParentForXObject { get; set; }

        /// <summary>
        /// The decoded image of an image XObject, once built.
        /// </summary>
        public ImageSource ImageSource { get; set; }

        public object Content
        {
            get
            {
                if (!_contentRead)
                {
                    _contentRead = true;
                    // Because the flag is set before the read, a nested request for this object
                    // during its own read gets null instead of recursing, and a read that throws
                    // is not tried again. Objects with a negative ID are never read from the file.
                    if (Parser != null && ID >= 0)
                    {
                        _content = Parser.ReadObject(this, out _rawStreamData);
                    }
                }
                return _content;
            }
            set
            {
                // Setting the content marks it as read, so the parser is not asked afterwards and
                // no raw stream data gets attached.
                _contentRead = true;
                _content = value;
            }
        }

        public Dictionary<string, object> Dictionary
        {
            // Null when the content is not a dictionary, for example an array, a number or null.
            get { return Content as Dictionary<string, object>; }
        }

        public object GetValue(string key)
        {
            // Values come back as stored. GetPdfObject returns a reference as it is, while
            // GetList, GetDictionary and GetString dereference it first, so a direct value and a
            // referenced one read alike.
            var dic = Dictionary;
            object value;
            if (dic != null && dic.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        public PdfObject GetPdfObject(string key)
        {
            // A value written inline instead of by reference gives null here.
            return GetValue(key) as PdfObject;
        }

        public List<object> GetList(string key)
        {
            return Dereference(GetValue(key)) as List<object>;
        }

        public Dictionary<string, object> GetDictionary(string key)
        {
            return Dereference(GetValue(key)) as Dictionary<string, object>;
        }

        public string GetString(string key)
        {
            return Dereference(GetValue(key)) as string;
        }

        /// <summary>
        /// The named resource dictionary (e.g. /Font) of this object, else of the object it was drawn
        /// from, else of its parent in the page tree.
        /// </summary>
        public Dictionary<string, object> GetResource(string key)
        {
            var resources = GetDictionary("/Resources");
            // /Resources may itself be a reference, which GetDictionary resolves; the named entry
            // inside it is dereferenced too.
            var result = resources == null ? null : Dereference(resources.TryGetValue(key, out var value) ? value : null) as Dictionary<string, object>;
            if (result == null && PageParentForXObject != null)
            {
                result = PageParentForXObject.GetResource(key);
            }
            // The page tree is climbed only when this object has no /Resources at all. Example: a
            // page whose /Resources lacks /Font does not look at its /Pages parent, only at the
            // object it was drawn from.
            if (result == null && resources == null && GetPdfObject("/Parent") != null)
            {
                result = GetPdfObject("/Parent").GetResource(key);
            }
            return result;
        }

        /// <summary>
        /// The stream's data with its filters undone; null if this is no stream.
        /// </summary>
        public byte[] GetStreamData()
        {
            // Inline images, and any earlier call, find the decoded data here.
            if (_streamData != null)
            {
                return _streamData;
            }
            // Reading Content first matters: on first use it is what fills _rawStreamData.
            var dic = Content as Dictionary<string, object>;
            // Nothing to decode when the object is not a dictionary or had no stream body.
            if (_rawStreamData == null || dic == null)
            {
                return null;
            }

            object filter = Dereference(GetValue("/Filter"));
            object parms = Dereference(GetValue("/DecodeParms"));
            // A single filter name becomes a one-item list and a missing filter an empty one, so
            // unfiltered data passes through unchanged.
            var filters = filter as List<object> ?? (filter == null ? new List<object>() : new List<object> { filter });
            byte[] data = _rawStreamData;
            for (int i = 0; i < filters.Count; i++)
            {
                // /DecodeParms is either one dictionary for a single filter or an array with one
                // entry per filter, paired by index. A null entry gives null parameters.
                var p = Dereference(parms is List<object> ? ((List<object>)parms)[i] : parms) as Dictionary<string, object>;
                // Filters run in the listed order, each on the previous output. Example:
                // [/ASCII85Decode /FlateDecode] decodes ASCII85 first and then inflates.
                data = Decode((string)filters[i], p, data, dic);
            }
            _streamData = data;
            return data;
        }

        /// <summary>
        /// Drops the stream data and content once an image has been built from them.
        /// </summary>
        public void ClearContent()
        {
            // Content is kept, but with both arrays gone a later GetStreamData returns null.
            _streamData = null;
            _rawStreamData = null;
        }

        public static object Dereference(object obj)
        {
            var pdfObject = obj as PdfObject;
            // Follows one level only: if a reference's content is itself a PdfObject, that one is
            // not followed.
            return pdfObject == null ? obj : pdfObject.Content;
        }

        public static Matrix AsMatrix(object obj)
        {
            var list = Dereference(obj) as List<object>;
            // Fewer than six numbers gives the identity. Example: [2 0 0 2 10 20] scales by 2 and
            // moves by (10, 20).
            if (list == null || list.Count < 6)
            {
                return Matrix.Identity;
            }
            return new Matrix(Util.ParseDouble(list[0]), Util.ParseDouble(list[1]), Util.ParseDouble(list[2]),
                Util.ParseDouble(list[3]), Util.ParseDouble(list[4]), Util.ParseDouble(list[5]));
        }

        /// <summary>
        /// Undoes one filter. DCT (JPEG) data is passed on as it is, for the image decoder.
        /// </summary>
        public static byte[] Decode(string filter, Dictionary<string, object> parms, byte[] data, Dictionary<string, object> imgDict)
        {
            switch (filter)
            {
                case "/AHx":
                case "/ASCIIHexDecode":
                    return ASCIIHexDecode(data);
                case "/RL":
                case "/RunLengthDecode":
                    return RunLengthDecode(data);
                case "/A85":
                case "/ASCII85Decode":
                    // ASCII85 reads from a stream byte by byte and stops at the '~' of the end
                    // marker.
                    using (var ms = new MemoryStream(data))
                    {
                        return ASCII85Decode(ms);
                    }
                case "/Fl":
                case "/FlateDecode":
                    using (var stream = new MemoryStream(data))
                    using (var reader = new C1ZStreamReader(stream))
                    using (var ms = new MemoryStream())
                    {
                        // The inflated size is not known in advance, so the whole stream is copied
                        // to memory before any predictor runs.
                        Util.CopyTo(reader, ms);
                        data = ms.ToArray();
                    }
                    // Predictors are applied only after Flate and LZW; parameters given with other
                    // filters are not read.
                    return parms != null ? DecodePredictor(data, parms) : data;
                case "/LZW":
                case "/LZWDecode":
                    using (var ms = new MemoryStream())
                    {
                        // No error action is passed, so an invalid code just ends the output early
                        // with no report.
                        new LZWDecoder(null).Decode(data, ms);
                        data = ms.ToArray();
                    }
                    return parms != null ? DecodePredictor(data, parms) : data;
                case "/DCT":
                case "/DCTDecode":
                    // DCT data stays compressed; PdfImageDecoder hands it to the JPEG decoder.
                    return data;
                default:
                    PdfParser.Throw("Unsupported filter " + filter);
                    return null;
            }
        }

        public static byte[] ASCIIHexDecode(byte[] data)
        {
            var result = new MemoryStream();
            int high = -1;
            foreach (byte b in data)
            {
                // '>' ends the data, and whitespace or any other byte that is not a hex digit is
                // skipped.
                if (b == '>')
                {
                    break;
                }
                int digit = b >= '0' && b <= '9' ? b - '0' : b >= 'a' && b <= 'f' ? b - 'a' + 10 : b >= 'A' && b <= 'F' ? b - 'A' + 10 : -1;
                if (digit < 0)
                {
                    continue;
                }
                if (high < 0)
                {
                    high = digit;
                }
                else
                {
                    result.WriteByte((byte)(high * 16 + digit));
                    high = -1;
                }
            }
            // An odd last digit is taken as a high nibble followed by 0. Example: "4A3>" gives
            // 0x4A 0x30.
            if (high >= 0)
            {
                result.WriteByte((byte)(high * 16));
            }
            return result.ToArray();
        }

        public static byte[] RunLengthDecode(byte[] data)
        {
            var result = new MemoryStream();
            int i = 0;
            // A length byte of 128 ends the data. Values 0 to 127 copy the next length + 1 bytes
            // as they are; 129 to 255 repeat the next byte 257 - length times. Example: 0x02 "abc"
            // gives abc, and 0xFE "x" gives xxx.
            while (i < data.Length && data[i] != 128)
            {
                int length = data[i++];
                if (length < 128)
                {
                    // A literal run longer than the remaining data is cut at the end of the data.
                    result.Write(data, i, Math.Min(length + 1, data.Length - i));
                    i += length + 1;
                }
                else if (i < data.Length)
                {
                    for (int j = 0; j < 257 - length; j++)
                    {
                        result.WriteByte(data[i]);
                    }
                    i++;
                }
            }
            return result.ToArray();
        }

        public static byte[] ASCII85Decode(Stream stream)
        {
            var result = new MemoryStream();
            var group = new int[5];
            int count = 0;
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '~')
            {
                // 'z' stands for four zero bytes, and only between groups.
                if (b == 'z' && count == 0)
                {
                    result.Write(new byte[4], 0, 4);
                    continue;
                }
                // Whitespace and any byte outside '!'..'u' are skipped.
                if (b < '!' || b > 'u')
                {
                    continue;
                }
                group[count++] = b - '!';
                if (count == 5)
                {
                    WriteA85Group(result, group, 4);
                    count = 0;
                }
            }
            // A final group of n characters (2 to 4) is padded with 'u' (digit 84) and gives n - 1
            // bytes; a lone leftover character adds nothing.
            if (count > 1)
            {
                for (int i = count; i < 5; i++)
                {
                    group[i] = 84;
                }
                WriteA85Group(result, group, count - 1);
            }
            return result.ToArray();
        }

        private static void WriteA85Group(Stream output, int[] group, int bytes)
        {
            // The five digits form a base-85 number, written as big-endian bytes; a full group
            // gives 4 bytes. Example: "!!!!!" gives four zero bytes.
            uint value = 0;
            foreach (int digit in group)
            {
                value = value * 85 + (uint)digit;
            }
            for (int i = 0; i < bytes; i++)
            {
                output.WriteByte((byte)(value >> (24 - 8 * i)));
            }
        }

        /// <summary>
        /// Undoes a TIFF (2) or PNG (10 and up) predictor.
        /// </summary>
        public static byte[] DecodePredictor(byte[] data, Dictionary<string, object> parms)
        {
            object value;
            // No predictor or 1 means no prediction, 2 is TIFF, and any higher value takes the PNG
            // path, which reads the filter type from each row.
            int predictor = parms.TryGetValue("/Predictor", out value) ? (int)Util.ParseDouble(value) : 1;
            if (predictor < 2)
            {
                return data;
            }
            int colors = parms.TryGetValue("/Colors", out value) ? (int)Util.ParseDouble(value) : 1;
            int bpc = parms.TryGetValue("/BitsPerComponent", out value) ? (int)Util.ParseDouble(value) : 8;
            int columns = parms.TryGetValue("/Columns", out value) ? (int)Util.ParseDouble(value) : 1;
            // bpp is bytes per pixel, at least 1, and is the distance to the left neighbour.
            // Example: Colors 3, 8 bits and Columns 4 give bpp 3 and 12-byte rows.
            int bpp = Math.Max(1, colors * bpc / 8);
            int rowLength = (colors * bpc * columns + 7) / 8;
            var result = new MemoryStream();
            var prior = new byte[rowLength];
            var row = new byte[rowLength];

            if (predictor == 2)
            {
                // TIFF rows have no type byte: each byte adds the byte one pixel to its left. A
                // trailing partial row is dropped.
                for (int pos = 0; pos + rowLength <= data.Length; pos += rowLength)
                {
                    Array.Copy(data, pos, row, 0, rowLength);
                    for (int i = bpp; i < rowLength; i++)
                    {
                        row[i] = (byte)(row[i] + row[i - bpp]);
                    }
                    result.Write(row, 0, rowLength);
                }
                return result.ToArray();
            }

            // Each PNG row starts with a filter type byte. For the first row, "up" comes from the
            // zeroed prior row. A trailing partial row is dropped.
            for (int pos = 0; pos + 1 + rowLength <= data.Length; pos += rowLength + 1)
            {
                int type = data[pos];
                Array.Copy(data, pos + 1, row, 0, rowLength);
                for (int i = 0; i < rowLength; i++)
                {
                    int left = i >= bpp ? row[i - bpp] : 0;
                    int up = prior[i];
                    int upLeft = i >= bpp ? prior[i - bpp] : 0;
                    // Type 0 and unknown types leave the row as it is.
                    switch (type)
                    {
                        case 1:
                            row[i] = (byte)(row[i] + left);
                            break;
                        case 2:
                            row[i] = (byte)(row[i] + up);
                            break;
                        case 3:
                            row[i] = (byte)(row[i] + (left + up) / 2);
                            break;
                        case 4:
                            // Paeth: adds whichever of left, up and up-left is nearest to left +
                            // up - upLeft, with ties going to left, then up. Example: left 10, up
                            // 20, upLeft 15 give p 15, pa 5, pb 5 and pc 0, so upLeft is added.
                            int p = left + up - upLeft;
                            int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                            row[i] = (byte)(row[i] + (pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft));
                            break;
                    }
                }
                result.Write(row, 0, rowLength);
                // Swapping the buffers makes the decoded row the next row's prior without a copy;
                // its bytes are already in result.
                var t = prior;
                prior = row;
                row = t;
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// Base of the classes that stand for one PdfObject (pages, outline items).
    /// </summary>
    internal class PdfObjectWrapper
    {
        public PdfObject PdfObject { get; set; }

        public PdfParser Parser
        {
            // Null when no object is attached.
            get { return PdfObject == null ? null : PdfObject.Parser; }
        }
    }
}

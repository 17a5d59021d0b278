/*
 * Turns a font dictionary into what text layout needs. Load reads it once: for a Type0 font it
 * chooses two-byte codes and CID widths, otherwise the encoding and simple widths, then lays any
 * ToUnicode CMap over the result, whose entries replace earlier ones for the same code. ToUnicode
 * and GetWidth then answer per code from the two maps, falling back to Latin-1 or UTF-32 text and
 * to the default width. FontWidths ties a font to the CharObject entries a page has shown so
 * widths can be found by character; CharObject holds one code with its text, width and space flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// What the parser has read of one font: how many bytes a character code takes, which text each
    /// code stands for (ToUnicode CMap, else the encoding and its /Differences), the glyph widths in
    /// 1/1000 of the font size, and the widths cache the page element fills.
    /// </summary>
    internal class FontObject
    {
        /// <summary>
        /// Shared instance; until Load is called on it, it uses one-byte codes, Latin-1 text and
        /// width 0 for every code.
        /// </summary>
        internal static readonly FontObject Default = new FontObject();

        /// <summary>
        /// Code page 1252 needs the code-pages provider, as .NET Core does not build that encoding
        /// in; here it is read only for bytes 0x80-0x9F of a /WinAnsiEncoding font.
        /// </summary>
        private static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252);

        /// <summary>
        /// Makes Load run once per instance, so a font used by many text runs is parsed only the
        /// first time.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Text for each character code, filled from the encoding and /Differences and then from
        /// the ToUnicode CMap; later writes win.
        /// </summary>
        private readonly Dictionary<int, string> _unicode = new Dictionary<int, string>();
        /// <summary>
        /// Width per code in 1/1000 of the font size. Codes not listed take _defaultWidth, which
        /// stays 0 for a simple font without /MissingWidth.
        /// </summary>
        private readonly Dictionary<int, double> _widths = new Dictionary<int, double>();
        private double _defaultWidth;

        public FontObject()
        {
            CodeLength = 1;
        }

        /// <summary>
        /// Bytes per character code: 1 for simple fonts, 2 once Load sees /Subtype /Type0.
        /// </summary>
        internal int CodeLength { get; private set; }

        /// <summary>
        /// Set by the code that shows text in this font; FontObject itself does not read it.
        /// </summary>
        internal FontWidths Widths { get; set; }

        internal void Load(PdfObject font)
        {
            if (_loaded)
            {
                return;
            }
            // The flag is set before reading, so a read that throws is not tried again on the next
            // call.
            _loaded = true;

            var descendant = font.GetList("/DescendantFonts");
            if (Equals(font.GetValue(PdfObject.title_Subtype), "/Type0"))
            {
                CodeLength = 2;
                // Only the first descendant font is read. With none, the font keeps two-byte codes
                // but every width is the default of 0.
                var cidFont = descendant != null && descendant.Count > 0 ? descendant[0] as PdfObject : null;
                if (cidFont != null)
                {
                    ReadCidWidths(cidFont);
                }
            }
            else
            {
                ReadEncoding(font);
                ReadSimpleWidths(font);
            }

            var toUnicode = font.GetPdfObject("/ToUnicode");
            // The second GetStreamData call returns the data the first one decoded and cached.
            if (toUnicode != null && toUnicode.GetStreamData() != null)
            {
                ReadCMap(toUnicode.GetStreamData());
            }
        }

        internal string ToUnicode(int code)
        {
            string text;
            if (_unicode.TryGetValue(code, out text))
            {
                return text;
            }
            // Example: an unmapped code 0xE9 in a simple font gives é through Latin-1; in a Type0
            // font the code is taken as a Unicode code point, so 0x4E2D gives 中.
            return CodeLength == 1 ? Encoding.Latin1.GetString(new[] { (byte)code }) : char.ConvertFromUtf32(code);
        }

        internal double GetWidth(int code)
        {
            double width;
            return _widths.TryGetValue(code, out width) ? width : _defaultWidth;
        }

        private void ReadEncoding(PdfObject font)
        {
            var value = PdfObject.Dereference(font.GetValue("/Encoding"));
            var encoding = value as Dictionary<string, object>;
            object differences = null;
            // When /Encoding is a dictionary, its /BaseEncoding name replaces value so the WinAnsi
            // test below sees it; differences is set again by the /Differences lookup further
            // down.
            if (encoding != null && encoding.TryGetValue("/BaseEncoding", out differences))
            {
                value = PdfObject.Dereference(differences);
            }
            if (Equals(value, "/WinAnsiEncoding"))
            {
                // WinAnsi is Latin-1 but for the printable characters at 0x80-0x9F.
                for (int c = 0x80; c < 0xA0; c++)
                {
                    string text = WinAnsi.GetString(new[] { (byte)c });
                    // A byte the code page decodes as '?' is left unmapped, so ToUnicode falls
                    // back to Latin-1 for it.
                    if (text != "?")
                    {
                        _unicode[c] = text;
                    }
                }
            }
            if (encoding == null || !encoding.TryGetValue("/Differences", out differences))
            {
                return;
            }
            // /Differences is a run of numbers and names. A number sets the code for the names
            // after it, and each name maps one code and moves on to the next. Example: [32 /space
            // /exclam 65 /A] maps codes 32, 33 and 65. Names before any number start at code 0.
            int code = 0;
            foreach (var item in (PdfObject.Dereference(differences) as List<object>) ?? new List<object>())
            {
                var name = item as string;
                if (name == null)
                {
                    continue;
                }
                if (!name.StartsWith("/"))
                {
                    code = (int)Util.ParseDouble(name);
                    continue;
                }
                // A name the Adobe Glyph List does not resolve leaves its code unmapped but still
                // moves the code on, so the names after it keep their places.
                var text = GlyphList.AdobeGlyphList.NameToUnicode(name.Substring(1));
                if (text != null)
                {
                    _unicode[code] = text;
                }
                code++;
            }
        }

        private void ReadSimpleWidths(PdfObject font)
        {
            var widths = font.GetList("/Widths");
            if (widths != null)
            {
                // Entry i of /Widths belongs to code /FirstChar + i, and without /FirstChar the
                // list starts at code 0. Example: /FirstChar 32 with [250 333] gives code 32 width
                // 250 and code 33 width 333.
                int first = (int)Util.ParseDouble(PdfObject.Dereference(font.GetValue("/FirstChar")) ?? "0");
                for (int i = 0; i < widths.Count; i++)
                {
                    _widths[first + i] = Util.ParseDouble(PdfObject.Dereference(widths[i]));
                }
                var descriptor = font.GetPdfObject("/FontDescriptor");
                // /MissingWidth covers codes outside the list; with no descriptor or no such entry
                // the default stays 0.
                if (descriptor != null && descriptor.GetValue("/MissingWidth") != null)
                {
                    _defaultWidth = Util.ParseDouble(descriptor.GetValue("/MissingWidth"));
                }
                // With /Widths present, the built-in metrics below are not used, even for codes
                // the list does not cover.
                return;
            }

            // The standard 14 fonts may come without widths: their metrics are built in.
            var baseFont = font.GetString(PdfObject.title_BaseFont);
            // The base font name keeps its leading slash, so Substring(1) strips it before the
            // standard-14 lookup.
            if (baseFont != null && Standard14.IsFontInStandard14(baseFont.Substring(1)))
            {
                // Each code's width is that of the glyph its text is named by.
                var metrics = Standard14.GetAdobeFontMetrics(baseFont.Substring(1)).CharacterMetrics;
                for (int code = 0; code < 256; code++)
                {
                    // Depends on ReadEncoding having run first in Load, so the text already
                    // reflects /Differences and WinAnsi. Only the first code point of the text is
                    // used to find the glyph name.
                    string text = ToUnicode(code);
                    var name = text.Length == 0 ? null : GlyphList.AdobeGlyphList.UnicodeCodePointToName(char.ConvertToUtf32(text, 0));
                    if (name != null && metrics.TryGetValue(name, out var metric))
                    {
                        _widths[code] = metric.Width.X;
                    }
                }
            }
        }

        private void ReadCidWidths(PdfObject cidFont)
        {
            // /DW defaults to 1000 when the CID font has no entry.
            _defaultWidth = cidFont.GetValue("/DW") != null ? Util.ParseDouble(PdfObject.Dereference(cidFont.GetValue("/DW"))) : 1000;
            var w = cidFont.GetList("/W");
            if (w == null)
            {
                return;
            }
            // /W mixes two forms, read in turn: "first [w1 w2 …]" gives widths to consecutive
            // codes from first, and "first last w" gives one width to every code in the range.
            // Example: [1 [500 600] 10 12 400] sets 1 to 500, 2 to 600, and 10, 11 and 12 to 400.
            for (int i = 0; i + 1 < w.Count;)
            {
                int first = (int)Util.ParseDouble(w[i]);
                var list = PdfObject.Dereference(w[i + 1]) as List<object>;
                if (list != null)
                {
                    for (int j = 0; j < list.Count; j++)
                    {
                        _widths[first + j] = Util.ParseDouble(list[j]);
                    }
                    i += 2;
                }
                else if (i + 2 < w.Count)
                {
                    // Range form: codes first through last inclusive all take the same width.
                    int last = (int)Util.ParseDouble(w[i + 1]);
                    double width = Util.ParseDouble(w[i + 2]);
                    for (int code = first; code <= last; code++)
                    {
                        _widths[code] = width;
                    }
                    i += 3;
                }
                else
                {
                    // An entry that fits neither form ends the loop.
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the bfchar and bfrange sections of a ToUnicode CMap.
        /// </summary>
        private void ReadCMap(byte[] data)
        {
            // The whole CMap is split into tokens first, so the sections can be walked by index.
            // Hex strings arrive as byte[] and keywords as strings.
            var tokens = new List<object>();
            using (var br = new BinaryReader(new MemoryStream(data)))
            {
                object token;
                while ((token = PdfParser.ReadToken(br)) != null)
                {
                    tokens.Add(token);
                }
            }
            for (int i = 0; i < tokens.Count; i++)
            {
                if (Equals(tokens[i], "beginbfchar"))
                {
                    // Each bfchar entry is a source code followed by its UTF-16BE text. The loop
                    // stops at endbfchar or when fewer than two tokens remain. Example: <01>
                    // <0041> maps code 1 to A.
                    for (i++; i + 1 < tokens.Count && !Equals(tokens[i], "endbfchar"); i += 2)
                    {
                        _unicode[Code(tokens[i])] = Encoding.BigEndianUnicode.GetString((byte[])tokens[i + 1]);
                    }
                }
                else if (Equals(tokens[i], "beginbfrange"))
                {
                    // Each bfrange entry is first, last, and then either an array with one string
                    // per code or a single string whose last byte is raised by the code's offset
                    // from first.
                    for (i++; i + 2 < tokens.Count && !Equals(tokens[i], "endbfrange"); i += 3)
                    {
                        int first = Code(tokens[i]), last = Code(tokens[i + 1]);
                        var list = tokens[i + 2] as List<object>;
                        for (int code = first; code <= last; code++)
                        {
                            if (list != null)
                            {
                                _unicode[code] = Encoding.BigEndianUnicode.GetString((byte[])list[code - first]);
                            }
                            else
                            {
                                var bytes = (byte[])((byte[])tokens[i + 2]).Clone();
                                // Example: <10> <12> <0041> maps 0x10, 0x11 and 0x12 to A, B and
                                // C. The addition wraps within the last byte and does not carry
                                // into the byte before.
                                bytes[bytes.Length - 1] += (byte)(code - first);
                                _unicode[code] = Encoding.BigEndianUnicode.GetString(bytes);
                            }
                        }
                    }
                }
            }
        }

        private static int Code(object token)
        {
            int code = 0;
            foreach (byte b in (byte[])token)
            {
                // Bytes are joined big-endian: 0x12 0x34 gives 0x1234, and an empty string gives
                // 0.
                code = (code << 8) | b;
            }
            return code;
        }
    }

    /// <summary>
    /// The widths of the characters a page has shown in one font.
    /// </summary>
    internal class FontWidths
    {
        private readonly FontObject _font;

        internal FontWidths(FontObject font)
        {
            _font = font;
            // Filled by the caller. SetWidth only reads the font and writes to the CharObject; it
            // adds nothing to this dictionary.
            DicCharObjects = new Dictionary<int, CharObject>();
        }

        public Dictionary<int, CharObject> DicCharObjects { get; private set; }

        public void SetWidth(CharObject charObject)
        {
            // The width is looked up by the character code, not by its text.
            charObject.Width = _font.GetWidth(charObject.CharID);
        }

        /// <summary>
        /// The width of a shown character, -1 if none was shown.
        /// </summary>
        public double GetWidthbyChar(char c)
        {
            // Linear scan over the shown characters. When two codes share the same text, the first
            // match in dictionary order wins.
            foreach (var item in DicCharObjects.Values)
            {
                if (item.UnicodeString == c.ToString())
                {
                    return item.Width;
                }
            }
            return -1;
        }

        public double GetWidthsbyChars(string chars)
        {
            double width = 0;
            foreach (char c in chars)
            {
                // A character never shown counts as 0 instead of -1. Example: "ab" with a shown at
                // 500 and b never shown gives 500.
                width += Math.Max(0, GetWidthbyChar(c));
            }
            return width;
        }
    }

    /// <summary>
    /// One character code of a shown string, its text and its width in 1/1000 of the font size.
    /// </summary>
    internal class CharObject
    {
        public CharObject(int charID, string unicodeString, bool isSpaceChar)
        {
            CharID = charID;
            UnicodeString = unicodeString;
            // A code is a space if the caller flags it or if its text is exactly one space.
            IsSpaceChar = isSpaceChar || unicodeString == " ";
        }

        public int CharID { get; private set; }

        public string UnicodeString { get; private set; }

        public bool IsSpaceChar { get; private set; }

        public double Width { get; set; }

        public override string ToString()
        {
            return UnicodeString;
        }
    }

    internal abstract class CharIndexbase
    {
        public string UnicodeString { get; set; }
    }

    internal class CharIndex : CharIndexbase
    {
        public char CharCode { get; set; }
    }

    internal class DoubleCharsIndex : CharIndexbase
    {
        public string DoubleChars { get; set; }
    }
}

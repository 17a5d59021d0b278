/*
 * Decompresses LZWDecode data in one pass over the input, writing each decoded string to output as
 * soon as it is known. Bits are taken most significant first. The table holds the 256 single
 * bytes, then two null slots for the clear code (256) and end code (257), then strings built from
 * the previous entry plus the first byte of the current one. An unknown code is reported through
 * the error action, if one was given, and ends decoding; whatever was already written stays in
 * output.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// Undoes the LZWDecode filter (early change 1, codes of 9 to 12 bits).
    /// </summary>
    internal class LZWDecoder
    {
        private readonly Action<object, ParsingErrorEventArgs> _errorAction;

        public LZWDecoder(Action<object, ParsingErrorEventArgs> errorAction)
        {
            _errorAction = errorAction;
        }

        public void Decode(byte[] data, Stream output)
        {
            var table = new List<byte[]>();
            // buffer holds the pending bits, count says how many of its low bits are still unread,
            // and bits is the current code width.
            int bits = 9, buffer = 0, count = 0;
            byte[] previous = null;
            foreach (byte b in data)
            {
                // Upper bits of buffer may be shifted out; only the low count bits matter, and
                // count stays below 20, so they always fit in the int.
                buffer = (buffer << 8) | b;
                count += 8;
                while (count >= bits)
                {
                    int code = (buffer >> (count - bits)) & ((1 << bits) - 1);
                    count -= bits;
                    if (code == 256)
                    {
                        table.Clear();
                        for (int i = 0; i < 256; i++)
                        {
                            table.Add(new[] { (byte)i });
                        }
                        table.Add(null);
                        table.Add(null);
                        bits = 9;
                        // After a clear, the next code starts fresh with no previous string, so no
                        // table entry is added for it.
                        previous = null;
                        continue;
                    }
                    if (code == 257)
                    {
                        return;
                    }
                    // Data without a leading clear code still gets the initial table.
                    if (table.Count == 0)
                    {
                        for (int i = 0; i < 258; i++)
                        {
                            table.Add(i < 256 ? new[] { (byte)i } : null);
                        }
                    }
                    byte[] entry;
                    if (code < table.Count && table[code] != null)
                    {
                        entry = table[code];
                    }
                    else if (code == table.Count && previous != null)
                    {
                        // The one code not yet in the table is the entry about to be added: the
                        // previous string plus its own first byte. Example: previous "ab" with
                        // code equal to table.Count decodes to "aba".
                        entry = Append(previous, previous[0]);
                    }
                    else
                    {
                        if (_errorAction != null)
                        {
                            _errorAction(this, new ParsingErrorEventArgs(new PdfParserException("Invalid LZW code " + code)));
                        }
                        return;
                    }
                    output.Write(entry, 0, entry.Length);
                    // The first code after a clear adds no entry, because there is no previous
                    // string.
                    if (previous != null)
                    {
                        table.Add(Append(previous, entry[0]));
                    }
                    previous = entry;
                    // The width grows one entry early: once the table holds 511 entries, the next
                    // code is read with 10 bits. The width stays at 12 once it gets there.
                    if (table.Count + 1 >= (1 << bits) && bits < 12)
                    {
                        bits++;
                    }
                }
            }
        }

        private static byte[] Append(byte[] data, byte b)
        {
            var result = new byte[data.Length + 1];
            Array.Copy(data, result, data.Length);
            result[data.Length] = b;
            return result;
        }
    }
}

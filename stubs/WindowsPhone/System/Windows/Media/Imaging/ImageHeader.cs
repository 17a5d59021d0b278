// Part of the phone stand-in (no type of the phone): reads a picture's pixel size from its header (JPEG frame,
// PNG IHDR), as the phone's decoder learns it.
using System.IO;

namespace System.Windows.Media.Imaging
{
    internal static class ImageHeader
    {
        internal static (int Width, int Height)? Read(Stream stream)
        {
            var r = new BinaryReader(stream);
            try
            {
                int b0 = r.ReadByte(), b1 = r.ReadByte();
                if (b0 == 0x89 && b1 == 'P')
                {
                    r.ReadBytes(14);
                    return (Big(r.ReadBytes(4)), Big(r.ReadBytes(4)));
                }
                if (b0 != 0xFF || b1 != 0xD8)
                    return null;
                while (true)
                {
                    if (r.ReadByte() != 0xFF)
                        return null;
                    int marker = r.ReadByte();
                    int length = Big(r.ReadBytes(2));
                    // SOF0..SOF15 without DHT (C4), JPG (C8) and DAC (CC): precision, height, width.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        r.ReadByte();
                        int height = Big(r.ReadBytes(2));
                        return (Big(r.ReadBytes(2)), height);
                    }
                    r.ReadBytes(length - 2);
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        static int Big(byte[] b)
        {
            int v = 0;
            foreach (var x in b)
                v = v << 8 | x;
            return v;
        }
    }
}

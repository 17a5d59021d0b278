/*
 * Kinds of color space a color can be read as, plus Unsupported.
 */
namespace C1.Phone.PdfViewer
{
    internal enum ColorSpace
    {
        Gray,
        RGB,
        CMYK,
        Separation,
        DeviceN,
        Pattern,
        Unsupported
    }
}

namespace C1.Phone.PdfViewer
{
    /// <summary>
    /// How the viewer sizes a page: at its own size, or to the viewer's width.
    /// </summary>
    public enum ViewMode
    {
        Normal,
        FitWidth
    }
}

// Stand-in for the text runs of Silverlight for Windows Phone's System.Windows.Documents (Inline, Run) that
// a TextBlock holds. Nothing is drawn.
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
    }

    public abstract class Inline : TextElement { }

    public sealed class Run : Inline
    {
        public string Text { get; set; } = "";
    }

    public sealed class InlineCollection : Collection<Inline> { }
}

// Stand-in for System.Windows.Controls.HyperlinkButton of Silverlight for Windows Phone: a button showing a
// link; a tap raises its Click.
namespace System.Windows.Controls
{
    public class HyperlinkButton : Primitives.ButtonBase { }
}

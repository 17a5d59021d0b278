// Stand-in for System.Windows.Controls.ComboBox of Silverlight for Windows Phone: a selector whose items the
// code fills. Nothing is drawn.
namespace System.Windows.Controls
{
    public class ComboBox : Primitives.Selector { }
}

// Stand-in for the namespaces of Silverlight for Windows Phone that the generated *.g.cs files import
// (System.Windows.Automation, .Automation.Peers, .Automation.Provider, System.Windows.Ink): each holds the one
// type that lets the namespace exist; the app uses none of them. (System.Windows.Documents: Documents/Inlines.cs.)
namespace System.Windows.Automation
{
    public static class AutomationProperties { }
}

namespace System.Windows.Automation.Peers
{
    public abstract class AutomationPeer : DependencyObject { }
}

namespace System.Windows.Automation.Provider
{
    public interface IInvokeProvider { void Invoke(); }
}

namespace System.Windows.Ink
{
    public sealed class Stroke : DependencyObject { }
}

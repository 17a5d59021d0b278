// Stand-in for System.Windows.Deployment of Silverlight for Windows Phone: the app's deployment and its
// UI dispatcher.
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

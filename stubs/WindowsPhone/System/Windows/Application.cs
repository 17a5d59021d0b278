// Stand-in for System.Windows.Application of Silverlight for Windows Phone: the running app (Current), its
// root visual, resources (App.xaml's), lifetime objects (PhoneApplicationService), UnhandledException,
// LoadComponent (the XAML loader, see Markup/XamlLoader.cs), GetResourceStream and Terminate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Resources;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public SilverlightHost Host { get; } = new SilverlightHost();

        /// <summary>Set when the app called Terminate: the device closes it.</summary>
        internal bool Terminated { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Raises UnhandledException; true when a handler handled it.</summary>
        internal bool RaiseUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        public static void LoadComponent(object component, Uri resourceLocator) => XamlLoader.LoadComponent(component, resourceLocator);

        /// <summary>A resource of the app: embedded under its path, else a file of the app's folder; null if none.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var fallback = Current?.GetType().Assembly ?? Reflection.Assembly.GetEntryAssembly();
            string path;
            var assembly = XamlLoader.ResolveAssembly(uriResource.OriginalString, fallback, out path);
            var stream = XamlLoader.OpenResource(assembly, path);
            string file = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? "", path.Replace('\\', '/'));
            if (stream == null && File.Exists(file))
                stream = File.OpenRead(file);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }

        public void Terminate() { Terminated = true; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }

        public Stream Stream { get; }
        public string ContentType { get; }
    }
}

namespace System.Windows.Interop
{
    /// <summary>The phone's screen: 480 x 800.</summary>
    public class SilverlightHost
    {
        public Content Content { get; } = new Content();
    }

    public class Content
    {
        public double ActualWidth => 480;
        public double ActualHeight => 800;
        public int ScaleFactor => 100;
    }
}

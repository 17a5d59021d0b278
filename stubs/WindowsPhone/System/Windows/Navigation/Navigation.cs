// Stand-in for System.Windows.Navigation and System.Windows.Controls.Frame/Page of Silverlight for Windows
// Phone. Navigate("/Page.xaml?x=y") finds the XAML by its path in the app's assembly (or
// "/Asm;component/Page.xaml"), creates its x:Class, keeps a back stack of page instances, and raises
// Navigating (cancelable), OnNavigatingFrom, OnNavigatedFrom, Navigated, OnNavigatedTo, then Loaded. As on
// the phone, Navigate and GoBack only queue the navigation on the UI thread.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; }
        public Uri Uri { get; }
        public NavigationMode NavigationMode { get; internal set; }
        public bool IsNavigationInitiator { get; internal set; } = true;
    }

    public class NavigatingCancelEventArgs : CancelEventArgs
    {
        public NavigatingCancelEventArgs(Uri uri, NavigationMode mode)
        {
            Uri = uri;
            NavigationMode = mode;
        }

        public Uri Uri { get; }
        public NavigationMode NavigationMode { get; }
        /// <summary>
        /// This is always true in this stub, while on the phone it is false for navigations that
        /// can't be cancelled, such as leaving the app. IsNavigationInitiator below is likewise
        /// fixed at true.
        /// </summary>
        public bool IsCancelable => true;
        public bool IsNavigationInitiator => true;
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            Uri = uri;
            Exception = exception;
        }

        public Uri Uri { get; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, object content)
        {
            Source = source;
            Content = content;
        }

        public Uri Source { get; }
        internal object Content { get; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString) { QueryString = queryString; }

        public IDictionary<string, string> QueryString { get; }
    }

    /// <summary>A page's way to its frame.</summary>
    public sealed class NavigationService
    {
        readonly Controls.Frame _frame;

        internal NavigationService(Controls.Frame frame) { _frame = frame; }

        public bool CanGoBack => _frame.CanGoBack;
        public bool CanGoForward => false;
        public Uri CurrentSource => _frame.CurrentSource;
        public Uri Source { get { return _frame.Source; } set { _frame.Navigate(value); } }
        public IEnumerable<JournalEntry> BackStack => _frame.BackStack;

        public event NavigatedEventHandler Navigated { add { _frame.Navigated += value; } remove { _frame.Navigated -= value; } }
        public event NavigatingCancelEventHandler Navigating { add { _frame.Navigating += value; } remove { _frame.Navigating -= value; } }
        public event NavigationFailedEventHandler NavigationFailed { add { _frame.NavigationFailed += value; } remove { _frame.NavigationFailed -= value; } }

        public bool Navigate(Uri source) => _frame.Navigate(source);
        public void GoBack() => _frame.GoBack();
        public void GoForward() { throw new InvalidOperationException("The phone has no forward navigation."); }
        /// <summary>
        /// The body is empty in this stub, so a navigation already queued by Navigate or GoBack
        /// still runs and NavigationStopped is never raised. On the phone, StopLoading stops a
        /// navigation that has not yet been processed.
        /// </summary>
        public void StopLoading() { }
        public JournalEntry RemoveBackEntry() => _frame.RemoveBackEntry();
    }
}

namespace System.Windows.Controls
{
    public class Frame : ContentControl
    {
        readonly List<JournalEntry> _backStack = new List<JournalEntry>();

        public Frame() { NavigationService = new NavigationService(this); }

        internal NavigationService NavigationService { get; }
        /// <summary>
        /// Setting this only stores the value; Go sets it after a navigation completes. In
        /// Silverlight's Frame, setting Source starts a navigation. Here only
        /// NavigationService.Source and Navigate do that.
        /// </summary>
        public Uri Source { get; set; }
        public Uri CurrentSource { get; private set; }
        public bool CanGoBack => _backStack.Count > 0;
        public bool CanGoForward => false;
        public IEnumerable<JournalEntry> BackStack => Enumerable.Reverse(_backStack).ToList();

        public event NavigatedEventHandler Navigated;
        public event NavigatingCancelEventHandler Navigating;
        public event NavigationFailedEventHandler NavigationFailed;
        public event NavigationStoppedEventHandler NavigationStopped;

        public UriMapperBase UriMapper { get; set; }

        public bool Navigate(Uri source)
        {
            if (UriMapper != null)
                source = UriMapper.MapUri(source);
            Dispatcher.BeginInvoke(() => Go(source, NavigationMode.New));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
                throw new InvalidOperationException("The back stack is empty.");
            Dispatcher.BeginInvoke(() => Go(null, NavigationMode.Back));
        }

        public JournalEntry RemoveBackEntry()
        {
            if (_backStack.Count == 0)
                return null;
            var entry = _backStack[_backStack.Count - 1];
            _backStack.RemoveAt(_backStack.Count - 1);
            return entry;
        }

        void Go(Uri uri, NavigationMode mode)
        {
            if (mode == NavigationMode.Back)
            {
                if (!CanGoBack)
                    return;
                uri = _backStack[_backStack.Count - 1].Source;
            }
            var navigating = new NavigatingCancelEventArgs(uri, mode);
            Navigating?.Invoke(this, navigating);
            var old = Content as Page;
            if (!navigating.Cancel)
                old?.OnNavigatingFrom(navigating);
            if (navigating.Cancel)
                return;
            object page;
            if (mode == NavigationMode.Back)
            {
                page = _backStack[_backStack.Count - 1].Content;
                _backStack.RemoveAt(_backStack.Count - 1);
            }
            else
            {
                try
                {
                    page = CreatePage(uri);
                }
                catch (Exception ex)
                {
                    var failed = new NavigationFailedEventArgs(uri, ex is Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex);
                    NavigationFailed?.Invoke(this, failed);
                    if (failed.Handled)
                        return;
                    throw failed.Exception;
                }
            }
            var args = new NavigationEventArgs(page, uri) { NavigationMode = mode };
            old?.OnNavigatedFrom(args);
            if (mode == NavigationMode.New && old != null)
                _backStack.Add(new JournalEntry(CurrentSource, old));
            old?.SetLoaded(false);
            Source = CurrentSource = uri;
            (page as Page)?.Attach(this, uri);
            Content = page;
            Navigated?.Invoke(this, args);
            (page as Page)?.OnNavigatedTo(args);
            Dispatcher.BeginInvoke(() => { if (Content == page) (page as FrameworkElement)?.SetLoaded(true); });
        }

        /// <summary>Creates the x:Class of the XAML the uri names, from the app's assembly.</summary>
        static object CreatePage(Uri uri)
        {
            string path;
            var assembly = XamlLoader.ResolveAssembly(uri.OriginalString, Application.Current.GetType().Assembly, out path);
            string className = XamlLoader.ClassOf(XamlLoader.Read(assembly, path));
            var type = className == null ? null : assembly.GetType(className);
            if (type == null)
                throw new InvalidOperationException($"No page class {className} for {uri}");
            return Activator.CreateInstance(type);
        }
    }

    public delegate void NavigationStoppedEventHandler(object sender, NavigationEventArgs e);

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; private set; }
        public NavigationContext NavigationContext { get; private set; }
        public string Title { get; set; }

        internal void Attach(Frame frame, Uri uri)
        {
            NavigationService = frame.NavigationService;
            var query = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int q = s.IndexOf('?');
            if (q >= 0)
                foreach (var pair in s.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            NavigationContext = new NavigationContext(query);
        }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
    }
}

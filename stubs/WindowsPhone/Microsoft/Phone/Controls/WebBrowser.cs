// Stand-in for Microsoft.Phone.Controls.WebBrowser (and its WebBrowserExtensions): a browser without drawing
// or script. Navigate loads the page over HTTP off the UI thread, follows redirects itself, and raises on the
// UI thread Navigating (cancelable) for each address, Navigated for the page it ends on (with its #fragment),
// or NavigationFailed. Cookies are kept between pages until ClearCookiesAsync.
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : CancelEventArgs
    {
        public NavigatingEventArgs(Uri uri) { Uri = uri; }

        public Uri Uri { get; }
    }

    public class WebBrowser : FrameworkElement
    {
        CookieContainer _cookies = new CookieContainer();

        /// <summary>
        /// This stub ignores IsScriptEnabled because it runs no script, while the phone's
        /// WebBrowser runs page script only when this is true.
        /// </summary>
        public bool IsScriptEnabled { get; set; }
        /// <summary>
        /// Source can only be read here and changes only when a page is loaded, while on the
        /// phone's WebBrowser setting Source also starts a navigation.
        /// </summary>
        public Uri Source { get; private set; }

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public void Navigate(Uri uri)
        {
            var dispatcher = Deployment.Current.Dispatcher;
            Task.Run(async () =>
            {
                try
                {
                    using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = _cookies }))
                    {
                        for (int hops = 0; hops < 20; hops++)
                        {
                            if (!RaiseNavigating(dispatcher, uri)) return;
                            using (var response = await http.GetAsync(uri))
                            {
                                int status = (int)response.StatusCode;
                                if (status >= 300 && status < 400 && response.Headers.Location != null)
                                {
                                    var next = new Uri(uri, response.Headers.Location);
                                    // A redirect without a fragment keeps the one it came from (as browsers do).
                                    uri = next.Fragment == "" && uri.Fragment != "" ? new Uri(next.AbsoluteUri + uri.Fragment) : next;
                                    continue;
                                }
                                if (!response.IsSuccessStatusCode)
                                    throw new WebException("The page answered " + status + " " + response.ReasonPhrase);
                                var loaded = uri;
                                dispatcher.BeginInvoke(() =>
                                {
                                    Source = loaded;
                                    Navigated?.Invoke(this, new NavigationEventArgs(null, loaded));
                                });
                                return;
                            }
                        }
                        throw new WebException("Too many redirects");
                    }
                }
                catch (Exception ex)
                {
                    var failed = uri;
                    dispatcher.BeginInvoke(() => NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(failed, ex)));
                }
            });
        }

        bool RaiseNavigating(System.Windows.Threading.Dispatcher dispatcher, Uri uri)
        {
            var args = new NavigatingEventArgs(uri);
            var done = new TaskCompletionSource<bool>();
            dispatcher.BeginInvoke(() =>
            {
                try { Navigating?.Invoke(this, args); }
                finally { done.SetResult(!args.Cancel); }
            });
            return done.Task.Result;
        }

        internal void ClearCookies() { _cookies = new CookieContainer(); }
    }

    public static class WebBrowserExtensions
    {
        public static Task ClearCookiesAsync(this WebBrowser browser)
        {
            browser.ClearCookies();
            return Task.CompletedTask;
        }

        /// <summary>The stand-in keeps no cache.</summary>
        public static Task ClearInternetCacheAsync(this WebBrowser browser)
        {
            return Task.CompletedTask;
        }
    }
}

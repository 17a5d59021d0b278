/*
 * Shows a sign-in page in a full-screen WebBrowser inside a Popup over the current page. It
 * reports, through a TaskCompletionSource, the first address that begins with the callback.
 * Authorize stores the callback and builds the UI on the dispatcher. ShowLoginPage hides the
 * page's application bar and hooks the back key and frame navigation. ClosePopup undoes those
 * hooks and completes the task, with null when the person backs out, the frame navigates or the
 * page fails.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Navigation;

/// <summary>
/// The sign-in page in a popup WebBrowser over the current page, as the other clients show it. One file,
/// compiled into the Box and the Copy clients.
/// </summary>
internal class BrowserSignIn
{
    readonly string _authText;
    /// <summary>
    /// Only ClosePopup completes this. TrySetResult lets any event that arrives after closing do
    /// nothing.
    /// </summary>
    TaskCompletionSource<string> _loginUICompl;
    PhoneApplicationFrame rootVisual;
    PhoneApplicationPage rootPage;
    IApplicationBar appbar;
    Popup popup;
    Grid _shadowBorder;
    /// <summary>
    /// Stays true until the first Navigated event, which hides the loading layer.
    /// </summary>
    bool _isFirst;
    string _callback;

    /// <param name="authText">What the page shows while the sign-in page loads.</param>
    public BrowserSignIn(string authText)
    {
        _authText = authText;
    }

    /// <summary>
    /// Opens url in the browser and gives the address of the callback it lands on, or null when
    /// the person leaves the page or the page fails.
    /// </summary>
    public Task<string> Authorize(string url, string callback)
    {
        _loginUICompl = new TaskCompletionSource<string>();
        _callback = callback;
        // UI elements must be built on the dispatcher thread, while Authorize is called from a
        // pool thread by the client.
        Deployment.Current.Dispatcher.BeginInvoke(() =>
        {
            _isFirst = true;
            ShowLoginPage(url);
        });
        return _loginUICompl.Task;
    }

    void ShowLoginPage(string url)
    {
        rootVisual = Application.Current.RootVisual as PhoneApplicationFrame;
        rootVisual.Navigating += rootVisual_Navigating;
        rootPage = rootVisual.Content as PhoneApplicationPage;
        if (rootPage != null)
        {
            appbar = rootPage.ApplicationBar;
            // The app bar is removed while the popup covers the page and restored in ClosePopup.
            rootPage.ApplicationBar = null;
            rootPage.BackKeyPress += rootPage_BackKeyPress;
        }
        var grid = new Grid();
        var wb = new WebBrowser();
        wb.IsScriptEnabled = true;
        wb.Navigated += wb_Navigated;
        wb.NavigationFailed += wb_NavigationFailed;
        wb.Height = Application.Current.RootVisual.RenderSize.Height;
        wb.Width = Application.Current.RootVisual.RenderSize.Width;
        // Cookies and cache are cleared so that the sign-in does not resume an earlier session.
        WebBrowserExtensions.ClearCookiesAsync(wb);
        WebBrowserExtensions.ClearInternetCacheAsync(wb);
        grid.Children.Add(wb);

        _shadowBorder = new Grid();
        _shadowBorder.Children.Add(new Border { Background = new SolidColorBrush(Colors.Black), Opacity = 0.8 });
        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = _authText, FontSize = 25, Foreground = new SolidColorBrush(Colors.White) });
        sp.Children.Add(new ProgressBar { IsIndeterminate = true });
        _shadowBorder.Children.Add(sp);
        grid.Children.Add(_shadowBorder);

        popup = new Popup();
        // The 15-pixel offset leaves the top strip of the screen uncovered, and the height shrinks
        // by the same amount.
        popup.VerticalOffset = 15;
        popup.Height = Application.Current.RootVisual.RenderSize.Height - 15;
        popup.Child = grid;
        popup.IsOpen = true;
        wb.Navigate(new Uri(url, UriKind.Absolute));
    }

    void ClosePopup(string result)
    {
        rootVisual.Navigating -= rootVisual_Navigating;
        if (rootPage != null)
        {
            rootPage.BackKeyPress -= rootPage_BackKeyPress;
            rootPage.ApplicationBar = appbar;
        }
        if (popup != null)
        {
            popup.IsOpen = false;
            popup = null;
        }
        _loginUICompl.TrySetResult(result);
    }

    void wb_Navigated(object sender, NavigationEventArgs e)
    {
        if (_isFirst)
        {
            _isFirst = false;
            _shadowBorder.Visibility = Visibility.Collapsed;
        }
        // The prefix match ignores case, so the callback with any query string counts. The full
        // address, query included, becomes the result that LoginAsync parses.
        if (e.Uri.AbsoluteUri.StartsWith(_callback, StringComparison.OrdinalIgnoreCase))
            ClosePopup(e.Uri.AbsoluteUri);
    }

    void wb_NavigationFailed(object sender, NavigationFailedEventArgs e)
    {
        ClosePopup(null);
    }

    void rootVisual_Navigating(object sender, NavigatingCancelEventArgs e)
    {
        ClosePopup(null);
        // Cancelling keeps the app on its current page, and the sign-in ends with null.
        e.Cancel = true;
    }

    void rootPage_BackKeyPress(object sender, CancelEventArgs e)
    {
        ClosePopup(null);
        e.Cancel = true;
    }
}

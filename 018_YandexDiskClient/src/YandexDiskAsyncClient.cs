/*
 * Wraps the Yandex Disk WebDAV service and its OAuth login for a Windows Phone app, and returns
 * each operation as a Task that completes through a TaskCompletionSource. Login runs on the UI
 * thread. A popup with a WebBrowser opens the authorize page, and the browser, navigation and
 * back-key handlers settle _loginUICompl; LoginAsync then stores the token in isolated storage
 * under two keys. Every WebDAV call sets an "OAuth <token>" header from UserToken, so a token must
 * first be loaded by the constructor or by LoginAsync. The public operations replace the shared
 * _cancelProcess field, which CancelProcess cancels, and folder listings can go through an
 * HttpCacheManager.
 */
using HTTPCacher;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using YandexDiskClient.Classes;
using YandexDiskClient.EventArgs;
using System.Linq;


namespace YandexDiskClient
{
    public class YandexDiskAsyncClient
    {
        #region Consts
        /// <summary>
        /// Key under which SaveToIsolatedStorage keeps the token object. IsAccountConnected checks
        /// only whether it is present, and Unlink removes it together with the plain-string key
        /// kept for older clients.
        /// </summary>
        const string IsoSettingsName = "ZenveVel.YandexDisk.UserToken";
        #endregion

        #region Props
        /// <summary>
        /// Sent as client_id in the authorize URL.
        /// </summary>
        string _appId;
        string _appPass;
        /// <summary>
        /// Null until the constructor loads a stored token or LoginAsync succeeds. Every request
        /// reads its Token for the Authorization header, and Logout sets it back to null.
        /// </summary>
        public YandexDiskUserToken UserToken;
        /// <summary>
        /// Replaced by each public operation, so it holds the source of the most recent call;
        /// CancelProcess cancels whatever it holds at that moment.
        /// </summary>
        CancellationTokenSource _cancelProcess;
        /// <summary>
        /// Settled by whichever of wb_Navigated, wb_NavigationFailed, rootVisual_Navigating or
        /// rootPage_BackKeyPress runs first. Its bool tells LoginAsync whether _new_token holds a
        /// token.
        /// </summary>
        TaskCompletionSource<bool> _loginUICompl;
        /// <summary>
        /// Set before the popup opens so the first Navigated event can hide the loading overlay;
        /// later navigations leave the overlay collapsed.
        /// </summary>
        bool _isFirst;
        /// <summary>
        /// Frame, page and app bar are captured when the popup opens; ClosePopup uses them to
        /// detach the handlers and put the app bar back.
        /// </summary>
        PhoneApplicationFrame rootVisual;
        PhoneApplicationPage rootPage;
        IApplicationBar appbar;
        Popup popup;
        /// <summary>
        /// Dark overlay with a progress bar that covers the browser until its first page has
        /// loaded.
        /// </summary>
        Grid _shadowBorder;
        /// <summary>
        /// Filled from the redirect fragment by wb_Navigated and turned into UserToken by
        /// LoginAsync.
        /// </summary>
        string _new_token;
        /// <summary>
        /// Caption shown above the progress bar while the login page loads.
        /// </summary>
        string _authText;
        /// <summary>
        /// Created only when caching is enabled; GetItemsAsync touches it only when _UseCache is
        /// true.
        /// </summary>
        HttpCacheManager manager;
        bool _UseCache = true;
        #endregion

        #region Init
        /// <summary>
        /// With useDefaultToken, a token saved by an earlier login is loaded. The 'as' cast leaves
        /// UserToken null if the stored value has another type. The cache name prefixes cacheID
        /// with "yandex-", so "main" gives "yandex-main".
        /// </summary>
        public YandexDiskAsyncClient(string appId, string appPass, bool useDefaultToken, string authText,string cacheID, bool UseCache = true)
        {
            _authText = authText;
            _appId = appId;
            _appPass = appPass;
            _UseCache = UseCache;
            if (UseCache)
            {
                manager = new HttpCacheManager("yandex-" + cacheID);
            }
            if (useDefaultToken && IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
            {
                // Available user token
                UserToken = IsolatedStorageSettings.ApplicationSettings[IsoSettingsName] as YandexDiskUserToken;
            }

        }
        #endregion

        #region Public
        /// <summary>
        /// Dispatcher of the UI thread. autorizeApp posts through it so that the popup, the browser
        /// and the page events are used on that thread.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get
            {
                return Deployment.Current.Dispatcher;
            }
        }
        /// <summary>
        /// Process OAuth authoriziation
        /// </summary>
        public Task<DefaultOperationArgs> LoginAsync()
        {
            // Result Task
            var loginCompl = new TaskCompletionSource<DefaultOperationArgs>();

            // The caller gets loginCompl.Task, not the started Task. The async lambda ends its
            // outer Task at the first await, and the result arrives only when loginCompl is set.
            // autorizeApp shows the browser popup and waits for a UI handler to settle
            // _loginUICompl; a true result then becomes UserToken and is saved.
            _cancelProcess = new CancellationTokenSource();

            // run task
            Task task = new Task(async () =>
                {
                    // Starts as Error with an empty message. Every path below sets Result before
                    // loginCompl is set, so the caller gets a result and never a faulted task.
                    DefaultOperationArgs result = new DefaultOperationArgs(OperationResult.Error, "");
                    try
                    {
                        // Get new token
                        bool autorizeResult = await autorizeApp();

                        // False covers denial, a redirect without a token, a failed page load,
                        // leaving the page and pressing Back; each of them maps to
                        // RequestAccessTokenDenied.
                        if (autorizeResult == true)
                        {
                            // Authorized
                            UserToken = new YandexDiskUserToken(_new_token);

                            // save to isolated storage
                            SaveToIsolatedStorage();

                            result.Result = OperationResult.Done;
                        }
                        else
                        {
                            // Denied, Cancelled or Timeout
                            result.Result = OperationResult.RequestAccessTokenDenied;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception, including one raised while saving the token, reports
                        // Error with its message.
                        result.Result = OperationResult.Error;
                        result.Error = ex.Message;
                    }

                    // return result
                    loginCompl.SetResult(result);

                }, _cancelProcess.Token);
            task.Start();
            // return task instance
            return loginCompl.Task;
        }

        /// <summary>
        /// Save Token and UserName to Application Isolated Storage
        /// </summary>
        void SaveToIsolatedStorage()
        {
            // Save client object
            IsolatedStorageSettings.ApplicationSettings[YandexDiskAsyncClient.IsoSettingsName] = UserToken;

            // Save for old client's versions compatiblilty
            IsolatedStorageSettings.ApplicationSettings["ZenveVel.YandexDisk.UserToken.Token"] = UserToken.Token;
            // Save persists both entries immediately.
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Start Application autorization
        /// </summary>
        Task<bool> autorizeApp()
        {
            // A new completion source for each attempt. The handlers read the field, so a login
            // started before the previous one ends points them at the new source.
            _loginUICompl = new TaskCompletionSource<bool>();
            CancellationTokenSource cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {
                    // The background task only posts to the UI thread, where the popup and browser
                    // have to be created. The returned task stays pending until a UI handler sets
                    // _loginUICompl.
                    Dispatcher.BeginInvoke(() =>
                        {
                            // Set on the UI thread before the browser exists, so the first
                            // Navigated event sees it.
                            _isFirst = true;
                            ShowLoginPage();
                        });
                }, cancelProcess.Token);
            task.Start();
            return _loginUICompl.Task;
        }
        /// <summary>
        /// Show login form
        /// </summary>
        void ShowLoginPage()
        {
            // UI version of app autorization
            rootVisual = (Application.Current.RootVisual as PhoneApplicationFrame);
            // Navigating and BackKeyPress are hooked so that leaving the page or pressing Back
            // closes the popup and settles the login as false; ClosePopup unhooks both.
            rootVisual.Navigating += rootVisual_Navigating;
            rootPage = rootVisual.Content as PhoneApplicationPage;
            if (rootVisual != null)
            {
                // The page's app bar is saved and removed while the popup is open; ClosePopup puts
                // the saved one back.
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += rootPage_BackKeyPress;
                }
            }
            // The popup starts 15 pixels down and is 15 pixels shorter than the root visual: a
            // root height of 800 gives a popup 785 high starting at 15.
            var popup = new Popup();
            popup.VerticalOffset = 15;
            popup.Height = Application.Current.RootVisual.RenderSize.Height - 15;
            popup.Child = GenerateLoginForm();
            // Kept in the field so that ClosePopup can close it.
            this.popup = popup;
            this.popup.IsOpen = true;
        }

        /// <summary>
        /// Generate autorization UI
        /// </summary>
        /// <returns>UIElement</returns>
        UIElement GenerateLoginForm()
        {
            // A one-cell Grid layers its children in the order they are added, so the overlay
            // added last covers the browser until wb_Navigated collapses it.
            Grid grid = new Grid();


            // Web browser component to process Web page
            var wb = new Microsoft.Phone.Controls.WebBrowser();
            wb.IsScriptEnabled = true;
            // Navigated fires for every page load, including the final redirect that carries the
            // token. NavigationFailed ends the login as false.
            wb.Navigated += wb_Navigated;
            wb.NavigationFailed += wb_NavigationFailed;
            wb.Height = Application.Current.RootVisual.RenderSize.Height;
            wb.Width = Application.Current.RootVisual.RenderSize.Width;
            // Cookies and cache are cleared so the authorize page does not find an earlier session
            // in the browser.
            WebBrowserExtensions.ClearCookiesAsync(wb);
            WebBrowserExtensions.ClearInternetCacheAsync(wb);
            grid.Children.Add(wb);

            // UI helper elements
            var shadowBorder = new Grid();
            this._shadowBorder = shadowBorder;
            shadowBorder.Children.Add(new Border
            {
                Background = new SolidColorBrush(Colors.Black),
                Opacity = 0.8,
            });
            var pbInd = new ProgressBar();
            pbInd.IsIndeterminate = true;

            var sp = new StackPanel();
            sp.Orientation = System.Windows.Controls.Orientation.Vertical;
            sp.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var tblHead = new TextBlock();
            tblHead.Text = _authText;
            tblHead.FontSize = 25;
            tblHead.Foreground = new SolidColorBrush(Colors.White);
            sp.Children.Add(tblHead);
            sp.Children.Add(pbInd);
            shadowBorder.Children.Add(sp);
            grid.Children.Add(shadowBorder);

            // Get new token to simple Client
            // Start autorization process
            wb.Navigate(new Uri(GenerateLoginUrl(), UriKind.Absolute));
            return grid;
        }
        /// <summary>
        /// Create OAuth url
        /// </summary>
        /// <returns></returns>
        string GenerateLoginUrl()
        {
            // response_type=token requests the implicit grant, so the token comes back in the
            // fragment of the redirect URL, which wb_Navigated parses.
            return ServiceUrl.Of(String.Format("https://oauth.yandex.com/authorize?response_type=token&client_id={0}", _appId));
        }

        /// <summary>
        /// Any failed page load during login, not only the first one, closes the popup and reports
        /// false.
        /// </summary>
        void wb_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            ClosePopup();

            _loginUICompl.SetResult(false);
        }


        /// <summary>
        /// Cancels the source of the most recent operation. Uploads check it after each chunk, and
        /// folder listings check it while they wait for the server.
        /// </summary>
        public void CancelProcess()
        {
            if (_cancelProcess != null)
                _cancelProcess.Cancel();
        }
        /// <summary>
        /// Setting Cancel keeps the frame on its page, so a navigation attempt while the popup is
        /// open ends the login as false instead of leaving the page.
        /// </summary>
        void rootVisual_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Cancel autorization process if navigating
            ClosePopup();
            _loginUICompl.SetResult(false);
            e.Cancel = true;
        }
        /// <summary>
        /// Close autorization popup form
        /// </summary>
        void ClosePopup()
        {
            // Handler removal is wrapped in a catch-all, so a failure there still lets the app bar
            // be restored and the popup closed.
            try
            {
                if (rootVisual != null)
                {
                    rootVisual.Navigating -= rootVisual_Navigating;
                }
                if (rootPage != null)
                {
                    rootPage.BackKeyPress -= rootPage_BackKeyPress;
                }
            }
            catch
            {
            }

            // Puts back the app bar that ShowLoginPage saved.
            rootPage.ApplicationBar = appbar;
            if (popup != null)
            {
                // close popup
                this.popup.IsOpen = false;
                // Clearing the field makes a later call skip the close.
                this.popup = null;
            }
        }

        /// <summary>
        /// Back closes the popup and ends the login as false. Cancelling the event keeps Back from
        /// also leaving the page or the app.
        /// </summary>
        void rootPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            // Cancel autorization process if navigating
            ClosePopup();
            _loginUICompl.SetResult(false);

            e.Cancel = true;
        }

        /// <summary>
        /// Wait access response
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void wb_Navigated(object sender, NavigationEventArgs e)
        {
            // The first completed load hides the overlay so the authorize page becomes visible;
            // later loads leave it hidden.
            if (_isFirst)
            {
                _isFirst = false;
                _shadowBorder.Visibility = System.Windows.Visibility.Collapsed;
            }

            // URL contains redirect_uri GET variable
            if (e.Uri.AbsoluteUri.ToLower().Contains(ServiceUrl.Of("http://www.redirect-site.example/wp/")))
            {
                // Only the redirect to the return address is parsed. Other pages are steps of the
                // login form and pass through unchanged.
                try
                {
                    // Drops everything up to and including '#':
                    // ".../wp/#access_token=abc&token_type=bearer" leaves
                    // "access_token=abc&token_type=bearer". With no '#', IndexOf gives -1, the
                    // count is 0 and the whole URL is kept.
                    string fragment = e.Uri.AbsoluteUri.Remove(0, e.Uri.AbsoluteUri.IndexOf('#') + 1);
                    // Splitting on both '&' and '=' puts names and values into one alternating
                    // array. The example gives [access_token, abc, token_type, bearer], so each
                    // value sits right after its name.
                    var paramsList = fragment.Split('&', '=');

                    // A redirect without a token (access denied) must not find the one of an
                    // earlier login.
                    this._new_token = null;
                    // Every entry is compared, so if access_token appears twice, the last value
                    // wins.
                    for (var i = 0; i <= paramsList.Length - 1; i++)
                    {
                        if (paramsList[i] == "access_token")
                        {
                            this._new_token = paramsList[i + 1];
                        }
                    }

                    // close popup
                    ClosePopup();

                    // Get access_token GET parameter
                    if (!String.IsNullOrEmpty(this._new_token))
                    {
                        _loginUICompl.SetResult(true);
                    }
                    else
                    {
                        _loginUICompl.SetResult(false);
                    }

                }
                catch
                {
                    // A parsing failure also closes the popup and ends the login as false.
                    ClosePopup();
                    _loginUICompl.SetResult(false);
                }
            }

        }

        #endregion

        #region API version
        /// <summary>
        /// Builds "OAuth &lt;token&gt;" from UserToken. With UserToken null it throws
        /// NullReferenceException, which each request method catches as a failed request.
        /// </summary>
        string getAuthHeader()
        {
            return String.Format("OAuth {0}", UserToken.Token);
        }
        /// <summary>
        /// Reads metadata for one path with PROPFIND. Every failure, from building the request to
        /// parsing the XML, yields null, so a missing item and a network error look the same to the
        /// caller.
        /// </summary>
        public Task<YandexDiskitem> GetItemAsync(string fileItem)
        {
            var compl = new TaskCompletionSource<YandexDiskitem>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {
                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + fileItem);
                        req.Method = "PROPFIND";
                        req.Headers["Authorization"] = getAuthHeader();
                        // Depth 1 also lists a folder's children. Only the first response element
                        // is read below, the same element GetItemsAsync treats as the requested
                        // item itself.
                        req.Headers["Depth"] = "1";
                        req.Accept = "*/*";
                        req.BeginGetResponse((e) =>
                            {

                                try
                                {
                                    HttpWebResponse resp = (req.EndGetResponse(e)) as HttpWebResponse;
                                    if (resp != null)
                                    {
                                        Stream stream = resp.GetResponseStream();
                                        string readerStr = "";
                                        using (StreamReader sr = new StreamReader(stream))
                                        {
                                            readerStr = sr.ReadToEnd();
                                        }

                                        var document = XDocument.Parse(readerStr);

                                        // Element names are looked up in the namespace bound to
                                        // prefix "d" on the root, so parsing depends on the server
                                        // using that prefix.
                                        XNamespace ns = document.Root.GetNamespaceOfPrefix("d");

                                        var responseElement = document.Root.Element(ns + "response");

                                        var item = new YandexDiskitem();

                                        item.Name = responseElement.Element(ns + "propstat").Element(ns + "prop").Element(ns + "displayname").Value;
                                        // creationdate and getlastmodified are parsed with
                                        // DateTime.Parse under the current culture.
                                        item.CreationDate = DateTime.Parse(responseElement.Element(ns + "propstat").Element(ns + "prop").Element(ns + "creationdate").Value);
                                        item.ModificationDate = DateTime.Parse(responseElement.Element(ns + "propstat").Element(ns + "prop").Element(ns + "getlastmodified").Value);
                                        // A folder has no content length, so its Size stays at
                                        // the default, as in a listing.
                                        if (responseElement.Element(ns + "propstat").Element(ns + "prop").Element(ns + "getcontentlength") != null)
                                        {
                                            item.Size = Int64.Parse(responseElement.Element(ns + "propstat").Element(ns + "prop").Element(ns + "getcontentlength").Value);
                                        }

                                        // A WebDAV collection carries a child element in
                                        // resourcetype, while a file's resourcetype is empty.
                                        if (responseElement.Element(ns + "propstat").Element(ns + "prop").Element(ns + "resourcetype").HasElements)
                                        {
                                            item.ItemType = ItemType.itDirectory;
                                        }
                                        else
                                        {
                                            item.ItemType = ItemType.itFile;
                                        }

                                        compl.SetResult(item);


                                    }
                                    else
                                    {
                                        compl.SetResult(null);
                                    }
                                }
                                catch (Exception)
                                {
                                    compl.SetResult(null);
                                }

                            }, null);
                    }
                    catch { compl.SetResult(null); }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }
        /// <summary>
        /// Checks only that the key exists; it neither reads nor validates the stored token.
        /// </summary>
        public static bool IsAccountConnected()
        {
            return IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName);
        }
        /// <summary>
        /// Static, so it clears storage only, and an instance's UserToken stays until Logout clears
        /// it. The legacy key is removed only when the main key is present.
        /// </summary>
        public static void Unlink()
        {
            // Remove isolated storage data
            if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
            {
                if (IsolatedStorageSettings.ApplicationSettings.Contains("ZenveVel.YandexDisk.UserToken.Token"))
                {
                    IsolatedStorageSettings.ApplicationSettings.Remove("ZenveVel.YandexDisk.UserToken.Token");
                }

                IsolatedStorageSettings.ApplicationSettings.Remove(IsoSettingsName);
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }
        /// <summary>
        /// Clears the in-memory token first, then storage. Requests on this instance then fail
        /// until a new login.
        /// </summary>
        public void Logout()
        {
            UserToken = null;
            Unlink();
        }

        /// <summary>
        /// Lets callers that build their own request, such as one for the URL from GetDirectLink,
        /// add the same Authorization header. It throws if UserToken is null.
        /// </summary>
        public void AddAuthHeaders(HttpWebRequest req)
        {
            req.Headers["Authorization"] = getAuthHeader();
        }

        /// <summary>
        /// Appends filePath to the same base that every request uses. The URL itself holds no
        /// credentials; AddAuthHeaders supplies them.
        /// </summary>
        public string GetDirectLink(string filePath)
        {
            return ServiceUrl.Of("https://webdav.yandex.ru/") + filePath;
        }

        #region DownloadFile
        /// <summary>
        /// On Done, the open response stream is handed over unread, and the caller reads and
        /// disposes it. Size is ContentLength, which HttpWebResponse reports as -1 when the server
        /// sends no length.
        /// </summary>
        public Task<DownloadFileArgs> DownloadFileAsync(string filePath, bool useBuffering)
        {
            var compl = new TaskCompletionSource<DownloadFileArgs>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {
                    DownloadFileArgs result = new DownloadFileArgs();
                    // A null response falls through with Error and no message.
                    result.Result = OperationResult.Error;

                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + filePath);
                        req.Method = "GET";
                        req.Headers["Authorization"] = getAuthHeader();
                        // With buffering on, the whole body is read before the callback runs; with
                        // it off, FileStream can be read while data is still arriving.
                        req.AllowReadStreamBuffering = useBuffering;
                        req.Accept = "*/*";
                        req.BeginGetResponse((e) =>
                            {
                                try
                                {
                                    HttpWebResponse resp = (req.EndGetResponse(e)) as HttpWebResponse;

                                    if (resp != null)
                                    {
                                        result.FileStream = resp.GetResponseStream();
                                        result.Result = OperationResult.Done;
                                        result.Size = resp.ContentLength;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    result.Error = ex.Message;
                                    result.Result = OperationResult.Error;
                                }

                                // Runs on every path through the callback, so the task completes
                                // once the request either gets a response or fails.
                                compl.SetResult(result);
                            }, null);
                    }
                    catch (Exception ex)
                    {
                        // A failure before the request is sent keeps Result at Error and adds the
                        // exception message.
                        result.Error = ex.Message;

                        compl.SetResult(result);
                    }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }

        /// <summary>
        /// Same flow as DownloadFileAsync, but "?preview&amp;size=XS" is appended to the path as
        /// is, so "photos/a.jpg" becomes "photos/a.jpg?preview&amp;size=XS".
        /// </summary>
        public Task<DownloadFileArgs> DownloadThumbAsync(string filePath, bool useBuffering)
        {
            var compl = new TaskCompletionSource<DownloadFileArgs>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {

                    DownloadFileArgs result = new DownloadFileArgs();
                    result.Result = OperationResult.Error;

                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + filePath + "?preview&size=XS");
                        req.Method = "GET";
                        req.Headers["Authorization"] = getAuthHeader();
                        req.AllowReadStreamBuffering = useBuffering;
                        req.Accept = "*/*";

                        req.BeginGetResponse((e) =>
                            {
                                try
                                {
                                    HttpWebResponse resp = (req.EndGetResponse(e)) as HttpWebResponse;

                                    if (resp != null)
                                    {
                                        result.FileStream = resp.GetResponseStream();
                                        result.Result = OperationResult.Done;
                                        result.Size = resp.ContentLength;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    result.Error = ex.Message;
                                    result.Result = OperationResult.Error;
                                }

                                compl.SetResult(result);
                            }, null);
                    }
                    catch (Exception ex)
                    {
                        result.Error = ex.Message;

                        compl.SetResult(result);
                    }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }

        #endregion

        #region UploadFile
        /// <summary>
        /// PUTs the stream in 4096-byte chunks, reports progress as a percentage and, on 201
        /// Created, reads the new item's metadata back into result.File. ContentLength comes from
        /// streamSize, so streamSize must equal the bytes the stream yields. With a
        /// progressReporter the stream must also support Position.
        /// </summary>
        public Task<ItemOperationEventArgs> UploadStreamAsync(string filePath, Stream stream, Int64 streamSize, IProgress<int> progressReporter, CancellationTokenSource globalCancel)
        {
            var compl = new TaskCompletionSource<ItemOperationEventArgs>();
            // A caller-supplied source replaces the shared _cancelProcess. CancelProcess then
            // cancels this upload, but any later call that creates a new source replaces it again.
            // The upload itself checks its own source, which no later call replaces.
            if (globalCancel != null)
                _cancelProcess = globalCancel;
            else
                _cancelProcess = new CancellationTokenSource();
            var cancelUpload = _cancelProcess;

            var task = new Task(() =>
                {
                    ItemOperationEventArgs result = new ItemOperationEventArgs();
                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + filePath);
                        req.Method = "PUT";
                        req.Headers["Authorization"] = getAuthHeader();
                        req.ContentType = "application/binary";
                        // With write buffering off, the body is sent as it is written, which needs
                        // ContentLength up front.
                        req.ContentLength = streamSize;
                        req.AllowWriteStreamBuffering = false;
                        req.Accept = "*/*";

                        Stream requestStream = null;
                        // Set by the request-stream callback whether it succeeds or fails, so the
                        // wait below ends early in both cases.
                        AutoResetEvent dataReady = new AutoResetEvent(false);

                        req.BeginGetRequestStream((e) =>
                        {
                            try
                            {
                                // A failure leaves requestStream null; the empty catch only makes
                                // sure the finally still signals dataReady.
                                requestStream = req.EndGetRequestStream(e);
                            }
                            catch
                            {
                            }
                            finally
                            {
                                dataReady.Set();
                            }
                        }, null);

                        // This blocks the pool thread for up to 60 seconds while the request
                        // stream opens. A timeout, or a failed EndGetRequestStream that leaves
                        // requestStream null, reports Timeout and never Error.
                        bool opIsDone = dataReady.WaitOne(60000);
                        if (opIsDone && requestStream != null)
                        {
                            try
                            {
                                byte[] buf = new byte[4096];
                                int bytesRead;
                                while (true)
                                {
                                    bytesRead = stream.Read(buf, 0, 4096);

                                    if (progressReporter != null)
                                    {
                                        // Progress comes from the source stream's Position, not
                                        // from a running byte count: 8192 of 32768 bytes gives 25.
                                        // It is reported before the end check, so the final read
                                        // that returns 0 reports 100 once Position has reached
                                        // streamSize.
                                        int percent = (int)(((double)stream.Position / (double)streamSize) * 100);

                                        progressReporter.Report(percent);
                                    }

                                    if (bytesRead == 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // write file chunk
                                        requestStream.Write(buf, 0, bytesRead);
                                        // Each chunk is flushed before the next read.
                                        requestStream.Flush();
                                    }

                                    // Check global cancellation
                                    if (cancelUpload.Token.IsCancellationRequested)
                                    {
                                        // Cancellation is checked only after a chunk has been
                                        // written. Closing the stream and aborting the request
                                        // stop the transfer, and the thrown exception is caught
                                        // below as Error with the message "Canceled".
                                        try
                                        {
                                            requestStream.Close();
                                            req.Abort();
                                        }
                                        catch { }
                                        throw new Exception("Canceled");
                                    }

                                }
                                // Closing the request stream ends the body before the response is
                                // requested.
                                requestStream.Close();
                                // Cancellation after the last chunk but before the response skips
                                // that request and reports Error with no message. The source
                                // stream is closed only on the path that continues.
                                if (!cancelUpload.Token.IsCancellationRequested)
                                {
                                    stream.Close();
                                    req.BeginGetResponse(async (e) =>
                                        {
                                            try
                                            {
                                                HttpWebResponse resp = (req.EndGetResponse(e)) as HttpWebResponse;
                                                // Only 201 Created counts as Done; any other status
                                                // that arrives without an exception gives Error.
                                                if (resp != null && resp.StatusCode == HttpStatusCode.Created)
                                                {
                                                    result.Result = OperationResult.Done;
                                                    // File is null if reading the metadata back fails,
                                                    // but Result stays Done.
                                                    result.File = await GetItemAsync(filePath);
                                                }
                                                else
                                                {
                                                    result.Result = OperationResult.Error;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                result.Error = ex.Message;
                                                result.Result = OperationResult.Error;
                                            }

                                            // Set on every path, after the metadata read when
                                            // there is one.
                                            compl.SetResult(result);
                                        }, null);
                                }
                                else
                                {
                                    result.Result = OperationResult.Error;
                                    compl.SetResult(result);
                                }
                            }
                            catch (Exception ex)
                            {
                                result.Result = OperationResult.Error;
                                result.Error = ex.Message;
                                compl.SetResult(result);
                            }
                        }
                        else
                        {
                            result.Result = OperationResult.Timeout;
                            compl.SetResult(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors before the request stream opens, such as a null UserToken, end up
                        // here.
                        result.Result = OperationResult.Error;
                        result.Error = ex.Message;

                        compl.SetResult(result);
                    }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }
        #endregion

        #region DeleteItem
        /// <summary>
        /// Done requires 200 OK. Any other status that arrives without an exception, such as 204 No
        /// Content, reports Error with the status description, and a null response ends in the
        /// catch as Error.
        /// </summary>
        public Task<DefaultOperationArgs> DeleteItem(string path)
        {
            var compl = new TaskCompletionSource<DefaultOperationArgs>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {
                    DefaultOperationArgs result = new DefaultOperationArgs();
                    result.Result = OperationResult.Error;
                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + path);
                        req.Method = "DELETE";
                        req.Headers["Authorization"] = getAuthHeader();
                        req.Accept = "*/*";
                        req.BeginGetResponse((e) =>
                            {
                                try
                                {
                                    HttpWebResponse resp = (req.EndGetResponse(e)) as HttpWebResponse;

                                    if (resp.StatusCode == HttpStatusCode.OK)
                                    {
                                        result.Result = OperationResult.Done;
                                    }
                                    else
                                    {
                                        result.Result = OperationResult.Error;
                                        result.Error = resp.StatusDescription;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    result.Result = OperationResult.Error;
                                    result.Error = ex.Message;
                                }

                                compl.SetResult(result);
                            }, null);
                    }
                    catch (Exception ex)
                    {
                        result.Error = ex.Message;

                        compl.SetResult(result);
                    }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }
        #endregion

        #region CopyItem
        /// <summary>
        /// Sends COPY with Destination "/" + toName, so toName is a path from the root without a
        /// leading slash: "docs/b.txt" becomes "/docs/b.txt". Only 201 Created gives true; every
        /// other outcome, errors included, gives false.
        /// </summary>
        public Task<bool> CopyItem(string fromName, string toName)
        {
            var compl = new TaskCompletionSource<bool>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {
                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + fromName);
                        req.Method = "COPY";
                        req.Headers["Authorization"] = getAuthHeader();
                        req.Headers["Destination"] = "/" + toName;
                        req.Accept = "*/*";
                        req.BeginGetResponse((e) =>
                            {
                                HttpWebResponse resp;
                                bool result = false;
                                try
                                {
                                    resp = (req.EndGetResponse(e)) as HttpWebResponse;

                                    if (resp.StatusCode == HttpStatusCode.Created)
                                    {
                                        result = true;
                                    }
                                    else
                                    {
                                        result = false;
                                    }
                                }
                                catch (Exception)
                                {
                                    result = false;
                                }

                                compl.SetResult(result);
                            }, null);
                    }
                    catch
                    {
                        compl.SetResult(false);
                    }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }

        #endregion

        #region MoveItem

        /// <summary>
        /// Same Destination form and result rule as CopyItem, using MOVE. Any status other than 201
        /// Created, such as 204 when an existing target is replaced, gives false.
        /// </summary>
        public Task<bool> MoveItem(string fromName, string toName)
        {
            var compl = new TaskCompletionSource<bool>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {
                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + fromName);

                        req.Method = "MOVE";
                        req.Headers["Authorization"] = getAuthHeader();
                        req.Headers["Destination"] = "/" + toName;
                        req.Accept = "*/*";
                        req.BeginGetResponse((e) =>
                            {
                                HttpWebResponse resp;
                                bool result = false;
                                try
                                {
                                    resp = (req.EndGetResponse(e)) as HttpWebResponse;

                                    if (resp.StatusCode == HttpStatusCode.Created)
                                    {
                                        result = true;
                                    }
                                    else
                                    {
                                        result = false;
                                    }
                                }
                                catch (Exception)
                                {
                                    result = false;
                                }

                                compl.SetResult(result);
                            }, null);
                    }
                    catch { compl.SetResult(false); }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }
        #endregion

        #region CreateFolder

        /// <summary>
        /// MKCOL creates one folder. WebDAV answers 409 Conflict when the parent is missing, which
        /// raises a WebException here and yields false, as does any status other than 201 Created.
        /// </summary>
        public Task<bool> CreateFolder(string folder)
        {
            var compl = new TaskCompletionSource<bool>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
                {
                    try
                    {
                        var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + folder);
                        req.Method = "MKCOL";
                        req.Headers["Authorization"] = getAuthHeader();
                        req.Accept = "*/*";
                        req.BeginGetResponse((e) =>
                            {
                                HttpWebResponse resp;
                                bool result = false;

                                try
                                {

                                    resp = (req.EndGetResponse(e)) as HttpWebResponse;

                                    if (resp.StatusCode == HttpStatusCode.Created)
                                    {
                                        result = true;
                                    }
                                    else
                                    {
                                        result = false;
                                    }
                                }
                                catch (Exception)
                                {
                                    result = false;
                                }

                                compl.SetResult(result);
                            }, null);
                    }
                    catch (Exception)
                    {
                        compl.SetResult(false);
                    }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }

        /// <summary>
        /// Unlike CreateFolder, it reports the error message and, on success, the created item. A
        /// non-201 status that arrives without an exception leaves Result at Error with no message.
        /// </summary>
        public Task<ItemOperationEventArgs> CreateFolderEx(string inFolder, string folder)
        {
            var compl = new TaskCompletionSource<ItemOperationEventArgs>();
            _cancelProcess = new CancellationTokenSource();
            var task = new Task(() =>
            {
                ItemOperationEventArgs result = new ItemOperationEventArgs();
                result.Result = OperationResult.Error;

                try
                {
                    // The new folder path is built from the parent and name. After 201 Created its
                    // metadata is read back; File is null when that read fails, even though the
                    // result is Done.
                    var req = HttpWebRequest.CreateHttp(ServiceUrl.Of("https://webdav.yandex.ru/") + inFolder + "/" + folder);
                    req.Method = "MKCOL";
                    req.Headers["Authorization"] = getAuthHeader();
                    req.Accept = "*/*";
                    // The callback is async so the metadata read can be awaited before compl is
                    // set.
                    req.BeginGetResponse(async (e) =>
                    {

                        try
                        {
                            HttpWebResponse resp = (req.EndGetResponse(e)) as HttpWebResponse;
                            if (resp.StatusCode == HttpStatusCode.Created)
                            {
                                result.Result = OperationResult.Done;

                                result.File = await GetItemAsync(inFolder + "/" + folder);
                            }
                        }
                        catch (Exception ex)
                        {
                            result.Error = ex.Message;
                            result.Result = OperationResult.Error;
                        }

                        compl.SetResult(result);
                    }, null);
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;

                    compl.SetResult(result);
                }
            }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }
        #endregion

        #region GetItems
        /// <summary>
        /// Lists a folder's children with PROPFIND Depth 1, served from the cache when allowed and
        /// present. isRefresh skips the cache read, but the fresh response is still stored when
        /// caching is on. The raw XML is cached rather than the parsed list, so cached and fresh
        /// answers go through the same parsing.
        /// </summary>
        public Task<GetItemsEventArgs> GetItemsAsync(string folder, bool isRefresh)
        {
            var compl = new TaskCompletionSource<GetItemsEventArgs>();
            _cancelProcess = new CancellationTokenSource();
            // The wait below uses this listing's own source, which a later call does not replace.
            var cancelList = _cancelProcess;
            var task = new Task(() =>
                {
                    GetItemsEventArgs result = new GetItemsEventArgs();
                    result.Result = OperationResult.Error;

                    try
                    {
                        string cached = null;
                        string path = ServiceUrl.Of("https://webdav.yandex.ru/") + folder;
                        HttpWebRequest req = null;
                        HttpWebResponse resp = null;

                        if (_UseCache && !isRefresh)
                        {
                            cached = manager.GetCachedItem(path, path);
                        }
                        if (cached == null)
                        {
                            req = HttpWebRequest.CreateHttp(path);
                            req.Method = "PROPFIND";
                            req.Headers["Authorization"] = getAuthHeader();
                            req.Headers["Depth"] = "1";
                            req.Accept = "*/*";
                            // FromAsync wraps the Begin/End pair so this pool thread can wait on
                            // it with both a timeout and the listing's token.
                            var responseTask = Task<WebResponse>.Factory.FromAsync(req.BeginGetResponse, req.EndGetResponse, req);

                            // Waits at most 15 seconds. A timeout throws "Timeout", cancellation
                            // throws OperationCanceledException and a failed request throws
                            // AggregateException; the outer catch turns each into Error with its
                            // message.
                            if (!responseTask.Wait(15000, cancelList.Token))
                            {
                                throw new Exception("Timeout");
                            }
                            resp = responseTask.Result as HttpWebResponse;
                        }

                        try
                        {
                            // If neither a cache hit nor a response is present, Result stays Error
                            // with no message.
                            if (resp != null || cached != null)
                            {
                                string readerStr = "";
                                // Done is set before parsing. A parse failure below sets it back
                                // to Error, and Files keeps the items added before the failure.
                                result.Result = OperationResult.Done;
                                result.Files = new List<YandexDiskitem>();
                                if (cached == null)
                                {
                                    Stream stream = resp.GetResponseStream();

                                    using (StreamReader sr = new StreamReader(stream))
                                    {
                                        readerStr = sr.ReadToEnd();
                                        // Only a fresh response is stored. It is stored before
                                        // parsing, so a response that fails to parse is still
                                        // cached.
                                        if (_UseCache)
                                            manager.AddOrReplaceCacheItem(path, path, readerStr);
                                    }
                                }
                                else
                                    readerStr = cached;
                                {
                                    // The braces after the else form a plain block, which runs for
                                    // both cached and fresh text.
                                    var document = XDocument.Parse(readerStr);
                                    {
                                        XNamespace ns = document.Root.GetNamespaceOfPrefix("d");

                                        // Counts only to spot the first response element, which is
                                        // taken to be the listed folder itself; this relies on the
                                        // server listing it first.
                                        int i = 0;
                                        foreach (var item in document.Root.Elements())
                                        {
                                            if (i == 0)
                                            {
                                                i = 1;
                                                // Skipping root item
                                                continue;
                                            }

                                            var xitem = new YandexDiskitem();

                                            xitem.Name = item.Element(ns + "propstat").Element(ns + "prop").Element(ns + "displayname").Value;

                                            // The href is percent-encoded ("my%20file.txt"), the
                                            // display name is not, so it is decoded first.
                                            var filePath = Uri.UnescapeDataString(item.Element(ns + "href").Value);

                                            // Trailing slashes are trimmed so the name cut below
                                            // lines up; a folder href such as "/docs/sub/" becomes
                                            // "/docs/sub".
                                            while (filePath.EndsWith("/"))
                                            {
                                                filePath = filePath.Remove(filePath.Length - 1);
                                            }

                                            // Cut the item's own name plus one more character (its
                                            // separating slash) off the end of href, leaving the
                                            // parent folder's path. Example: href "/docs/a.txt"
                                            // with Name "a.txt" (5) loses 6 characters, leaving
                                            // "/docs". This assumes the decoded href ends with the
                                            // display name exactly; if it doesn't, or Name is longer
                                            // than what remains, Remove throws and the whole listing
                                            // fails.
                                            filePath = filePath.Remove(filePath.Length - 1 - xitem.Name.Length);

                                            // Removes slashes left at the end after the cut:
                                            // "/docs//a.txt" with Name "a.txt" becomes "/docs/"
                                            // and then "/docs". An item in the root, "/a.txt",
                                            // leaves an empty Path.
                                            while (filePath.EndsWith("/"))
                                            {
                                                filePath = filePath.Remove(filePath.Length - 1);
                                            }

                                            // Path is the decoded parent folder without a trailing
                                            // slash, and it is empty for items in the root.
                                            xitem.Path = filePath;


                                            xitem.Name = item.Element(ns + "propstat").Element(ns + "prop").Element(ns + "displayname").Value;
                                            xitem.CreationDate = DateTime.Parse(item.Element(ns + "propstat").Element(ns + "prop").Element(ns + "creationdate").Value);
                                            xitem.ModificationDate = DateTime.Parse(item.Element(ns + "propstat").Element(ns + "prop").Element(ns + "getlastmodified").Value);

                                            // Folders carry no getcontentlength, so Size stays at
                                            // its default for them (as in GetItemAsync).
                                            if (item.Element(ns + "propstat").Element(ns + "prop").Element(ns + "getcontentlength") != null)
                                            {
                                                xitem.Size = Int64.Parse(item.Element(ns + "propstat").Element(ns + "prop").Element(ns + "getcontentlength").Value);
                                            }

                                            if (item.Element(ns + "propstat").Element(ns + "prop").Element(ns + "resourcetype").HasElements)
                                            {
                                                xitem.ItemType = ItemType.itDirectory;
                                            }
                                            else
                                            {
                                                xitem.ItemType = ItemType.itFile;
                                            }

                                            result.Files.Add(xitem);

                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // Parse errors, including a failed Remove in the path cut, land here.
                            result.Error = ex.Message;
                            result.Result = OperationResult.Error;
                        }

                        // Reached after success and after a parse error alike, so the task
                        // completes exactly once on either path.
                        compl.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        // Request errors, timeouts, cancellation and a missing UserToken end here
                        // with the exception message.
                        result.Result = OperationResult.Error;
                        result.Error = ex.Message;

                        compl.SetResult(result);
                    }
                }, _cancelProcess.Token);
            task.Start();
            return compl.Task;
        }

        #endregion

        #endregion

    }
}

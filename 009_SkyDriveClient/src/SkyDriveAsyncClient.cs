/*
 * Signs a Windows Phone app in to the Live service and runs OneDrive-style file operations through
 * the Live REST API, returning each result as a Task completed from a TaskCompletionSource.
 * LoginAsync reuses the token loaded from isolated storage, renews it through RenewToken when it
 * has expired, or else opens a WebBrowser popup whose wb_Navigated handler turns the redirect into
 * a token and completes doLogin's task. The file operations build URLs that carry the current
 * access token, run on background tasks and complete from HTTP callbacks. They share one
 * _currentProcessType value and one _cancelProcess source; upload, folder creation, move/copy,
 * property update, share link and delete refuse to start unless the state is Idle. CancelAsync
 * acts on whichever operation the shared state names.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using SkyDriveClient;
using SkyDriveClient.ArgumentClasses;
using SkyDriveClient.EventArgClasses;
using SkyDriveClient.ObjectClasses;

namespace SkyDriveClient
{
    /// <summary>
    /// One instance holds one user's token and one operation state, and its work runs on
    /// thread-pool tasks and HTTP callbacks. UI work happens only in the login path, which reaches
    /// the UI thread through Dispatcher.
    /// </summary>
    public class SkyDriveAsyncClient
    {
        /// <summary>
        /// Format slots: {0} takes AppID and {1} takes the already joined Scope string.
        /// response_type=code makes the browser come back to the desktop redirect with an
        /// authorization code, and wb_Navigated watches for that redirect.
        /// </summary>
        private const string LoginUrl = "https://oauth.live.com/authorize?client_id={0}&scope={1}&response_type=code&redirect_uri=https%3A%2F%2Foauth.live.com%2Fdesktop&display=touch&theme=dark";
        /// <summary>
        /// Isolated storage key for the persisted LiveUserToken. The constructor,
        /// SaveToIsolatedStorage, Unlink, IsLinked and Logout all use this same key.
        /// </summary>
        private const string IsoSettingsName = "ZenveVel.SkyDriveClient.UserToken";
        public string AppID { get; set; }

        /// <summary>
        /// Scope holds the scopes joined with "%20", an encoded space, and always starts with
        /// wl.offline_access so that the token responses include a refresh token for RenewToken.
        /// </summary>
        public string Scope { get; set; }
        public Themes CurrentTheme { get; set; }

        /// <summary>
        /// Raised after a token is renewed, both inside RenewToken and again in LoginAsync's
        /// renewal path. It is not raised for a token gained through the browser login.
        /// </summary>
        public event EventHandler OnTokenChanged;

        /// <summary>
        /// A null UserToken means nobody is logged in. The browser login replaces the object,
        /// RenewToken changes its fields in place, and expiredToken moves its expiry into the past.
        /// </summary>
        public LiveUserToken UserToken = null;
        /// <summary>
        /// Shared state that serves as a one-operation guard and tells CancelProcess what to
        /// cancel. Each operation sets it when it starts and puts it back to Idle on every
        /// completion path.
        /// </summary>
        private CurrentProcessType _currentProcessType = CurrentProcessType.Idle;
        /// <summary>
        /// Read-only view of the shared operation state, so callers can see whether a new guarded
        /// operation would be refused.
        /// </summary>
        public CurrentProcessType CurrentState
        {
            get
            {
                return _currentProcessType;
            }
        }
        /// <summary>
        /// Client secret, sent to the token endpoint both in the authorization-code exchange and in
        /// the refresh-token grant.
        /// </summary>
        private string SecretID;

        /// <summary>
        /// Signature of OnUploadProgressChanged; the event args carry a percentage.
        /// </summary>
        public delegate void OperationProgressEventHandler(object sender, OperationProgressEventArgs e);
       
        /// <summary>
        /// Shared cancellation source. LoginAsync, GetFilesAsync, CreateFolderAsync,
        /// UpdateFilePropertyAsync, ShareLinkPropertyAsync and DeleteFileAsync each create a new
        /// one, and UploadFileAsync takes the caller's or creates one. The download methods and
        /// MoveItemAsync read whatever source is current.
        /// </summary>
        private CancellationTokenSource _cancelProcess;
       

        /// <summary>
        /// Frame and page captured by ShowLoginPage, so that ClosePopup can detach the navigation
        /// and back-key handlers it added.
        /// </summary>
        PhoneApplicationFrame rootVisual;
        PhoneApplicationPage rootPage;
        /// <summary>
        /// The page's own application bar, saved while the login popup hides it and put back by
        /// ClosePopup.
        /// </summary>
        IApplicationBar appbar;
        Popup popup;
        /// <summary>
        /// Dark overlay with the progress text over the browser. wb_Navigated collapses it after
        /// the first page has loaded.
        /// </summary>
        Grid _shadowBorder;

        /// <summary>
        /// Response cache, created only when UseCache is true. While it is null, GetFilesAsync
        /// skips both the cache lookup and the refresh clearing.
        /// </summary>
        private HTTPCacher.HttpCacheManager manager;
        private bool _UseCache;

        /// <summary>
        /// Default overlay text. The constructor replaces it when loginText is not null or empty.
        /// </summary>
        string LoginText = "Authorizing application...";
        string RenewText = "Logging in...";

        public event OperationProgressEventHandler OnUploadProgressChanged;

        /// <summary>
        /// UI-thread dispatcher of the running app. doLogin uses it to build and open the login
        /// popup from a background task.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get
            {
                return Deployment.Current.Dispatcher;
            }
        }

        /// <summary>
        /// Refresh token taken from the code-exchange response or from the redirect fragment. The
        /// fragment path hands it to the new LiveUserToken.
        /// </summary>
        string RefreshToken = "";
        /// <summary>
        /// Authorization code parsed from the redirect URL by wb_Navigated.
        /// </summary>
        private string TokenCode = "";
        /// <summary>
        /// Builds the scope string, optionally loads the stored token and creates the response
        /// cache. The scope array must not be null, because the loop enumerates it without a check.
        /// </summary>
        public SkyDriveAsyncClient(string appID, string secretId, string[] scope, string loginText,string renewText, bool loadDefToken, string cacheID, bool UseCache=true)
        {
            AppID = appID;
            _UseCache = UseCache;
            SecretID = secretId;
            Scope = "wl.offline_access%20";
            // Example: scope {"wl.skydrive", "wl.signin"} builds
            // "wl.offline_access%20wl.skydrive%20wl.signin%20".
            foreach(var sc in scope)
            {
                Scope += sc + "%20";
            }
            // Cuts the trailing three-character "%20"; the example above becomes
            // "wl.offline_access%20wl.skydrive%20wl.signin". The length test always passes because
            // of the fixed prefix, and an empty scope array leaves just "wl.offline_access".
            if (Scope.Length > 0) Scope = Scope.Remove(Scope.Length - 3, 3);
            if (loadDefToken)
            {
                // The token is loaded only when the key exists. The `as` cast leaves UserToken
                // null if the stored value is not a LiveUserToken.
                if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
                    this.UserToken = IsolatedStorageSettings.ApplicationSettings[IsoSettingsName] as LiveUserToken;
            }
            if (!string.IsNullOrEmpty(loginText)) LoginText = loginText;
            if (!string.IsNullOrEmpty(renewText)) RenewText = renewText;
            if (UseCache)
            {
                // The cacheID is prefixed with "skydrive-" to name the cache, so different IDs
                // keep separate caches.
                this.manager = new HTTPCacher.HttpCacheManager("skydrive-" + cacheID);
            }
        }
        /// <summary>
        /// Overwritten by each LoginAsync call, so only the latest call's task is completed from
        /// inside the task body.
        /// </summary>
        TaskCompletionSource<LoginResultEventArgs> loginCompletionSource;
        /// <summary>
        /// Chooses the login path in this order: no network gives NoNetwork; an expired token with
        /// a refresh token is renewed and gives Logged or CannotRenewToken, without falling back to
        /// the browser; an unexpired token gives Logged with no request; otherwise the browser
        /// login runs. An expired token without a refresh token therefore goes to the browser.
        /// </summary>
        public Task<LoginResultEventArgs> LoginAsync(Themes theme)
        {

            loginCompletionSource = new TaskCompletionSource<LoginResultEventArgs>();
            _cancelProcess = new CancellationTokenSource();

            // The async lambda binds to Task(Action), so it runs as an async void: the task counts
            // as finished at the first await. Callers can only observe the outcome through
            // loginCompletionSource. The token only stops the body from starting if it is
            // cancelled before the body runs.
            Task task = new Task(async () =>
            {
                if(!DeviceNetworkInformation.IsNetworkAvailable)
                {
                    LoginResultEventArgs result1 = new LoginResultEventArgs(LoginResult.NoNetwork, "No network");
                    this.loginCompletionSource.SetResult(result1);
                    return;
                }
                this.CurrentTheme = theme;

                // ExpiresIn is the local time at which the access token stops being accepted.
                // Example: a token stored with ExpiresIn an hour ago and a refresh token takes
                // this branch and never shows the browser.
                if (this.UserToken != null && !string.IsNullOrEmpty(this.UserToken.RefreshToken) && this.UserToken.ExpiresIn < DateTime.Now)
                {
                    //Attemp to renew token
                    var renewed = await RenewToken(null);
                    if(renewed)
                    {
                        var result1 = new LoginResultEventArgs(LoginResult.Logged, "");
                        if (OnTokenChanged != null) OnTokenChanged(this, new EventArgs());
                        this.loginCompletionSource.SetResult(result1);
                        return;
                    }
                    else
                    {
                        var result1 = new LoginResultEventArgs(LoginResult.CannotRenewToken, "");
                        this.loginCompletionSource.SetResult(result1);
                        return;
                    }

                }

                // A valid, unexpired token ends the login at once, with no network request and no
                // event.
                if (this.UserToken != null && !string.IsNullOrEmpty(this.UserToken.Token) && this.UserToken.ExpiresIn > DateTime.Now)
                {
                    //all is ok
                    var result1 = new LoginResultEventArgs(LoginResult.Logged, "");
                    this.loginCompletionSource.SetResult(result1);
                    return;
                }

                //otherwise we need to login
                LoginResultEventArgs result = null;
                try
                {
                    // Resets _isFirst so that the first Navigated event of the new browser hides
                    // the overlay again.
                    _isFirst = true;
                    GenerateLoginUrl();

                    // The state must be LoggingIn before the popup opens. CancelProcess reacts to
                    // the back key, frame navigation, browser failure or CancelAsync only in this
                    // state, and it then cancels uiLoginCompletionSource.
                    this._currentProcessType = CurrentProcessType.LoggingIn;
                    try
                    {
                        // Awaiting a cancelled uiLoginCompletionSource throws, and the catch below
                        // turns that into Canceled. Logged and AccessDenied results from
                        // wb_Navigated pass through unchanged.
                        var loginResult = await doLogin();
                        this.loginCompletionSource.SetResult(loginResult);
                    }
                    catch
                    {
                        result = new LoginResultEventArgs(LoginResult.Canceled, "");
                        this.loginCompletionSource.SetResult(result);
                        return;
                    }

                    return;
                }
                catch
                {
                    result = new LoginResultEventArgs(LoginResult.Canceled, "");
                    this.loginCompletionSource.SetResult(result);

                }
            }, _cancelProcess.Token);

            task.Start();
            return loginCompletionSource.Task;

        }

        /// <summary>
        /// Exchanges UserToken.RefreshToken for a new access token and completes with true only
        /// after the response is parsed, stored and announced. It gives false when UserToken is
        /// null, when the request cannot start, or when the response fails or does not deserialize.
        /// The state argument only travels in the request's async state.
        /// </summary>
        public Task<bool> RenewToken(object state)
        {
            var renewCompletionSource = new TaskCompletionSource<bool>();
            Task task = new Task(() =>
            {
                if (UserToken == null)
                {
                    renewCompletionSource.SetResult(false);
                    return;
                }
                _currentProcessType = CurrentProcessType.RenewToken;
                // Values are URL-encoded in the loop below but keys are not, so keys must stay
                // plain ASCII names. For example, a refresh token containing '&' or '/' is sent
                // percent-encoded and cannot split the query.
                var taskArgs = new Dictionary<string, string>
                          {
                              {"client_id", AppID},
                              {"client_secret", SecretID},
                              {"redirect_uri", "https://oauth.live.com/desktop"},
                              {"refresh_token", UserToken.RefreshToken},
                              {"grant_type", "refresh_token"},
                         };

                StringBuilder formBody = new StringBuilder();
                foreach (var arg in taskArgs)
                {
                    if (formBody.Length > 0) formBody.Append("&");
                    string encodedArg = HttpUtility.UrlEncode(arg.Value);
                    formBody.AppendFormat("{0}={1}", arg.Key, encodedArg);
                }
                // The grant is sent as query-string parameters of a default (GET) request to the
                // token endpoint, not as a request body.
                string url = ServiceUrl.Of("https://oauth.live.com/token?" + formBody.ToString());
                var request = HttpWebRequest.CreateHttp(url);
                RenewTokenArguments requestArgs = new RenewTokenArguments();
                requestArgs.Request = request;
                requestArgs.State = state;

                try
                {

                   

                    // The response is handled in this callback after the outer task has already
                    // returned, so the result arrives only through renewCompletionSource.
                    request.BeginGetResponse(e1 =>
                        {

                            try
                            {
                                using (WebResponse response = request.EndGetResponse(e1))
                                {
                                    using (Stream stream = response.GetResponseStream())
                                    {
                                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(WindowsLiveAuthorizationCode));
                                        WindowsLiveAuthorizationCode authCode = ser.ReadObject(stream) as WindowsLiveAuthorizationCode;
                                        // Updates the existing token object in place, so every
                                        // holder of the UserToken reference sees the new values.
                                        UserToken.RefreshToken = authCode.RefreshToken;
                                        UserToken.Token = authCode.AccessToken;
                                        int expires = 0;
                                        // The expiry keeps a 20-second margin: "3600" gives now
                                        // plus 3580 seconds. If expires_in does not parse, the old
                                        // expiry stays, so isRenewRequired keeps reporting that a
                                        // renewal is needed.
                                        if (int.TryParse(authCode.ExpiresIn, out expires))
                                        {
                                            UserToken.ExpiresIn = DateTime.Now.AddSeconds((expires - 20));
                                        }
                                        _currentProcessType = CurrentProcessType.Idle;
                                        // The token is saved before the event and the result, so
                                        // listeners and continuations see the persisted token.
                                        SaveToIsolatedStorage();
                                        if (OnTokenChanged != null)
                                        {
                                            OnTokenChanged(this, new EventArgs());
                                        }
                                        renewCompletionSource.SetResult(true);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Any failure in reading or parsing the response, including a null
                                // deserialize result, ends as false with the state back at Idle.
                                // Fields already assigned before the failure keep their new
                                // values.
                                _currentProcessType = CurrentProcessType.Idle;
                                renewCompletionSource.SetResult(false);
                            }
                        }, requestArgs);
                }
                catch (Exception ex)
                {
                    // Catches an exception thrown when the request is started, before any callback
                    // runs.
                    renewCompletionSource.SetResult(false);
                    _currentProcessType = CurrentProcessType.Idle;
                }


            });
            task.Start();

            return renewCompletionSource.Task;
        }
        /// <summary>
        /// Shared by doLogin, which creates it, wb_Navigated, which sets the result, and
        /// CancelProcess, which cancels it. Only one browser login can be pending at a time.
        /// </summary>
        TaskCompletionSource<LoginResultEventArgs> uiLoginCompletionSource;
        /// <summary>
        /// Creates the UI completion source and queues ShowLoginPage on the UI thread. The returned
        /// task stays pending until wb_Navigated sets a result or CancelProcess cancels it.
        /// </summary>
        private Task<LoginResultEventArgs> doLogin()
        {
            uiLoginCompletionSource = new TaskCompletionSource<LoginResultEventArgs>();
            Task task = new Task(() =>
            {


                Dispatcher.BeginInvoke(() =>
                {
                    ShowLoginPage();
                });

            }, _cancelProcess.Token);
            task.Start();
            return uiLoginCompletionSource.Task;


        }
        /// <summary>
        /// Hooks the frame's Navigating and the page's BackKeyPress, so leaving the page or
        /// pressing back aborts the login and does not navigate. It then hides the app bar and
        /// opens a popup 15 pixels below the top, shortened by the same 15 pixels.
        /// </summary>
        private void ShowLoginPage()
        {

            rootVisual = Application.Current.RootVisual as PhoneApplicationFrame;
            rootVisual.Navigating += rootVisual_Navigating;
            rootPage = rootVisual.Content as PhoneApplicationPage;
            if (rootVisual != null)
            {

                // Saved before it is cleared, so that ClosePopup can give the page its app bar
                // back.
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += rootPage_BackKeyPress;
                }
            }
            Popup p = new Popup();
            p.VerticalOffset = 15;
            p.Height = Application.Current.RootVisual.RenderSize.Height - 15;
            p.Child = GenerateLoginForm();
            popup = p;
            popup.IsOpen = true;


        }
        /// <summary>
        /// Stacks a full-size, script-enabled WebBrowser under an 80%-opaque black overlay that
        /// shows LoginText and an indeterminate progress bar. It starts loading the authorize URL
        /// before returning the grid.
        /// </summary>
        private UIElement GenerateLoginForm()
        {
            Grid root = new Grid();
            var wb = new WebBrowser();
            wb.IsScriptEnabled = true;
            wb.Navigated += wb_Navigated;
            wb.NavigationFailed += wb_NavigationFailed;
            wb.Height = Application.Current.RootVisual.RenderSize.Height;
            wb.Width = Application.Current.RootVisual.RenderSize.Width;
            // Clears the browser's cookies and cache, so the sign-in page does not open with an
            // earlier session. Neither call is awaited before Navigate.
            wb.ClearCookiesAsync();
            wb.ClearInternetCacheAsync();
            root.Children.Add(wb);

            var border = new Grid();
            _shadowBorder = border;
            var shadow = new Border();
            shadow.Background = new SolidColorBrush(Colors.Black);
            shadow.Opacity = .8;

            border.Children.Add(shadow);
            ProgressBar pb = new ProgressBar();
            pb.IsIndeterminate = true;

            StackPanel st = new StackPanel();
            st.Orientation = Orientation.Horizontal;
            st.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            TextBlock tt = new TextBlock();
            tt.Text = LoginText;
            tt.FontSize = 25;
            tt.Foreground = new SolidColorBrush(Colors.White);
            st.Children.Add(tt);

            st.Children.Add(pb);

            border.Children.Add(st);


            root.Children.Add(border);



            // Starting the navigation here drives the whole flow: every page load raises
            // wb_Navigated, which watches for the desktop redirect.
            wb.Navigate(new Uri(GenerateLoginUrl(), UriKind.Absolute));
            return root;
        }

        /// <summary>
        /// A page that fails to load is treated like a user cancel; during login this makes
        /// LoginAsync report Canceled.
        /// </summary>
        void wb_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            CancelProcess();
        }

        /// <summary>
        /// Every frame navigation is cancelled while the login is open, so the app stays on the
        /// current page. The handler stays attached until ClosePopup removes it.
        /// </summary>
        void rootVisual_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            CancelProcess();
            e.Cancel = true;
        }

        /// <summary>
        /// The back key is swallowed and the login is cancelled instead of leaving the page.
        /// </summary>
        void rootPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            CancelProcess();
        }

        /// <summary>
        /// Its effect depends on the shared state. During login it closes the popup, cancels the
        /// token and cancels uiLoginCompletionSource. For the listed file operations it only
        /// cancels the token and leaves it to the running operation to notice. In Idle, RenewToken
        /// or MovingItems it does nothing.
        /// </summary>
        private void CancelProcess()
        {
            if (this._currentProcessType == CurrentProcessType.LoggingIn)
            {
                this._currentProcessType = CurrentProcessType.Idle;
                ClosePopup();
                _cancelProcess.Cancel();
                this.uiLoginCompletionSource.SetCanceled();
            }
            else if (this._currentProcessType == CurrentProcessType.GettingFiles
                || this._currentProcessType == CurrentProcessType.Uploading)
            {
                _cancelProcess.Cancel();

            }
            else if (this._currentProcessType == CurrentProcessType.CreatingFolder
                || this._currentProcessType == CurrentProcessType.UpdatingProperties
                || this._currentProcessType == CurrentProcessType.Downloading
                || this._currentProcessType == CurrentProcessType.ShareLink
                || this._currentProcessType == CurrentProcessType.DeleteFile
                )
            {
                _cancelProcess.Cancel();

            }
        }

        /// <summary>
        /// True until the first Navigated event of a login browser. LoginAsync sets it back before
        /// each login.
        /// </summary>
        bool _isFirst = true;
        /// <summary>
        /// Handles three kinds of page: a redirect carrying "?code" exchanges the code for tokens;
        /// any other desktop redirect reads tokens or an error from the URL fragment; every other
        /// page only hides the overlay on first load.
        /// </summary>
        private void wb_Navigated(object sender, NavigationEventArgs e)
        {
            if (_isFirst)
            {
                _isFirst = false;
                _shadowBorder.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (e.Uri.AbsoluteUri.ToLower().Contains(ServiceUrl.Of("https://oauth.live.com/desktop?code")))
            {
                // Example: ".../desktop?code=ABC&lc=1033" gives the query "code=ABC&lc=1033",
                // which splits on both '=' and '&' into ["code","ABC","lc","1033"], so param[1] is
                // "ABC". The code must be the first parameter; otherwise nothing happens and the
                // popup stays open.
                string query = e.Uri.AbsoluteUri.Remove(0, e.Uri.AbsoluteUri.IndexOf('?') + 1);
                string[] param = query.Split('=', '&');
                if (param[0] == "code")
                {
                    this.TokenCode = param[1];
                    // The code, client ID and secret go into the query as they are. Only the
                    // redirect URI is pre-encoded, and it matches the one in LoginUrl.
                    string content = "client_id=" + AppID + "&redirect_uri=https%3A%2F%2Foauth.live.com%2Fdesktop&client_secret=" + SecretID + "&code=" + this.TokenCode + "&grant_type=authorization_code";
                    string requestURL = ServiceUrl.Of("https://oauth.live.com/token?" + content);
                    var request = (HttpWebRequest)HttpWebRequest.Create(requestURL);
                    // The request object is passed as the async state and read back through
                    // AsyncState in the callback.
                    request.BeginGetResponse(new AsyncCallback((result) =>
                    {

                        HttpWebRequest req = result.AsyncState as HttpWebRequest;
                        try
                        {
                            using (WebResponse resp = req.EndGetResponse(result))
                            {
                                using (Stream stream = resp.GetResponseStream())
                                {
                                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(WindowsLiveAuthorizationCode));
                                    WindowsLiveAuthorizationCode authCode = ser.ReadObject(stream) as WindowsLiveAuthorizationCode;
                                    RefreshToken = authCode.RefreshToken;
                                    // Builds a new token object from the response, with the
                                    // authorization code as its third argument and expires_in
                                    // passed as the raw string.
                                    UserToken = new LiveUserToken(authCode.AccessToken, authCode.ExpiresIn, param[1], authCode.RefreshToken);
                                    LoginResultEventArgs login = new LoginResultEventArgs(LoginResult.Logged, "");
                                    SaveToIsolatedStorage();
                                    uiLoginCompletionSource.SetResult(login);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure of the exchange, HTTP or parsing, becomes AccessDenied
                            // with the exception message.
                            LoginResultEventArgs loginResult = new LoginResultEventArgs(LoginResult.AccessDenied, ex.Message);
                            uiLoginCompletionSource.SetResult(loginResult);
                        }

                    }), request);
                    // The popup closes and the state goes to Idle as soon as the exchange is sent.
                    // LoginAsync's task completes only later, from the callback.
                    ClosePopup();
                    _currentProcessType = CurrentProcessType.Idle;
                }
            }
            else if (e.Uri.AbsoluteUri.ToLower().Contains(ServiceUrl.Of("https://oauth.live.com/desktop")))
            {
                // Example: the fragment "#access_token=T&expires_in=3600" gives accessToken "T"
                // and expiresIn "3600". Pieces that do not split into exactly two parts are
                // skipped, including any value that itself contains '='.
                string decodedUrl = HttpUtility.HtmlDecode(e.Uri.Fragment).TrimStart('#');
                string error = "";
                string accessToken = "";
                string expiresIn = "";
                string[] args = decodedUrl.Split('&');
                foreach (string arg in args)
                {
                    string[] pair = arg.Split('=');
                    if (pair.Length == 2)
                    {
                        if (pair[0] == "access_token")
                        {
                            accessToken = pair[1];
                        }
                        else if (pair[0] == "expires_in")
                        {
                            expiresIn = pair[1];
                        }
                        else if (pair[0] == "refresh_token")
                        {
                            RefreshToken = pair[1];
                        }
                        else if (pair[0] == "error")
                        {
                            // An error key clears the token values found so far and stops parsing.
                            // The refresh token keeps any value already read.
                            accessToken = "";
                            expiresIn = "";
                            error = "Access denied";
                            break;
                        }
                    }
                }
                {
                    LoginResultEventArgs result = null;
                    // A missing token or expiry gives AccessDenied and clears UserToken. The
                    // message is "Access denied" only when an error key was present and is empty
                    // otherwise, for example for a redirect with no fragment.
                    if (accessToken == "" || expiresIn == "")
                    {
                        UserToken = null;
                        result = new LoginResultEventArgs(LoginResult.AccessDenied, error);

                    }
                    else
                    {
                        // On success the code argument is empty, because this path never had an
                        // authorization code.
                        UserToken = new LiveUserToken(accessToken, expiresIn, "", RefreshToken);
                        result = new LoginResultEventArgs(LoginResult.Logged, error);
                        SaveToIsolatedStorage();
                    }
                    // The popup closes and the state returns to Idle before the result is set, so
                    // LoginAsync's continuation sees an idle client.
                    ClosePopup();
                    _currentProcessType = CurrentProcessType.Idle;
                    this.uiLoginCompletionSource.SetResult(result);
                }

            }




        }

        /// <summary>
        /// Undoes ShowLoginPage: it detaches both handlers, ignoring any failure there, puts back
        /// the saved app bar and closes the popup. The popup is set to null, so a second call does
        /// not close it again.
        /// </summary>
        private void ClosePopup()
        {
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
            rootPage.ApplicationBar = appbar;
            if (popup != null)
            {
                popup.IsOpen = false;
                popup = null;
            }
        }

        /// <summary>
        /// Stores the current token object under the settings key and flushes the settings to
        /// storage.
        /// </summary>
        private void SaveToIsolatedStorage()
        {
            IsolatedStorageSettings.ApplicationSettings[IsoSettingsName] = UserToken;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
        /// <summary>
        /// Fills the client ID and scope into the authorize URL template.
        /// </summary>
        private string GenerateLoginUrl()
        {
            string finalUrl = ServiceUrl.Of(string.Format(LoginUrl, AppID, Scope));

            return finalUrl;
        }



        /// <summary>
        /// Public entry to CancelProcess; what it cancels depends on CurrentState at the moment of
        /// the call.
        /// </summary>
        public void CancelAsync()
        {
            CancelProcess();
        }
        /// <summary>
        /// Overwritten by each GetFilesAsync call, and all result paths below complete this field.
        /// </summary>
        TaskCompletionSource<GetFilesEventArgs> getFilesCompletionSource;
        /// <summary>
        /// Lists a folder, or searches when isSearch is true, returning parsed items or Timeout,
        /// Canceled, TokenExpired or Error. A cache hit returns Done at once, without a request and
        /// without changing the state. isRefresh clears every cached response and forces the
        /// network path. Cache failures are swallowed and fall through to the request.
        /// </summary>
        public Task<GetFilesEventArgs> GetFilesAsync(string folder, bool isSearch, bool isRefresh)
        {
            getFilesCompletionSource = new TaskCompletionSource<GetFilesEventArgs>();
            _cancelProcess = new CancellationTokenSource();

            Task task = new Task(async () =>
            {
            if (manager != null)
            {
                if(isRefresh)
                {
                    manager.ClearResponses();
                }
                else
                {
                    try
                    {
                        {
                            // The lookup key depends only on the folder, with a fixed access_token
                            // value, so it stays the same when the user's token changes.
                            var filesInfo = manager.GetResponse(ServiceUrl.Of("https://apis.live.net/v5.0/") + folder +"/?pretty=false&access_token=bogus");
                            string response = null;
                            if (filesInfo != null)
                            {
                                try
                                {
                                    // If reading the cached body throws, the stream is disposed
                                    // and the response stays null, so the request path runs.
                                    var reader = new StreamReader(filesInfo);
                                    response = reader.ReadToEnd();
                                }
                                catch
                                {
                                    filesInfo.Dispose();
                                }
                            }
                            if(!string.IsNullOrEmpty(response))
                            {
                                {
                                    // A cached body that does not parse, or that has an item
                                    // fillSkyDriveItem cannot map, throws into the empty catch and
                                    // falls through to the network.
                                    JObject obfiles = JObject.Parse(response);
                                    var dataCollection = obfiles["data"];
                                    SkyDriveFiles files = new SkyDriveFiles();
                                    files.data = new List<SkyDriveFileItem>();
                                    foreach (JObject itemData in dataCollection)
                                    {
                                        SkyDriveFileItem item = new SkyDriveFileItem();
                                        fillSkyDriveItem(itemData, item);
                                        files.data.Add(item);
                                    }

                                    GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.Done, files, null, "", folder);
                                    this.getFilesCompletionSource.SetResult(result1);

                                    return;
                                }
                                                     
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }

                //Get in progress

                this._currentProcessType = CurrentProcessType.GettingFiles;


                SkyDriveFiles files2 = new SkyDriveFiles();
                files2.data = new List<SkyDriveFileItem>();
                try
                {
                    string address = ServiceUrl.Of("https://apis.live.net/v5.0/");
                    string serverFolder = "";
                    // Examples with token T: folder "me/skydrive" gives root +
                    // "me/skydrive/?access_token=T"; a search for "report" gives root +
                    // "me/skydrive/search?q=report&limit=30&access_token=T". A search already has
                    // a query string, so it joins with "&". A null UserToken throws here and ends
                    // as Error.
                    if (!isSearch)
                        serverFolder = folder;
                    else
                        serverFolder = "me/skydrive/search?q=" + HttpUtility.UrlEncode(folder) + "&limit=30";

                    address += serverFolder;
                    address += (isSearch ? "&" : "/?") + "access_token=" + UserToken.Token;
                    var request = (HttpWebRequest)HttpWebRequest.Create(address);
                    request.Method = "GET";
                    var respTask = Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);


                    // Waits up to 60 s. On timeout UserToken is cleared, so the next LoginAsync
                    // goes to the browser. A cancel during the wait throws
                    // OperationCanceledException, which the catch reports as Error with its
                    // message.
                    if (!respTask.Wait(60000, this._cancelProcess.Token))
                    {
                        GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.Timeout, null, null, "", folder);
                        this.UserToken = null;
                        this._currentProcessType = CurrentProcessType.Idle;
                        this.getFilesCompletionSource.SetResult(result1);
                        return;
                    }
                    else
                    {
                        {
                            var resp = respTask.Result;
                            string responseText = "";
                            {
                                // For a 304 Not Modified response the body is read from the cache
                                // under the full request address, not from the response.
                                if ((resp as HttpWebResponse).StatusCode == HttpStatusCode.NotModified)
                                {

                                    Stream responseStream = manager.GetResponse(address);
                                    if (responseStream != null)
                                    {
                                        var reader = new StreamReader(responseStream);
                                        responseText = reader.ReadToEnd();
                                        JObject obfiles = JObject.Parse(responseText);
                                        var dataCollection = obfiles["data"];

                                        foreach (JObject itemData in dataCollection)
                                        {
                                            SkyDriveFileItem item = new SkyDriveFileItem();
                                            fillSkyDriveItem(itemData, item);
                                            files2.data.Add(item);
                                        }
                                        
                                        GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.Done, files2, null, "", folder);
                                        this._currentProcessType = CurrentProcessType.Idle;
                                        this.getFilesCompletionSource.SetResult(result1);
                                    }
                                }
                                else
                                {

                                    {
                                        Stream stream = resp.GetResponseStream();
                                        var reader = new StreamReader(stream);
                                        responseText = reader.ReadToEnd();
                                   
                                        JObject obfiles = JObject.Parse(responseText);
                                        // Cancellation is checked only after the whole body has
                                        // been read and parsed, so a late cancel still costs the
                                        // full download.
                                        if (this._cancelProcess.Token.IsCancellationRequested)
                                        {
                                            GetFilesEventArgs canceled = new GetFilesEventArgs(OperationResult.Canceled, null, null, "Canceled", folder);
                                            this._currentProcessType = CurrentProcessType.Idle;
                                            this.getFilesCompletionSource.SetResult(canceled);
                                            resetOperation();
                                            return;
                                        }

                                        var dataCollection = obfiles["data"];

                                        foreach (JObject itemData in dataCollection)
                                        {
                                            SkyDriveFileItem item = new SkyDriveFileItem();
                                            fillSkyDriveItem(itemData, item);
                                            files2.data.Add(item);
                                        }
                                        
                                        GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.Done, files2, null, "", folder);
                                        this._currentProcessType = CurrentProcessType.Idle;
                                        this.getFilesCompletionSource.SetResult(result1);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Wait throws a failed request's WebException wrapped in an AggregateException.
                    if (ex is AggregateException) ex = ex.InnerException;
                    // Request cancellation gives Canceled. A WWW-Authenticate header containing
                    // authorization_expired triggers an awaited RenewToken, but the result is
                    // still TokenExpired with the header text, so the caller must retry the
                    // listing. Other web errors give Error.
                    if (ex is WebException)
                    {
                        var wex = ex as WebException;
                        if (wex.Status == WebExceptionStatus.RequestCanceled)
                        {
                            GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.Canceled, null, null, "Canceled", folder);
                            this._currentProcessType = CurrentProcessType.Idle;
                            this.getFilesCompletionSource.SetResult(result1);
                        }
                        else
                        {
                            {
                                if (wex.Response != null
                                   && wex.Response.Headers != null
                                   && wex.Response.Headers.AllKeys.Contains("WWW-Authenticate")
                                   && wex.Response.Headers["WWW-Authenticate"].Contains("authorization_expired"))
                                {
                                    string description = wex.Response.Headers["WWW-Authenticate"];
                                    //Token Expired
                                    var result = await this.RenewToken(null);
                                    GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.TokenExpired, null, null, description, folder);
                                    this._currentProcessType = CurrentProcessType.Idle;
                                    this.getFilesCompletionSource.SetResult(result1);
                                    return;
                                }
                                else
                                {
                                    GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.Error, null, null, ex.Message, folder);
                                    this._currentProcessType = CurrentProcessType.Idle;
                                    this.getFilesCompletionSource.SetResult(result1);
                                }
                            }
                        }
                    }
                    else
                    {
                        GetFilesEventArgs result1 = new GetFilesEventArgs(OperationResult.Error, null, null, ex.Message, folder);
                        this._currentProcessType = CurrentProcessType.Idle;
                        this.getFilesCompletionSource.SetResult(result1);
                    }

                }

                // Puts the state back at Idle for every path that reaches the end without
                // returning.
                this._currentProcessType = CurrentProcessType.Idle;
                return;
            }, _cancelProcess.Token);

            task.Start();
            return getFilesCompletionSource.Task;
        }

        /// <summary>
        /// Copies one item's JSON into the object. String casts of absent keys yield null, but
        /// size, comments_count, comments_enabled, is_embeddable, created_time and updated_time
        /// must be present, and shared_with must exist, or the casts and the indexer throw.
        /// </summary>
        private void fillSkyDriveItem(JObject itemData, SkyDriveFileItem item)
        {
            item.id = (string)itemData["id"];
            item.name = (string)itemData["name"];
            item.description = (string)itemData["description"];
            item.parent_id = (string)itemData["parent_id"];
            if (itemData["shared_with"]["access"] != null)
            {
                item.shared_with.Add("access", (string)itemData["shared_with"]["access"]);
            }
            item.size = (long)itemData["size"];
            item.upload_location = (string)itemData["upload_location"];
            item.comments_count = (int)itemData["comments_count"];
            item.comments_enabled = (bool)itemData["comments_enabled"];
            item.is_embeddable = (bool)itemData["is_embeddable"];
            item.source = (string)itemData["source"];

            // The thumbnail comes from the first image whose type is "album". For a video the
            // picture field then overrides it. Example: images
            // [{type:"normal"},{type:"album",source:"a"}] gives "a".
            if (itemData["images"] != null)
            {
                foreach (var album in itemData["images"])
                {
                    if (album["type"] != null && (string)album["type"] == "album")
                    {
                        item.thumbnail = (string) album["source"];

                        break;
                    }
                }
            }

            item.link = (string)itemData["link"];
            item.type = (string)itemData["type"];
            if (item.type == "video" && itemData["picture"] != null)
            {
                item.thumbnail = (string)itemData["picture"];
            }

            item.created_time = (DateTime)itemData["created_time"];
            item.updated_time = (DateTime)itemData["updated_time"];
            // path holds only the item name, not the full folder chain.
            item.path = item.name;
        }

        private string GenerateGetFilesUrl(string folder)
        {
            string url = ServiceUrl.Of("https://apis.live.net/v5.0/") + folder + "/?pretty=false&access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// Streams fileStream with a PUT to the folder's files endpoint and completes with Done
        /// plus ID and FileLocation, or with Error, Canceled, Timeout or AnotherOperationInProcess.
        /// A given _globalcancelProcess becomes the shared source before the busy check, so it is
        /// installed even when the upload is then refused. autoCloseStream hands the file stream's
        /// ownership to this method.
        /// </summary>
        public Task<UploadFileEventArgs> UploadFileAsync(string folder, string fileName, Stream fileStream, long streamSize, bool autoCloseStream, object state, IProgress<int> progressReporter, CancellationTokenSource _globalcancelProcess)
        {
            var uploadFileCompletionSource = new TaskCompletionSource<UploadFileEventArgs>();
            if (_globalcancelProcess != null)
            {
                _cancelProcess = _globalcancelProcess;
            }
            else
            {
                _cancelProcess = new CancellationTokenSource();
            }


            Task task = new Task(() =>
            {
                if (_currentProcessType != CurrentProcessType.Idle)
                {
                    UploadFileEventArgs result1 = new UploadFileEventArgs(OperationResult.AnotherOperationInProcess, "", state, "", "");
                    uploadFileCompletionSource.SetResult(result1);
                    return;
                }

                _currentProcessType = CurrentProcessType.Uploading;

                UploadFileArguments args = new UploadFileArguments
                {
                    FileName = fileName,
                    FileStream = fileStream,
                    FolderName = folder,
                    State = state,
                    AutoCloseStream = autoCloseStream,
                };
                string url = GenerateUploadUrl(args);
                var request = HttpWebRequest.Create(url) as HttpWebRequest;
                request.Method = "PUT";
                // With write buffering off the body goes out as it is written, so ContentLength
                // must equal exactly the bytes read from fileStream.
                request.AllowWriteStreamBuffering = false;

                request.ContentLength = streamSize;
                       
                Task<Stream> requestStreamTask = Task<Stream>.Factory.FromAsync(request.BeginGetRequestStream, request.EndGetRequestStream, request);
                // Opening the request stream has 60 seconds. On timeout, cancel or a failed
                // connection the file stream is closed only if the caller gave ownership with
                // autoCloseStream.
                bool opened = false;
                try
                {
                    // Wait throws OperationCanceledException on cancel and AggregateException on a
                    // failed connection; both are swallowed, and opened stays false.
                    opened = requestStreamTask.Wait(60000, _cancelProcess.Token);
                }
                catch
                {
                }
                if (!opened)
                {
                    if (autoCloseStream)
                    {
                        try
                        {
                            fileStream.Close();
                        }
                        catch
                        {

                        }
                    }
                    
                    // Canceled when the shared token was cancelled; a timeout or failed connection
                    // both give Timeout.
                    UploadFileEventArgs result = new UploadFileEventArgs(_cancelProcess.IsCancellationRequested ? OperationResult.Canceled : OperationResult.Timeout, "Timeout", state, null, null);
                    _currentProcessType = CurrentProcessType.Idle;
                    uploadFileCompletionSource.SetResult(result);
                    return;
                }
                Stream requestStream = null;
                requestStream = requestStreamTask.Result;

                // Example with 4096-byte chunks and a 10000-byte file: the progress reports after
                // each read are 40, 81, 100 and then 100 again on the final empty read. Progress
                // is reported before each chunk is written, and the stream must support Position
                // and Length.
                int maxDataSize = 4096;

                // Starts as Error and changes to Done only when the response JSON parses.
                UploadFileEventArgs res = new UploadFileEventArgs(OperationResult.Error, "", state, null, null);
                {
                    try
                    {
                        byte[] buffer = new byte[maxDataSize];
                        do
                        {


                            int bytesRead = args.FileStream.Read(buffer, 0, maxDataSize);

                            if (progressReporter != null)
                            {
                                int perc = (int)(((double)args.FileStream.Position / (double)args.FileStream.Length) * 100.0);
                                progressReporter.Report(perc);
                            }

                            if (bytesRead == 0) break;
                            requestStream.Write(buffer, 0, bytesRead);
                            requestStream.Flush();
                        }
                        while (!_cancelProcess.Token.IsCancellationRequested);

                        if (_cancelProcess.Token.IsCancellationRequested)
                        {
                            throw new Exception("Canceled");
                        }
                        try
                        {
                            requestStream.Close();
                        }
                        catch
                        {

                        }
                        // An owned file stream is closed once the body is complete, before the
                        // response is awaited.
                        if(args.AutoCloseStream)
                        {
                            args.FileStream.Close();
                        }

                        Task<WebResponse> response = Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
                        // A 60-second timeout throws into the outer catch and stays Error; a
                        // cancel during the wait ends there as Canceled.
                        if (!response.Wait(60000, _cancelProcess.Token))
                        {
                            throw new Exception("Timeout");
                        }

                        string id = "";
                        string source = "";
                        try
                        {
                            HttpWebResponse resp = response.Result as HttpWebResponse;
                            String responseContent;
                            using (var reader = new StreamReader(resp.GetResponseStream()))
                            {
                                responseContent = reader.ReadToEnd();
                            }


                            JObject data = JObject.Parse(responseContent);
                            try
                            {
                                // Casting absent keys gives null without throwing, so any
                                // parseable JSON reply marks the upload Done, even with an empty
                                // ID.
                                id = (string)data["id"];
                                source = (string)data["source"];
                                res.Result = OperationResult.Done;
                                res.ID = id;
                                res.FileLocation = source;
                            }
                            catch
                            {

                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex is WebException)
                            {
                                var wex = ex as WebException;
                                if (wex.Status == WebExceptionStatus.RequestCanceled)
                                {
                                    string description = ex.Message;
                                }
                                else
                                {

                                    // A WWW-Authenticate header with invalid_token moves the
                                    // expiry back a day and saves it, so the next isRenewRequired
                                    // check renews the token. The upload result stays Error.
                                    if (wex.Response.Headers.AllKeys.Contains("WWW-Authenticate")
                                        && wex.Response.Headers["WWW-Authenticate"].Contains("invalid_token"))
                                    {
                                        this.UserToken.ExpiresIn = DateTime.Now.AddDays(-1);
                                        this.SaveToIsolatedStorage();

                                    }
                                    else
                                    {
                                        string description = ex.Message;
                                    }
                                }
                            }
                            else
                            {
                                string description = ex.Message;
                            }
                        }
                                               
                    }
                    catch (Exception ex)
                    {
                        // Cleanup runs in order: the owned file stream, the request stream, the
                        // abort, then the Canceled marking. If any step throws, the later steps
                        // are skipped and the result stays Error.
                        try
                        {
                            if(args.AutoCloseStream)
                            {
                                args.FileStream.Close();
                            }
                            requestStream.Close();
                            request.Abort();
                            if (_cancelProcess.IsCancellationRequested) res.Result = OperationResult.Canceled;
                        }
                        catch (Exception ex2)
                        {

                        }
                    }
                }

                // The state returns to Idle before the result is set, so a caller can start a new
                // operation right away from its continuation.
                _currentProcessType = CurrentProcessType.Idle;
                uploadFileCompletionSource.SetResult(res);
            });

            task.Start();
            return uploadFileCompletionSource.Task;
        }

        /// <summary>
        /// The file name is URL-encoded but the folder ID is not. Example: folder "F", file
        /// "a&amp;b.txt", token T gives root +
        /// "F/files/a%26b.txt?downsize_photo_uploads=false&amp;access_token=T".
        /// </summary>
        private string GenerateUploadUrl(UploadFileArguments uploadFileArguments)
        {
            string folderName = uploadFileArguments.FolderName;
            string fileName = uploadFileArguments.FileName;
            string url = ServiceUrl.Of("https://apis.live.net/v5.0/") + folderName + "/files/" + HttpUtility.UrlEncode(fileName) +
                         "?downsize_photo_uploads=false&access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// Raises OnUploadProgressChanged with the percentage when there is a subscriber.
        /// </summary>
        private void ReportProgress(int perc)
        {
            if (OnUploadProgressChanged != null)
            {
                OperationProgressEventArgs args = new OperationProgressEventArgs(perc);
                OnUploadProgressChanged(this, args);
            }
        }

        /// <summary>
        /// The new folder's name goes into the POST body, so the URL carries only the parent folder
        /// and the token.
        /// </summary>
        private string GenerateCreateFolderUrl(string folder, string newFolder)
        {
            string url = ServiceUrl.Of("https://apis.live.net/v5.0/") + folder + "?access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// Reports whether a web error's WWW-Authenticate header contains invalid_token. When it
        /// does, it also marks the token expired a day ago and saves it, so the next renewal check
        /// fires.
        /// </summary>
        private bool expiredToken(WebException wex)
        {

            if (wex.Response != null
                && wex.Response.Headers != null
                && wex.Response.Headers.AllKeys.Contains("WWW-Authenticate")
                && wex.Response.Headers["WWW-Authenticate"].Contains("invalid_token"))
            {
                this.UserToken.ExpiresIn = DateTime.Now.AddDays(-1);
                this.SaveToIsolatedStorage();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// POSTs a JSON object with name and description to the destination folder; 201 Created
        /// gives Done with the parsed folder, and any other status gives Error. Both strings are
        /// placed into the JSON text unescaped, so neither may contain a double quote or a
        /// backslash.
        /// </summary>
        public Task<CreateFolderEventArgs> CreateFolderAsync(string destinationFolder, string folderName, string description, object state)
        {
            var createFolderCompl = new TaskCompletionSource<CreateFolderEventArgs>();
            _cancelProcess = new CancellationTokenSource();

            Task task = new Task(() =>
            {
                if (_currentProcessType != CurrentProcessType.Idle)
                {
                    CreateFolderEventArgs result1 = new CreateFolderEventArgs(OperationResult.AnotherOperationInProcess, state, "");
                    createFolderCompl.SetResult(result1);
                    return;
                }
                CreateFolderEventArgs args = new CreateFolderEventArgs(OperationResult.Done, state, "");
                try
                {
                    _currentProcessType = CurrentProcessType.CreatingFolder;
                    var request = (HttpWebRequest) HttpWebRequest.Create(GenerateCreateFolderUrl(destinationFolder, folderName));
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    var dataReady = new AutoResetEvent(false);
                    Task<Stream> requestStreamTask = Task<Stream>.Factory.FromAsync(request.BeginGetRequestStream, request.EndGetRequestStream, request);

                    // Result blocks with no time limit until the request stream opens. A failure
                    // surfaces as AggregateException and reaches the outer catch as "Error".
                    using (StreamWriter writer = new StreamWriter(requestStreamTask.Result))
                    {
                        string content = "{\r\n\"name\": \"" + folderName + "\",\r\n\"description\": \"" + description + "\"\r\n}";
                        writer.Write(content);
                        writer.Flush();
                    }
                    {
                        Task<WebResponse> response = Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
                        try
                        {
                            // This wait has no cancellation token, so CancelAsync cannot end it;
                            // only the response, a failure or the 60-second limit can.
                            if (!response.Wait(60000))
                            {
                                throw new Exception("Timeout");
                            }
                            var resp = response.Result as HttpWebResponse;
                            if (resp.StatusCode == HttpStatusCode.Created)
                            {
                                
                                    string responseContent = "";
                                    using (var reader = new StreamReader(resp.GetResponseStream()))
                                    {
                                        responseContent = reader.ReadToEnd();
                                    }
                                    //Process response
                                    SkyDriveFileItem item = new SkyDriveFileItem();
                                    JObject itemData = JObject.Parse(responseContent);

                                    item.id = (string)itemData["id"];
                                    item.name = (string)itemData["name"];
                                    item.description = (string)itemData["description"];
                                    item.parent_id = (string)itemData["parent_id"];
                                    if (itemData["shared_with"]["access"] != null)
                                    {
                                        item.shared_with.Add("access", (string)itemData["shared_with"]["access"]);
                                    }

                                    // size falls back to 0 when absent, unlike fillSkyDriveItem,
                                    // which requires it. shared_with must still exist.
                                    item.size = itemData["size"] == null ? 0 : (long)itemData["size"];
                                    item.upload_location = (string)itemData["upload_location"];
                                    item.source = (string)itemData["source"];
                                    item.link = (string)itemData["link"];
                                    item.type = (string)itemData["type"];
                                    item.created_time = (DateTime)itemData["created_time"];
                                    item.updated_time = (DateTime)itemData["updated_time"];
                                    item.path = item.name;
                                    args.Result = OperationResult.Done;
                                    args.newFolder = item;
                            }
                            else
                            {
                                args.Result = OperationResult.Error;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Wait throws a failed request's WebException wrapped in an AggregateException.
                            if (ex is AggregateException) ex = ex.InnerException;
                            if (ex is WebException)
                                {
                                    var wex = ex as WebException;

                                    // The expired-token check runs first and has side effects; a
                                    // cancelled request gives Canceled, and other errors give
                                    // Error.
                                    if (expiredToken(wex))
                                    {
                                        args.Result = OperationResult.TokenExpired;
                                        args.ErrorString = "Token expired. Please retry operation";
                                    }
                                    else
                                    {
                                        if (wex.Status == WebExceptionStatus.RequestCanceled)
                                        {
                                            args.Result = OperationResult.Canceled;
                                            args.ErrorString = "Canceled";
                                        }
                                        else
                                        {
                                            args.Result = OperationResult.Error;
                                            args.ErrorString = ex.Message;
                                        }
                                    }
                                }
                                else
                                {
                                    args.Result = OperationResult.Error;
                                    args.ErrorString = ex.Message;
                                }
                          
                        }
                    }
                    }
                catch
                {
                    // Catches failures before or while writing the body, such as a stream that
                    // never opened, and reports a plain "Error".
                    args.Result = OperationResult.Error;
                    args.ErrorString = "Error";
                }
                // Idle is restored before the result is set, so a continuation can start another
                // operation.
                _currentProcessType = CurrentProcessType.Idle;
                createFolderCompl.SetResult(args);
            }, _cancelProcess.Token);

            task.Start();
            return createFolderCompl.Task;
        }

        /// <summary>
        /// Example: file ID "file.1" with token T gives root + "file.1/content/?access_token=T".
        /// </summary>
        private string GenerateDownloadFilesUrl(string fileName)
        {
            string url = ServiceUrl.Of("https://apis.live.net/v5.0/") + fileName + "/content/?access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// True when there is no token or its expiry has passed. With no token, RenewToken returns
        /// false, so callers report a renewal failure.
        /// </summary>
        private bool isRenewRequired()
        {
            if (UserToken == null) return true;
            return UserToken.ExpiresIn < DateTime.Now;
            
        }

        /// <summary>
        /// The URL carries the current access token in its query string.
        /// </summary>
        public string GetDirectUrl(string fileID)
        {
            return this.GenerateDownloadFilesUrl(fileID);
        }

        /// <summary>
        /// Renews the token first if needed, then returns the open response stream, which the
        /// caller must dispose. Task.Run unwraps the async lambda, so the returned task completes
        /// with the args. It neither checks nor sets the shared state and waits 15 s; any failure,
        /// timeout or cancel gives Error with no stream.
        /// </summary>
        public Task<DownloadFileEventArgs> DownloadFilesAsync(string fileID, object state, bool useBuffering)
        {
            return Task.Run(async () =>
            {

                if (this.isRenewRequired())
                {
                    var result = await this.RenewToken(null);
                    if (!result)
                    {
                        DownloadFileEventArgs args2 = new DownloadFileEventArgs(OperationResult.CannotRenewToken, state, "", null);
                        this.resetOperation();

                        return new DownloadFileEventArgs(OperationResult.Error, state, "", null);
                    }
                }

                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(GenerateDownloadFilesUrl(fileID));
                        request.AllowReadStreamBuffering = useBuffering;
                        request.Method = "GET";

                        Task<WebResponse> response = Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
                        if (!response.Wait(15000, this._cancelProcess.Token))
                        {
                            throw new Exception("Timeout");
                        }

                        HttpWebResponse resp = response.Result as HttpWebResponse;
                        Stream stream = resp.GetResponseStream();
                        return new DownloadFileEventArgs(OperationResult.Done, state, "", stream);
                    }
                    catch
                    {
                        return new DownloadFileEventArgs(OperationResult.Error, state, "", null);
                    }
                }
            }, _cancelProcess.Token);
        }

        /// <summary>
        /// Fetches any absolute URL without adding a token, but still requires a renewable token
        /// before it starts. A failed renewal returns CannotRenewToken, and other failures give
        /// Error; the wait limit is 60 s.
        /// </summary>
        public Task<DownloadFileEventArgs> DownloadUrlAsync(string url, bool useBuffering)
        {
            return Task.Run(async () =>
            {

                if (this.isRenewRequired())
                {
                    var result = await this.RenewToken(null);
                    if (!result)
                    {
                        DownloadFileEventArgs args2 = new DownloadFileEventArgs(OperationResult.CannotRenewToken, null, "", null);
                        this.resetOperation();

                        return args2;
                    }
                }



                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                        request.AllowReadStreamBuffering = useBuffering;
                        request.Method = "GET";

                        Task<WebResponse> response = Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
                        if (!response.Wait(60000, this._cancelProcess.Token))
                        {
                            throw new Exception("Timeout");
                        }

                        HttpWebResponse resp = response.Result as HttpWebResponse;
                        Stream stream = resp.GetResponseStream();
                        return new DownloadFileEventArgs(OperationResult.Done, null, "", stream);
                    }
                    catch
                    {
                        return new DownloadFileEventArgs(OperationResult.Error, null, "", null);
                    }
                }
            }, _cancelProcess.Token);
        }

        /// <summary>
        /// Format order is {0} ID, {1} token, {2} type. Example: ID "photo.1", size "small", token
        /// T gives root + "photo.1/picture?type=small&amp;access_token=T". The wait limit is 15 s.
        /// </summary>
        public Task<DownloadFileEventArgs> DownloadThumbnailAsync(string photo_id, string size, bool useBuffering)
        {
            return Task.Run(async () =>
            {

                if (this.isRenewRequired())
                {
                    var result = await this.RenewToken(null);
                    if (!result)
                    {
                        DownloadFileEventArgs args2 = new DownloadFileEventArgs(OperationResult.CannotRenewToken, null, "", null);
                        this.resetOperation();

                        return args2;
                    }
                }



                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(string.Format(ServiceUrl.Of("https://apis.live.net/v5.0/") + "{0}/picture?type={2}&access_token={1}",photo_id,UserToken.Token, size));
                        request.AllowReadStreamBuffering = useBuffering;
                        request.Method = "GET";

                        Task<WebResponse> response = Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
                        if (!response.Wait(15000, this._cancelProcess.Token))
                        {
                            throw new Exception("Timeout");
                        }

                        HttpWebResponse resp = response.Result as HttpWebResponse;
                        Stream stream = resp.GetResponseStream();
                        return new DownloadFileEventArgs(OperationResult.Done, null, "", stream);
                    }
                    catch
                    {
                        return new DownloadFileEventArgs(OperationResult.Error, null, "", null);
                    }
                }
            }, _cancelProcess.Token);
        }

        /// <summary>
        /// The ID is URL-encoded as a whole, so any '/' in it stays inside one path segment.
        /// </summary>
        private string GenerateUpdateUrl(string file)
        {
            string url = ServiceUrl.Of("https://apis.live.net/v5.0/") + HttpUtility.UrlEncode(file) + "?access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// Sends a COPY or MOVE with a JSON destination and completes with the response text as
        /// Done, or with Error, Timeout, NotLogged or AnotherOperationInProcess. It checks only for
        /// a null token, with no renewal. MovingItems has no branch in CancelProcess, and this
        /// method makes no new source, so CancelAsync has no effect on it.
        /// </summary>
        public Task<StandardOperationArgs> MoveItemAsync(string what, string toNameID, bool isCopy)
        {
            var updateTaskCompl = new TaskCompletionSource<StandardOperationArgs>();



            Task task = new Task(() =>
            {
                if (_currentProcessType != CurrentProcessType.Idle)
                {
                    StandardOperationArgs result1 = new StandardOperationArgs(OperationResult.AnotherOperationInProcess, "", null);
                    updateTaskCompl.SetResult(result1);
                    this.resetOperation();
                    return;
                }
                if (UserToken == null)
                {
                    StandardOperationArgs result1 = new StandardOperationArgs(OperationResult.NotLogged, null, null);
                    updateTaskCompl.SetResult(result1);
                    this.resetOperation();
                    return;
                }
                _currentProcessType = CurrentProcessType.MovingItems;




                string url = GenerateUpdateUrl(what);
                var request = HttpWebRequest.Create(url) as HttpWebRequest;
                request.Method = isCopy ? "COPY" : "MOVE";
                request.ContentType = "application/json";

                var dataReady = new AutoResetEvent(false);
                Stream stream = null;
                // If the request stream cannot be obtained, stream stays null and the event is
                // still set. The StreamWriter then throws, and the catch reports Error.
                AsyncCallback gsCallback = (asynchronousResult) =>
                {
                    try
                    {
                        stream = request.EndGetRequestStream(asynchronousResult);
                    }
                    catch
                    {
                        stream = null;
                    }
                    dataReady.Set();
                };
                request.BeginGetRequestStream(gsCallback, null);
                if (!dataReady.WaitOne(60000))
                {
                    StandardOperationArgs result = new StandardOperationArgs(OperationResult.Timeout, "", null);
                    updateTaskCompl.SetResult(result);
                    this.resetOperation();
                    return;
                }
                try
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        // toNameID is placed into the JSON unescaped, so it must not contain
                        // quotes or backslashes.
                        string content = "{ \"destination\" : \"" + toNameID + "\" }";
                        writer.Write(content);
                    }
                    // The response arrives in this callback after the outer task has finished;
                    // every branch resets the state and completes the task.
                    request.BeginGetResponse(new AsyncCallback((e) =>
                    {
                        HttpWebResponse resp = null;
                        try
                        {
                            resp = request.EndGetResponse(e) as HttpWebResponse;
                            if (resp == null)
                            {
                                StandardOperationArgs result = new StandardOperationArgs(OperationResult.Error, "", null);
                                this.resetOperation();
                                updateTaskCompl.SetResult(result);
                                return;
                            }
                            using (var reader = new StreamReader(resp.GetResponseStream()))
                            {
                                string output = reader.ReadToEnd();
                                StandardOperationArgs result = new StandardOperationArgs(OperationResult.Done, output, null);
                                this.resetOperation();
                                updateTaskCompl.SetResult(result);
                            }
                        }
                        catch
                        {
                            StandardOperationArgs result = new StandardOperationArgs(OperationResult.Error, "", null);
                            this.resetOperation();
                            updateTaskCompl.SetResult(result);
                        }
                    }), null);

                }
                catch
                {
                    StandardOperationArgs result = new StandardOperationArgs(OperationResult.Error, "", null);
                    this.resetOperation();
                    updateTaskCompl.SetResult(result);
                }
            });

            task.Start();
            return updateTaskCompl.Task;


        }

        /// <summary>
        /// PUTs property as the raw JSON body, so the caller supplies the complete JSON text. state
        /// is handed back in the result. Errors map to TokenExpired, which also marks the stored
        /// token expired, or to Canceled or Error.
        /// </summary>
        public Task<UpdateFileEventArgs> UpdateFilePropertyAsync(object state, string file, string property)
        {
            var updateTaskCompl = new TaskCompletionSource<UpdateFileEventArgs>();
            _cancelProcess = new CancellationTokenSource();


            Task task = new Task(() =>
            {
                if (_currentProcessType != CurrentProcessType.Idle)
                {
                    UpdateFileEventArgs result1 = new UpdateFileEventArgs(OperationResult.AnotherOperationInProcess, "", state);
                    updateTaskCompl.SetResult(result1);
                    this.resetOperation();
                    return;
                }
                if (UserToken == null)
                {
                    UpdateFileEventArgs result1 = new UpdateFileEventArgs(OperationResult.NotLogged, null, null);
                    updateTaskCompl.SetResult(result1);
                    this.resetOperation();
                    return;
                }
                _currentProcessType = CurrentProcessType.UpdatingProperties;

                


                string url = GenerateUpdateUrl(file);
                var request = HttpWebRequest.Create(url) as HttpWebRequest;
                request.Method = "PUT";
                request.ContentType = "application/json";
                
                // A 60-second wait for the request stream; a timeout completes with Timeout.
                var dataReady = new AutoResetEvent(false);
                Stream stream = null;
                AsyncCallback gsCallback = (asynchronousResult) =>
                {
                    try
                    {
                        stream = request.EndGetRequestStream(asynchronousResult);
                    }
                    catch
                    {
                        stream = null;
                    }
                    dataReady.Set();
                };
                request.BeginGetRequestStream(gsCallback, null);
                if (!dataReady.WaitOne(60000))
                {
                    UpdateFileEventArgs result1 = new UpdateFileEventArgs(OperationResult.Timeout, "", state);
                    updateTaskCompl.SetResult(result1);
                    this.resetOperation();
                    return;
                }
                try
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(property);
                    }
                }
                catch (Exception ex)
                {
                    // Aborts the request and closes the stream, ignoring failures, including a
                    // null stream after a failed open.
                    try
                    {
                        request.Abort();
                        stream.Close();
                        
                    }
                    catch
                    {

                    }
                    this.resetOperation();
                    UpdateFileEventArgs result = new UpdateFileEventArgs(OperationResult.Error, ex.Message, state);
                    updateTaskCompl.SetResult(result);
                    return;
                }
                request.BeginGetResponse(new AsyncCallback((e) =>
                {
                    HttpWebResponse resp = null;
                    try
                    {
                        resp = request.EndGetResponse(e) as HttpWebResponse;
                        if (resp == null)
                        {
                            UpdateFileEventArgs result = new UpdateFileEventArgs(OperationResult.Error, "", state);
                            this.resetOperation();
                            updateTaskCompl.SetResult(result);
                            return;
                        }
                        using (var reader = new StreamReader(resp.GetResponseStream()))
                        {
                            string output = reader.ReadToEnd();
                            UpdateFileEventArgs result = new UpdateFileEventArgs(OperationResult.Done, output, state);
                            updateTaskCompl.SetResult(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        UpdateFileEventArgs result;

                        if (ex is WebException)
                        {
                            var wex = ex as WebException;
                            if (this.expiredToken(wex))
                            {
                                result = new UpdateFileEventArgs(OperationResult.TokenExpired, "Token expired", state);
                            }
                            else if (wex.Status == WebExceptionStatus.RequestCanceled)
                            {
                                result = new UpdateFileEventArgs(OperationResult.Canceled, "Canceled", state);
                            }
                            else
                            {
                                result = new UpdateFileEventArgs(OperationResult.Error, wex.Message, state);
                            }

                        }
                        else
                        {
                            result = new UpdateFileEventArgs(OperationResult.Error, ex.Message, state);

                        }

                        updateTaskCompl.SetResult(result);

                    }

                    this.resetOperation();
                }), null);
            }, _cancelProcess.Token);

            task.Start();
            return updateTaskCompl.Task;
        }


        private void resetOperation()
        {
            this._currentProcessType = CurrentProcessType.Idle;
        }

        /// <summary>
        /// Example: ID "file.1" with token T gives root + "file.1/shared_read_link?access_token=T".
        /// </summary>
        private string GenerateShareLink(string file)
        {
            string url = ServiceUrl.Of("https://apis.live.net/v5.0/") + HttpUtility.UrlEncode(file) + "/shared_read_link?access_token=" + UserToken.Token;
            return url;
        }

        private string GenerateFileUrl(string file)
        {
            string url = ServiceUrl.Of("https://apis.live.net/v5.0/") + HttpUtility.UrlEncode(file) + "?access_token=" + UserToken.Token;
            return url;
        }


        /// <summary>
        /// Renews the token when needed, then GETs the shared read link and returns the response's
        /// "link" value, or an empty string when the field is absent. The outcome is Done,
        /// TokenExpired, Canceled, Error, CannotRenewToken or AnotherOperationInProcess.
        /// </summary>
        public Task<ShareLinkArgs> ShareLinkPropertyAsync(string file)
        {

            var shareLinkCompl = new TaskCompletionSource<ShareLinkArgs>();
            _cancelProcess = new CancellationTokenSource();


            Task task = new Task(async () =>
                {

                    if (_currentProcessType != CurrentProcessType.Idle)
                    {
                        ShareLinkArgs result1 = new ShareLinkArgs(OperationResult.AnotherOperationInProcess, "", null, null);
                        this.resetOperation();
                        shareLinkCompl.SetResult(result1);
                        return;
                    }
                    if (this.isRenewRequired())
                    {
                        var result = await this.RenewToken(null);
                        if (!result)
                        {
                            ShareLinkArgs args2 = new ShareLinkArgs(OperationResult.CannotRenewToken, "", null, null);
                            shareLinkCompl.SetResult(args2);
                            this.resetOperation();
                            return;
                        }
                    }
                    _currentProcessType = CurrentProcessType.ShareLink;



                    string url = GenerateShareLink(file);
                    var request = HttpWebRequest.Create(url) as HttpWebRequest;
                    request.Method = "GET";
                    

                request.BeginGetResponse(new AsyncCallback((e) =>
                    {
                        HttpWebResponse resp = null;
                        string output = "";
                        try
                        {
                            resp = request.EndGetResponse(e) as HttpWebResponse;
                            if (resp == null)
                            {
                                ShareLinkArgs result = new ShareLinkArgs(OperationResult.Error, "No response from server", null, null);
                                this.resetOperation();
                                shareLinkCompl.SetResult(result);
                                return;
                            }
                            string outputResult = "";
                            using (var reader = new StreamReader(resp.GetResponseStream()))
                            {
                                outputResult = reader.ReadToEnd();
                            }
                            // Invalid JSON throws into the catch below and is reported as Error
                            // with the parser's message.
                            JObject data = JObject.Parse(outputResult);
                            if (data["link"] != null)
                            {
                                output = (string)data["link"];
                            }
                            ShareLinkArgs result2 = new ShareLinkArgs(OperationResult.Done, "No response from server", output, null);
                            this.resetOperation();
                            shareLinkCompl.SetResult(result2);

                        }
                        catch (Exception ex)
                        {
                            ShareLinkArgs result1;
                            if (ex is WebException)
                            {
                                var wex = ex as WebException;

                                if (this.expiredToken(wex))
                                {
                                    result1 = new ShareLinkArgs(OperationResult.TokenExpired, "token expired", null, null);
                                }
                                else if (wex.Status == WebExceptionStatus.RequestCanceled)
                                {
                                    result1 = new ShareLinkArgs(OperationResult.Canceled, "Canceled", null, null);
                                }
                                else
                                {
                                    result1 = new ShareLinkArgs(OperationResult.Error, ex.Message, null, null);
                                }
                            }
                            else
                            {
                                result1 = new ShareLinkArgs(OperationResult.Error, ex.Message, null, null);
                            }
                            shareLinkCompl.SetResult(result1);
                        }

                        this.resetOperation();
                    }), null);




                }, _cancelProcess.Token);
            task.Start();
            return shareLinkCompl.Task;


        }

        /// <summary>
        /// Renews the token when needed and then sends DELETE; Done carries the response text. For
        /// web errors other than an expired token, a non-empty error body becomes the Error
        /// description, and a cancelled request gives Canceled.
        /// </summary>
        public Task<StandardOperationArgs> DeleteFileAsync(string file)
        {

            var deleteFileTaskCompl = new TaskCompletionSource<StandardOperationArgs>();
            _cancelProcess = new CancellationTokenSource();


            Task task = new Task(async () =>
            {
                if (_currentProcessType != CurrentProcessType.Idle)
                {
                    StandardOperationArgs result1 = new StandardOperationArgs(OperationResult.AnotherOperationInProcess, "", null);
                    deleteFileTaskCompl.SetResult(result1);
                    this.resetOperation();
                    return;
                }
                if (this.isRenewRequired())
                {
                    var result = await this.RenewToken(null);
                    if (!result)
                    {
                        StandardOperationArgs args2 = new StandardOperationArgs(OperationResult.CannotRenewToken, "", null);
                        deleteFileTaskCompl.SetResult(args2);
                        this.resetOperation();
                        return;
                    }
                }
                _currentProcessType = CurrentProcessType.DeleteFile;



                string url = GenerateFileUrl(file);
                var request = HttpWebRequest.Create(url) as HttpWebRequest;
                request.Method = "DELETE";



                request.BeginGetResponse(new AsyncCallback((e) =>
                {
                    HttpWebResponse resp = null;
                    try
                    {
                        resp = request.EndGetResponse(e) as HttpWebResponse;
                        if (resp == null)
                        {
                            StandardOperationArgs result = new StandardOperationArgs(OperationResult.Error, "", null);
                            this.resetOperation();
                            deleteFileTaskCompl.SetResult(result);
                            return;
                        }
                        using (var reader = new StreamReader(resp.GetResponseStream()))
                        {
                            string output = reader.ReadToEnd();
                            StandardOperationArgs result = new StandardOperationArgs(OperationResult.Done, output, null);
                            deleteFileTaskCompl.SetResult(result);
                        }
                    }
                    catch (Exception ex)
                    {
                        StandardOperationArgs result;
                        if (ex is WebException)
                        {
                            var wex = ex as WebException;

                            if (this.expiredToken(wex))
                            {
                                result = new StandardOperationArgs(OperationResult.TokenExpired, "Token expired", null);
                            }
                            else
                            {
                                string description = "";
                                // The body is read only when the server declared a positive
                                // length. Otherwise the description stays empty.
                                if (wex.Response != null && wex.Response.ContentLength > 0)
                                    description = new StreamReader(wex.Response.GetResponseStream()).ReadToEnd();
                                if (wex.Status == WebExceptionStatus.RequestCanceled)
                                {
                                    result = new StandardOperationArgs(OperationResult.Canceled, "Canceled", null);
                                }
                                else
                                {
                                    result = new StandardOperationArgs(OperationResult.Error, description, null);
                                }
                            }
                        }
                        else
                        {
                            result = new StandardOperationArgs(OperationResult.Error, ex.Message, null);

                        }

                        {
                            deleteFileTaskCompl.SetResult(result);

                        }
                    }

                    this.resetOperation();
                }), null);


            }, _cancelProcess.Token);
            task.Start();
            return deleteFileTaskCompl.Task;

        }

        /// <summary>
        /// Removes only the stored token. Existing instances keep their in-memory UserToken until
        /// Logout or a new login.
        /// </summary>
        public static void Unlink()
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
            {
                IsolatedStorageSettings.ApplicationSettings.Remove(IsoSettingsName);
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }
        /// <summary>
        /// Checks only that the key exists; it does not check the token's type or expiry.
        /// </summary>
        public static bool IsLinked()
        {
            return IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName);
        }

        /// <summary>
        /// Clears both the stored and the in-memory token, so the next LoginAsync opens the
        /// browser.
        /// </summary>
        public void Logout()
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
            {
                IsolatedStorageSettings.ApplicationSettings.Remove(IsoSettingsName);
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            this.UserToken = null;
        }
    }


}

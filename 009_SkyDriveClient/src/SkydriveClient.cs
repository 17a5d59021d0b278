/*
 * Signs a user in to Windows Live with OAuth and then calls the SkyDrive REST API from a phone
 * app. It can list a folder, download or upload a file, create a folder, update a file's
 * properties and fetch a read-only share link. Sign-in happens either through a WebBrowser popup
 * or by renewing a stored refresh token. Each operation sets _currentProcessType and stores its
 * HttpWebRequest in currentRequest. It finishes in an async callback that raises the matching
 * On...Complete event and returns the state to Idle. CancelProcess reads that state to choose
 * which request to abort and which Canceled event to raise. The token is saved in isolated storage
 * settings under one key; the constructor loads it and Logout removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using SkyDriveClient.ObjectClasses;
using System.IO.IsolatedStorage;
using SkyDriveClient.EventArgClasses;
using SkyDriveClient.HelperClasses;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Net.Browser;
using Microsoft.Phone.Net.NetworkInformation;
using SkyDriveClient.ArgumentClasses;


namespace SkyDriveClient
{
    /// <summary>
    /// Tracks one process state and one current request per instance. A second operation started
    /// while another runs replaces currentRequest, so only the newer request can then be aborted by
    /// CancelProcess.
    /// </summary>
    public class SkydriveClient
    {

        /// <summary>
        /// Sent as client_id in the login URL, in the authorization-code exchange and in the
        /// refresh-token request.
        /// </summary>
        public string AppID { get; set; }
        /// <summary>
        /// Kept already URL-encoded, with %20 between scopes, because it is inserted into LoginUrl
        /// as is.
        /// </summary>
        public string Scope { get; set; }
        /// <summary>
        /// Recorded from the theme argument of LoginAsync.
        /// </summary>
        public Themes CurrentTheme { get; set; }
        /// <summary>
        /// The single state value for the instance. The Idle check in GetFilesAsync,
        /// DownloadFilesAsync, CreateFolderAsync and RenewToken uses it, and CancelProcess branches
        /// on it.
        /// </summary>
        private CurrentProcessType _currentProcessType;
        public CurrentProcessType CurrentState
        {
            get { return _currentProcessType; }
        }
        /// <summary>
        /// Null means no session. It is loaded by the constructor and replaced by a browser login.
        /// StartRenewTokenAsync changes it in place, and AsynUploadFileComplete backdates its
        /// expiry when the server reports invalid_token.
        /// </summary>
        public LiveUserToken UserToken;
        /// <summary>
        /// Sent as client_secret in the code exchange and in the refresh-token request.
        /// </summary>
        private string SecretID;

        /// <summary>
        /// Worker of the latest upload. CancelProcess calls CancelAsync on it, and the chunk loop
        /// in _startUploadAsync polls CancellationPending after each write.
        /// </summary>
        private BackgroundWorker _worker;
        /// <summary>
        /// The latest request started by any operation. CancelProcess aborts it, and the pending
        /// callback then sees a RequestCanceled WebException and stays silent.
        /// </summary>
        private HttpWebRequest currentRequest;
        /// <summary>
        /// Refresh token from the code exchange or from a redirect fragment. The fragment path
        /// copies it into the new LiveUserToken.
        /// </summary>
        private string RefreshToken = "";
        /// <summary>
        /// Authorization code taken from the query of the redirect URL in wb_Navigated.
        /// </summary>
        private string TokenCode = "";

        /// <summary>
        /// Format string: {0} takes AppID and {1} takes Scope. Its redirect target is the desktop
        /// endpoint that wb_Navigated watches for.
        /// </summary>
        private const string LoginUrl = "https://oauth.live.com/authorize?client_id={0}&scope={1}&response_type=code&redirect_uri=https%3A%2F%2Foauth.live.com%2Fdesktop&display=touch&theme=dark";
        /// <summary>
        /// Key under which UserToken is stored in IsolatedStorageSettings.ApplicationSettings.
        /// </summary>
        private const string IsoSettingsName = "ZenveVel.SkyDriveClient.UserToken";


        #region Initialization

        /// <summary>
        /// Builds the encoded scope string, restores any saved token and lets the caller replace
        /// the two overlay texts. A null scope array throws in the foreach.
        /// </summary>
        public SkydriveClient(string appID, string secretId, string[] scope, string loginText, string renewText)
        {
            _currentProcessType = CurrentProcessType.Idle;
            AppID = appID;
            SecretID = secretId;
            // The offline-access scope always comes first, so the token response can carry a
            // refresh token for RenewToken.
            Scope = "wl.offline_access%20";
            foreach (string s in scope)
            {
                Scope += s + "%20";
            }
            // Drops the trailing "%20" (3 chars). Example: scopes {"wl.skydrive"} give
            // "wl.offline_access%20wl.skydrive%20", which becomes
            // "wl.offline_access%20wl.skydrive". An empty array gives "wl.offline_access".
            if (Scope.Length > 0)
                Scope = Scope.Remove(Scope.Length - 3, 3);
            // The stored value is read with "as", so a value of any other type leaves UserToken
            // null and login starts from the browser.
            if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
            {
                UserToken = IsolatedStorageSettings.ApplicationSettings[IsoSettingsName] as LiveUserToken;
            }

            //giving control to developer fo set their text:
            if (!string.IsNullOrEmpty(loginText))
                LoginText = loginText;
            // A null or empty text keeps the default in LoginText or RenewText.
            if (!string.IsNullOrEmpty(renewText))
                RenewText = renewText;
        }

        #endregion


        #region Login / LoginUrl / wb_Navigated

        /// <summary>
        /// Decides in this order: report NoNetwork, renew an expired token that has a refresh
        /// token, report Logged for a still-valid token, or show the browser login. A valid token
        /// with no OnLoginComplete subscriber falls through to the browser login.
        /// </summary>
        public void LoginAsync(Themes theme)
        {
            // Raised synchronously on the caller's thread. No popup or request is created.
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (OnLoginComplete != null)
                {
                    LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.NoNetwork, "No network");
                    OnLoginComplete.Invoke(this, args);
                }
                return;
            }
            CurrentTheme = theme;
            // ExpiresIn is a DateTime compared with local time. RenewToken returns silently if
            // another operation is not Idle, and in that case no event follows.
            if (UserToken != null && !string.IsNullOrEmpty(UserToken.RefreshToken) && UserToken.ExpiresIn < DateTime.Now)
            {
                RenewToken(null);
                return;
            }
            // The token is still valid, so no popup is shown and Logged is raised at once.
            if (UserToken != null && !string.IsNullOrEmpty(UserToken.Token) && UserToken.ExpiresIn > DateTime.Now
                && OnLoginComplete != null)
            {
                        LoginResultEventArgs lrea = new LoginResultEventArgs(LoginResult.Logged, "");
                        OnLoginComplete.Invoke(this, lrea);

                return;
            }

            // Reset so that the first Navigated event of the new browser hides the wait overlay.
            _isFirst = true;
            GenerateLoginUrl();
            // Set before the popup opens, so Back or a page navigation routes through
            // CancelProcess to a Canceled login result.
            _currentProcessType = CurrentProcessType.LoggingIn;

            ShowLoginPage();
        }

        /// <summary>
        /// True until the first Navigated event of the login browser has collapsed _shadowBorder.
        /// </summary>
        private bool _isFirst = true;

        /// <summary>
        /// False when there is no token. Otherwise it is true once the expiry time has passed.
        /// </summary>
        public bool RenewRequired { get { return isRenewRequired(); } }
        private bool isRenewRequired()
        {
            if (UserToken == null)
                return false;
            return UserToken.ExpiresIn < System.DateTime.Now;
        }

        /// <summary>
        /// Text shown over the login browser while the page loads. The constructor can replace it.
        /// </summary>
        private string LoginText = "Loading login page...";
        /// <summary>
        /// Text shown on the overlay during RenewToken. The constructor can replace it.
        /// </summary>
        private string RenewText = "Logging in...";

        /// <summary>
        /// Takes over the current page for a token refresh. It hooks the frame's Navigating and the
        /// page's BackKeyPress so both cancel. It saves and clears the app bar, then opens a popup
        /// over the page. ClosePopup undoes each step.
        /// </summary>
        private void ShowRefreshPage()
        {
            rootVisual = Application.Current.RootVisual as PhoneApplicationFrame;
            rootVisual.Navigating += new System.Windows.Navigation.NavigatingCancelEventHandler(rootVisual_Navigating);
            rootPage = rootVisual.Content as PhoneApplicationPage;
            if (rootVisual != null)
            {
                // Saved so ClosePopup can put the same bar back after the popup closes.
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(rootPage_BackKeyPress);
                }
            }

            // Offset 15 and height = root height − 15; for example, an 800-pixel root gives a
            // 785-pixel popup.
            popup = new Popup();
            popup.VerticalOffset = 15;
            popup.Height = Application.Current.RootVisual.RenderSize.Height - 15;
            popup.Child = GenerateRefreshForm();
            popup.IsOpen = true;
        }

        /// <summary>
        /// The overlay grid currently shown. wb_Navigated collapses it in the login form; in the
        /// refresh form it is the whole container.
        /// </summary>
        private Grid _shadowBorder;

        /// <summary>
        /// Full-screen grid. A black border at 0.8 opacity is added first so it draws beneath a
        /// centered stack of RenewText and an indeterminate progress bar.
        /// </summary>
        private UIElement GenerateRefreshForm()
        {
            Grid containerGrid = new Grid();
            containerGrid.Width = Application.Current.RootVisual.RenderSize.Width;
            containerGrid.Height = Application.Current.RootVisual.RenderSize.Height;

            _shadowBorder = containerGrid;

            Border shadowBorder = new Border();
            shadowBorder.Background = new SolidColorBrush(Colors.Black);
            shadowBorder.Opacity = 0.8;

            containerGrid.Children.Add(shadowBorder);

            ProgressBar pb = new ProgressBar();
            pb.IsIndeterminate = true;

            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;
            sp.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            TextBlock textBlock = new TextBlock();
            textBlock.Text = RenewText;
            textBlock.Foreground = new SolidColorBrush(Colors.White);
            textBlock.FontSize = 30;

            sp.Children.Add(textBlock);
            sp.Children.Add(pb);


            containerGrid.Children.Add(sp);

            return containerGrid;
        }

        /// <summary>
        /// Same page takeover as ShowRefreshPage, with the login browser form as the popup content.
        /// </summary>
        private void ShowLoginPage()
        {
            rootVisual = Application.Current.RootVisual as PhoneApplicationFrame;
            rootVisual.Navigating += new System.Windows.Navigation.NavigatingCancelEventHandler(rootVisual_Navigating);
            rootPage = rootVisual.Content as PhoneApplicationPage;
            if (rootVisual != null)
            {
                appbar = rootPage.ApplicationBar;
                if (rootPage != null)
                {
                    rootPage.ApplicationBar = null;
                    rootPage.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(rootPage_BackKeyPress);
                }
            }
            popup = new Popup();
            popup.VerticalOffset = 15;
            popup.Height = Application.Current.RootVisual.RenderSize.Height - 15;
            popup.Child = GenerateLoginForm();
            popup.IsOpen = true;
        }

        /// <summary>
        /// The page's bar saved while the popup hides it.
        /// </summary>
        private IApplicationBar appbar;
        /// <summary>
        /// Page whose BackKeyPress is hooked while the popup is open.
        /// </summary>
        private PhoneApplicationPage rootPage;
        /// <summary>
        /// Open popup. ClosePopup sets it to null.
        /// </summary>
        private Popup popup;
        /// <summary>
        /// Frame whose Navigating is hooked while the popup is open.
        /// </summary>
        private PhoneApplicationFrame rootVisual;


        /// <summary>
        /// Any page navigation while the popup is open is cancelled and treated as a user cancel of
        /// the current operation.
        /// </summary>
        private void rootVisual_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            CancelProcess();
            e.Cancel = true;
        }

        /// <summary>
        /// Back is swallowed so the page stays, and the operation is cancelled instead.
        /// </summary>
        private void rootPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            CancelProcess();
        }
        /// <summary>
        /// Cancel with an empty message, used by the back key, by navigation and by CancelAsync.
        /// </summary>
        private void CancelProcess()
        {
            CancelProcess("");
        }

        /// <summary>
        /// For each busy state it aborts currentRequest, ignoring exceptions, and raises that
        /// operation's Canceled event. Login and renew also close the popup and pass text as the
        /// message. Idle raises nothing. The state always ends as Idle.
        /// </summary>
        private void CancelProcess(string text)
        {
            if (_currentProcessType == CurrentProcessType.LoggingIn)
            {
                ClosePopup();
                if (OnLoginComplete != null)
                {
                    LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.Canceled, text);
                    OnLoginComplete.Invoke(this, args);
                }
            }
            else if (_currentProcessType == CurrentProcessType.Uploading)
            {
                // Abort makes the pending callback fail with RequestCanceled, which every callback
                // treats as silent, so only the Canceled event below reaches the caller.
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                // Lets the chunk loop in _startUploadAsync stop after the chunk it is currently
                // writing.
                if (_worker != null)
                {
                    try
                    {
                        _worker.CancelAsync();
                    }
                    catch { }
                }
                // Raises Canceled with a null state, because the caller's state object is not kept
                // here.
                CancelUpload();
            }
            else if (_currentProcessType == CurrentProcessType.GettingFiles)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelGettingFile();
            }
            else if (_currentProcessType == CurrentProcessType.CreatingFolder)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelCreateFolder();
            }
            else if (_currentProcessType == CurrentProcessType.Downloading)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelDownloadFile();
            }
            else if (_currentProcessType == CurrentProcessType.UpdatingProperties)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelUpdateProperty();
            }
            else if (_currentProcessType == CurrentProcessType.ShareLink)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                CancelShareLink();
            }
            else if (_currentProcessType == CurrentProcessType.RenewToken)
            {
                if (currentRequest != null)
                {
                    try
                    {
                        currentRequest.Abort();
                    }
                    catch { }
                }
                ClosePopup();
                if (OnLoginComplete != null)
                {
                    LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.Canceled, text);
                    OnLoginComplete.Invoke(this, args);
                }
            }

            _currentProcessType = CurrentProcessType.Idle;

        }

        /// <summary>
        /// The cancel helpers below send null in place of the caller's state object. Only
        /// CancelUpload also sets Idle itself; CancelProcess sets Idle for the others.
        /// </summary>
        private void CancelShareLink()
        {
            if (OnShareLinkComplete != null)
            {
                ShareLinkArgs args = new ShareLinkArgs(OperationResult.Canceled, "Canceled", "", null);
                OnShareLinkComplete.Invoke(this, args);
            }
        }
        private void CancelUpdateProperty()
        {
            if (OnUpdateComplete != null)
            {
                UpdateFileEventArgs args = new UpdateFileEventArgs(OperationResult.Canceled, "Canceled", null);
                OnUpdateComplete.Invoke(this, args);
            }
        }
        private void CancelDownloadFile()
        {
            if (OnDownloadFileComplete != null)
            {
                DownloadFileEventArgs args = new DownloadFileEventArgs(OperationResult.Canceled, null, "Canceled", null);
                OnDownloadFileComplete.Invoke(this, args);
            }
        }
        private void CancelCreateFolder()
        {
            if (OnCreateFolderComplete != null)
            {
                // This cancel event carries an empty message, unlike the other cancel helpers,
                // which pass "Canceled".
                CreateFolderEventArgs e = new CreateFolderEventArgs(OperationResult.Canceled, null, "");
                OnCreateFolderComplete.Invoke(this, e);
            }
        }
        private void CancelGettingFile()
        {
            if (OnGetFilesComplete != null)
            {
                GetFilesEventArgs args = new GetFilesEventArgs(OperationResult.Canceled, null, null, "Canceled");
                OnGetFilesComplete.Invoke(this, args);
            }
        }


        /// <summary>
        /// Stacks a script-enabled browser sized to the root visual under the wait overlay.
        /// Navigation starts while the form is built, and the overlay stays until the first
        /// Navigated event.
        /// </summary>
        private UIElement GenerateLoginForm()
        {
            Grid containerGrid = new Grid();

            WebBrowser wb = new WebBrowser();
            wb.IsScriptEnabled = true;
            wb.Navigated += new EventHandler<System.Windows.Navigation.NavigationEventArgs>(wb_Navigated);
            wb.NavigationFailed += new System.Windows.Navigation.NavigationFailedEventHandler(wb_NavigationFailed);
            wb.Height = Application.Current.RootVisual.RenderSize.Height;
            wb.Width = Application.Current.RootVisual.RenderSize.Width;

            containerGrid.Children.Add(wb);

            Grid waitGrid = new Grid();
            _shadowBorder = waitGrid;

            Border shadowBorder = new Border();
            shadowBorder.Background = new SolidColorBrush(Colors.Black);
            shadowBorder.Opacity = 0.8;

            waitGrid.Children.Add(shadowBorder);

            ProgressBar pb = new ProgressBar();
            pb.IsIndeterminate = true;

            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;
            sp.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            // Transparent, borderless TextBox with white text showing LoginText above the progress
            // bar.
            TextBox tb = new TextBox() { Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)), Foreground = new SolidColorBrush(Colors.White), BorderThickness = new Thickness(0) };
            tb.Text = LoginText;

            sp.Children.Add(tb);
            sp.Children.Add(pb);

            waitGrid.Children.Add(sp);

            containerGrid.Children.Add(waitGrid);

            wb.Navigate(new Uri(GenerateLoginUrl(), UriKind.Absolute));

            return containerGrid;

        }

        /// <summary>
        /// Because the state is LoggingIn, this ends as a Canceled login result carrying the
        /// connection message.
        /// </summary>
        private void wb_NavigationFailed(object sender, System.Windows.Navigation.NavigationFailedEventArgs e)
        {
            CancelProcess("Navigation error. Please check your internet connection.");
        }

        /// <summary>
        /// Watches each redirect. A desktop URL whose query starts with code is exchanged for
        /// tokens in the background. Another desktop URL has its fragment parsed for tokens. Any
        /// other URL only hides the overlay on the first visit.
        /// </summary>
        void wb_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // The first page has loaded, so the overlay is collapsed and the browser shows.
            if (_isFirst)
            {
                _isFirst = false;
                _shadowBorder.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (e.Uri.AbsoluteUri.ToLower().Contains("https://oauth.live.com/desktop?code"))
            {
                // Keeps only the query: "…/desktop?code=abc&x=1" becomes "code=abc&x=1".
                string paramStr = e.Uri.AbsoluteUri.Remove(0, e.Uri.AbsoluteUri.IndexOf('?') + 1);
                // The query is split on '=' and '&', so pars[0] is the first key and pars[1] is its
                // value.
                string[] pars = paramStr.Split('=', '&');

                // If the matched URL's first key is not code, nothing happens and the popup stays
                // open.
                if (pars[0] == "code")
                {
                    TokenCode = pars[1];
                    // The exchange is sent as a GET, with every field in the query string.
                    string content = "client_id=" + AppID + "&redirect_uri=https%3A%2F%2Foauth.live.com%2Fdesktop&client_secret=" + SecretID + "&code=" + TokenCode + "&grant_type=authorization_code";
                    string url = "https://oauth.live.com/token?" + content;


                    HttpWebRequest uploadRequest = WebRequest.Create(url) as HttpWebRequest;
                    // The callback runs off the UI thread, so the login event is queued through
                    // the Dispatcher.
                    uploadRequest.BeginGetResponse((result) =>
                    {
                        HttpWebRequest request = result.AsyncState as HttpWebRequest;
                        try
                        {
                            using (WebResponse response = request.EndGetResponse(result))
                            {
                                using (Stream streamResult = response.GetResponseStream())
                                {
                                    // Reads the JSON token response into
                                    // WindowsLiveAuthorizationCode.
                                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(WindowsLiveAuthorizationCode));
                                    WindowsLiveAuthorizationCode authCode = serializer.ReadObject(streamResult) as WindowsLiveAuthorizationCode;

                                    //now we have the token:
                                    RefreshToken = authCode.RefreshToken;
                                    // The authorization code is passed as the third argument; the
                                    // fragment path passes "" there.
                                    UserToken = new LiveUserToken(authCode.AccessToken, authCode.ExpiresIn, pars[1], authCode.RefreshToken);

                                    LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.Logged, "");
                                    // Saved before the event is queued, so a handler already finds
                                    // the token persisted.
                                    SaveToIsolatedStorage();
                                    if (OnLoginComplete != null)
                                    {
                                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                                        {
                                            OnLoginComplete.Invoke(this, args);
                                        });
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Any failure, including a parse error, is reported as AccessDenied
                            // with the exception message.
                            LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.AccessDenied, exc.Message);
                            if (OnLoginComplete != null)
                            {
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    OnLoginComplete.Invoke(this, args);
                                });
                            }
                        }
                    }, uploadRequest);

                    // Runs right after the request starts, not after the reply. The popup closes
                    // and the state is Idle while the exchange is still pending.
                    ClosePopup();
                    _currentProcessType = CurrentProcessType.Idle;
                    return;
                }
            }
            else
                if (e.Uri.AbsoluteUri.ToLower().Contains("https://oauth.live.com/desktop"))
                {
                    // Example: fragment "#access_token=t&expires_in=3600" becomes
                    // "access_token=t&expires_in=3600". A pair containing a second '=' is skipped
                    // by the Length check.
                    string replyUrl = System.Net.HttpUtility.HtmlDecode(e.Uri.Fragment).TrimStart('#');
                    string errorType = "";
                    string accessToken = "";
                    string expiresIn = "";

                    string[] details = replyUrl.Split('&');
                    foreach (string detailPair in details)
                    {
                        string[] pair = detailPair.Split('=');
                        if (pair.Length == 2)
                        {
                            if (pair[0] == "access_token")
                            {
                                accessToken = pair[1];
                            }
                            else
                                if (pair[0] == "expires_in")
                                {
                                    expiresIn = pair[1];
                                }
                                else
                                    if (pair[0] == "refresh_token")
                                    {
                                        RefreshToken = pair[1];
                                    }
                                    else
                                        if (pair[0] == "error")
                                        {
                                            accessToken = "";
                                            expiresIn = "";
                                            errorType = "Access denied";
                                            break;
                                        }
                        }
                    }

                    LoginResultEventArgs args = null;
                    // Missing either value clears UserToken without saving. errorType stays ""
                    // unless an error key was seen.
                    if (accessToken == "" || expiresIn == "")
                    {
                        UserToken = null;
                        args = new LoginResultEventArgs(LoginResult.AccessDenied, errorType);
                    }
                    else
                    {
                        UserToken = new LiveUserToken(accessToken, expiresIn, "", RefreshToken);
                        args = new LoginResultEventArgs(LoginResult.Logged, errorType);
                        SaveToIsolatedStorage();
                    }
                    ClosePopup();
                    _currentProcessType = CurrentProcessType.Idle;
                    // Raised directly on the browser's event thread, unlike the code path, which
                    // goes through the Dispatcher.
                    if (OnLoginComplete != null)
                    {
                        OnLoginComplete.Invoke(this, args);
                    }
                    return;
                }
        }
        /// <summary>
        /// Stores UserToken under IsoSettingsName and calls Save, which writes the settings to
        /// isolated storage.
        /// </summary>
        private void SaveToIsolatedStorage()
        {
            IsolatedStorageSettings.ApplicationSettings[IsoSettingsName] = UserToken;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
        /// <summary>
        /// Unhooks the handlers, restores the saved app bar and closes the popup. Removing through
        /// a new delegate works because delegate equality compares target and method.
        /// </summary>
        private void ClosePopup()
        {
            try
            {
                if (rootVisual != null)
                    rootVisual.Navigating -= new System.Windows.Navigation.NavigatingCancelEventHandler(rootVisual_Navigating);
                if (rootPage != null)
                    rootPage.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(rootPage_BackKeyPress);
            }
            catch { }
            rootPage.ApplicationBar = appbar;
            if (popup != null)
            {
                popup.IsOpen = false;
                popup = null;
            }
        }

        /// <summary>
        /// Fills AppID and the pre-encoded Scope into LoginUrl.
        /// </summary>
        private string GenerateLoginUrl()
        {
            return string.Format(LoginUrl, AppID, Scope);
        }
        #endregion

        #region Cancel
        /// <summary>
        /// Public entry to CancelProcess. It behaves like pressing Back and uses an empty message.
        /// </summary>
        public void CancelAsync()
        {
            CancelProcess();
        }
        #endregion



        /// <summary>
        /// Requests a read-only link for a file id. Unlike the Idle-gated operations it does not
        /// check the state. With no token it throws instead of raising an event, and the state is
        /// returned in OnShareLinkComplete.
        /// </summary>
        public void ShareLinkPropertyAsync(object state, string file)
        {
            if (UserToken != null)
            {
                _currentProcessType = CurrentProcessType.ShareLink;
                string url = GenerateShareLink(file);
                var uploadRequest = WebRequest.Create(url) as HttpWebRequest;
                currentRequest = uploadRequest;
                uploadRequest.Method = "GET";
                HttpRequestArguments argument = new HttpRequestArguments();
                argument.request = uploadRequest;
                argument.state = state;
                uploadRequest.BeginGetResponse(new AsyncCallback(AsynShareLinkComplete), argument);
                return;
            }
            throw new Exception("Not logged in.");
        }

        /// <summary>
        /// Reads the body and parses it as JSON. A data array is walked item by item; any other
        /// object counts as one item. Parse errors are swallowed, so the event still reports Done
        /// with an empty link.
        /// </summary>
        private void AsynShareLinkComplete(IAsyncResult e)
        {
            HttpRequestArguments args = e.AsyncState as HttpRequestArguments;
            HttpWebResponse res = null;
            string Error = "";
            string link = "";

            try
            {
                res = args.request.EndGetResponse(e) as HttpWebResponse;
                // Error is still empty here, so a null response returns without raising any event.
                if (res == null)
                {
                    if (Error != "")
                        ShareLinkError(Error, args.state);
                    return;
                }
                string sresult = "";
                using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                {
                    sresult = reader.ReadToEnd();
                }
                try
                {
                    using (StringReader sr = new StringReader(sresult))
                    {
                        JsonReader reader = new JsonReader(sr);
                        IDictionary<string, object> result = reader.ReadValue() as IDictionary<string, object>;
                        List<object> files = new List<object>();
                        if (result.ContainsKey("data"))
                        {
                            files = ((List<object>)result["data"]);
                        }
                        else
                        {
                            files.Add(result);
                        }
                        // Each item overwrites link, so the last item's link is the one reported.
                        foreach (IDictionary<string, object> item in files)
                        {
                            link = item["link"] as string;
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                if (ex is System.Net.WebException)
                {
                    var we = ex as System.Net.WebException;
                    // A cancelled request stays silent, because CancelProcess has already raised
                    // Canceled.
                    if (we.Status != WebExceptionStatus.RequestCanceled)
                        Error = ex.Message;
                    else
                        Error = "";
                }
                else
                    Error = ex.Message;
                if (Error != "")
                    ShareLinkError(Error, args.state);
                return;
            }
            ShareLinkDone(args.state, link);
        }

        /// <summary>
        /// Returns to Idle before raising Done, so a handler can start another operation.
        /// </summary>
        private void ShareLinkDone(object state, string link)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnShareLinkComplete != null)
            {
                ShareLinkArgs args = new ShareLinkArgs(OperationResult.Done, "", link, state);
                OnShareLinkComplete.Invoke(this, args);
            }
        }

        /// <summary>
        /// Returns to Idle before raising the error with the caller's state.
        /// </summary>
        private void ShareLinkError(string error, object state)
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnShareLinkComplete != null)
            {
                ShareLinkArgs args = new ShareLinkArgs(OperationResult.Error, error, "", state);
                OnShareLinkComplete.Invoke(this, args);
            }
        }

        #region Events Declaration section
        /// <summary>
        /// Events other than login are raised directly on the thread that ran the response
        /// callback. Only the login-result paths queue through the Dispatcher.
        /// </summary>
        public delegate void LoginResultEventHandler(object sender, LoginResultEventArgs e);
        public event LoginResultEventHandler OnLoginComplete;
        public delegate void UploadDoneEventHandler(object sender, UploadFileEventArgs e);
        public event UploadDoneEventHandler OnUploadComplete;
        public delegate void UpdateDoneEventHandler(object sender, UpdateFileEventArgs e);
        public event UpdateDoneEventHandler OnUpdateComplete;
        public delegate void ShareLinkDoneEventHandler(object sender, ShareLinkArgs e);
        public event ShareLinkDoneEventHandler OnShareLinkComplete;
        public delegate void OperationProgressEventHandler(object sender, OperationProgressEventArgs e);
        /// <summary>
        /// Raised on the upload worker thread after each chunk read, with a whole percentage.
        /// </summary>
        public event OperationProgressEventHandler OnUploadProgressChanged;
        public delegate void GetFilesEventHandler(object sender, GetFilesEventArgs e);
        public event GetFilesEventHandler OnGetFilesComplete;
        public delegate void DownloadFileEventHandler(object sender, DownloadFileEventArgs e);
        public event DownloadFileEventHandler OnDownloadFileComplete;
        public delegate void CreateFolderEventHandler(object sender, CreateFolderEventArgs e);
        public event CreateFolderEventHandler OnCreateFolderComplete;
        #endregion
        /// <summary>
        /// PUTs the JSON text in property to the file's URL. The calling thread blocks for up to 60
        /// seconds while the request stream is fetched. With no token it throws.
        /// </summary>
        public void UpdateFilePropertyAsync(object state, string file, string property)
        {
            if (UserToken != null)
            {
                _currentProcessType = CurrentProcessType.UpdatingProperties;
                string url = GenerateUpdateUrl(file);
                var uploadRequest = WebRequest.Create(url) as HttpWebRequest;
                currentRequest = uploadRequest;
                uploadRequest.Method = "PUT";
                uploadRequest.ContentType = "application/json";
                // The callback sets this event whether or not it obtained a stream, so the wait
                // ends early on failure too.
                var dataReady = new AutoResetEvent(false);
                Stream stream = null;

                AsyncCallback callbackResult = (asynchronousResult) =>
                {
                    try
                    {
                        stream = uploadRequest.EndGetRequestStream(asynchronousResult);
                    }
                    catch
                    {
                        stream = null;
                    }
                    dataReady.Set();

                };
                uploadRequest.BeginGetRequestStream(callbackResult, uploadRequest);
                // 60000 ms is 60 s. A timeout reports "Timeout" without aborting the request.
                if (!dataReady.WaitOne(60000))
                {
                    UpdateError("Timeout", state);
                    return;
                }
                try
                {
                    // If the callback failed, stream is null, the StreamWriter constructor throws,
                    // and the catch aborts and reports the message.
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(property);
                    }
                }
                catch (Exception exc)
                {
                    try
                    {
                        uploadRequest.Abort();
                        if (stream != null)
                            stream.Close();
                        UpdateError(exc.Message, state);
                        return;
                    }
                    catch { }
                }
                HttpRequestArguments args = new HttpRequestArguments();
                args.request = uploadRequest;
                args.state = state;
                uploadRequest.BeginGetResponse(new AsyncCallback(AsynUpdateComplete), args);
                return;
            }
            throw new Exception("Not logged in.");
        }

        /// <summary>
        /// Treats any response as success. The body is read into Error but then ignored, and
        /// UpdateDone is raised.
        /// </summary>
        private void AsynUpdateComplete(IAsyncResult e)
        {
            HttpRequestArguments args = e.AsyncState as HttpRequestArguments;
            HttpWebResponse res = null;
            string Error = "";
            try
            {
                res = args.request.EndGetResponse(e) as HttpWebResponse;
                if (res == null)
                {
                    // Error is still empty here, so a null response returns without an event.
                    if (Error != "")
                        UpdateError(Error, args.state);
                    return;
                }
                using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                {
                    Error = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                if (ex is System.Net.WebException)
                {
                    var we = ex as System.Net.WebException;
                    if (we.Status != WebExceptionStatus.RequestCanceled)
                        Error = ex.Message;
                    else
                        Error = "";
                }
                else
                    Error = ex.Message;
                if (Error != "")
                    UpdateError(Error, args.state);
                return;
            }
            UpdateDone(args.state);
        }

        /// <summary>
        /// Checks the network first and closes the stream when asked. Otherwise it hands an
        /// UploadFileArguments to a new BackgroundWorker, so the chunked copy runs off the caller's
        /// thread.
        /// </summary>
        public void UploadFileAsync(string folder, string fileName, Stream fileStream, bool autoCloseStream, object state)
        {

            if (!DeviceNetworkInformation.IsNetworkAvailable)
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
                UploadError("No network", state);
                return;
            }
            if (UserToken != null)
            {
                _worker = new BackgroundWorker();
                _worker.WorkerSupportsCancellation = true;
                _worker.DoWork += new DoWorkEventHandler(_startUploadAsync);
                _worker.RunWorkerAsync(new UploadFileArguments() { FileName = fileName, FileStream = fileStream, FolderName = folder, State = state, AutoCloseStream = autoCloseStream });
                return;
            }

            throw new Exception("Not logged in.");
        }
        /// <summary>
        /// Runs on the worker thread. It sets the Uploading state, prepares an unbuffered PUT with
        /// the file length, waits up to 60 seconds for the request stream and copies the file in
        /// chunks. It then closes the request stream and waits for the response asynchronously.
        /// </summary>
        private void _startUploadAsync(object sender, DoWorkEventArgs e)
        {
            _currentProcessType = CurrentProcessType.Uploading;
            BackgroundWorker worker = sender as BackgroundWorker;
            UploadFileArguments args = e.Argument as UploadFileArguments;
            string url = GenerateUploadUrl(e.Argument as UploadFileArguments);
            var uploadRequest = WebRequest.Create(url) as HttpWebRequest;
            currentRequest = uploadRequest;
            uploadRequest.Method = "PUT";
            var dataReady = new AutoResetEvent(false);
            Stream stream = null;
            AsyncCallback callbackResult = (asynchronousResult) =>
            {
                try
                {
                    stream = uploadRequest.EndGetRequestStream(asynchronousResult);
                }
                catch
                {
                    stream = null;
                }
                dataReady.Set();

            };
            // Needs a stream that reports Length. With write buffering off, the length must be set
            // before the request stream is requested.
            uploadRequest.ContentLength = args.FileStream.Length;
            uploadRequest.AllowWriteStreamBuffering = false;
            uploadRequest.BeginGetRequestStream(callbackResult, uploadRequest);
            if (!dataReady.WaitOne(60000))
            {
                UploadError("Timeout", args.State);
                try
                {
                    if (args.AutoCloseStream)
                        args.FileStream.Close();

                }
                catch { }
                return;
            }
            // Example: a 100000-byte file is read as 6 chunks of 16536 bytes, then 784 bytes, then
            // 0. Progress goes 16, 33 … 99, then 100 on the last data chunk and 100 again on the
            // empty read that ends the loop.
            int BuffSize = 16536;
            try
            {
                while (true)
                {
                    var Buff = new Byte[BuffSize];
                    int count = args.FileStream.Read(Buff, 0, BuffSize);
                    int perc = (int)(((double)args.FileStream.Position / (double)args.FileStream.Length) * 100);
                    ReportProgress(perc);
                    if (count == 0)
                        break;
                    stream.Write(Buff, 0, count);
                    stream.Flush();
                    // Cancel was already reported by CancelProcess, so this path aborts and
                    // returns without an event.
                    if (worker.CancellationPending)
                    {
                        try
                        {
                            uploadRequest.Abort();
                            stream.Close();
                            if (args.AutoCloseStream)
                                args.FileStream.Close();

                            return;
                        }
                        catch { }
                    }
                }

                if (args.AutoCloseStream)
                    args.FileStream.Close();

            }
            catch (Exception ex)
            {
                // Any read or write failure closes both streams, aborts the request and reports
                // the message.
                try
                {
                    if (args.AutoCloseStream)
                        args.FileStream.Close();
                    if (stream != null)
                        stream.Close();
                    uploadRequest.Abort();
                    UploadError(ex.Message, args.State);
                    return;
                }
                catch { }
            }
            // Closing the request stream completes the body before the response is requested.
            stream.Close();
            HttpRequestArguments argument = new HttpRequestArguments();
            argument.request = uploadRequest;
            argument.state = args.State;
            uploadRequest.BeginGetResponse(new AsyncCallback(AsynUploadFileComplete), argument);
            return;
        }

        /// <summary>
        /// Parses id and source from the JSON reply, taking the last item if a data array is
        /// present. An invalid_token challenge marks the stored token as expired, so RenewRequired
        /// turns true and the next LoginAsync renews it.
        /// </summary>
        private void AsynUploadFileComplete(IAsyncResult e)
        {
            HttpRequestArguments args = e.AsyncState as HttpRequestArguments;
            HttpWebResponse res = null;
            string Error = "";
            string id = "";
            string locationUrl = "";
            try
            {
                res = args.request.EndGetResponse(e) as HttpWebResponse;
                string sresult = "";
                using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                {
                    sresult = reader.ReadToEnd();
                }
                try
                {
                    using (StringReader sr = new StringReader(sresult))
                    {
                        JsonReader reader = new JsonReader(sr);
                        IDictionary<string, object> result = reader.ReadValue() as IDictionary<string, object>;
                        List<object> files = new List<object>();
                        if (result.ContainsKey("data"))
                        {
                            files = ((List<object>)result["data"]);
                        }
                        else
                        {
                            files.Add(result);
                        }
                        foreach (IDictionary<string, object> item in files)
                        {
                            id = item["id"] as string;
                            locationUrl = item["source"] as string;
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                if (ex is System.Net.WebException)
                {
                    var we = ex as System.Net.WebException;
                    if (we.Status != WebExceptionStatus.RequestCanceled)
                    {
                        if (we.Response != null && we.Response.Headers.AllKeys.Contains("WWW-Authenticate") && we.Response.Headers["WWW-Authenticate"].Contains("invalid_token"))
                        {
                            // Backdating the expiry by a day makes isRenewRequired and LoginAsync
                            // treat the token as expired.
                            UserToken.ExpiresIn = DateTime.Now.AddDays(-1);
                            SaveToIsolatedStorage();
                            Error = "Login expired. Plase try again";
                        }
                        else
                            Error = ex.Message;
                    }
                    else
                        Error = "";
                }
                else
                    Error = ex.Message;
            }
            // res is only null after an exception. Cancelled requests stay silent; other failures
            // raise an error.
            if (res == null)
            {
                if (Error != "")
                    UploadError(Error, args.state);
                return;
            }
            UploadDone(args.state, id, locationUrl);
        }

        /// <summary>
        /// Reports an upload percentage when OnUploadProgressChanged has a handler.
        /// </summary>
        private void ReportProgress(int perc)
        {
            if (OnUploadProgressChanged != null)
            {
                OperationProgressEventArgs args = new OperationProgressEventArgs(perc);
                OnUploadProgressChanged.Invoke(this, args);
            }
        }
        /// <summary>
        /// Returns to Idle and reports the new file's id and source URL with the caller's state.
        /// </summary>
        private void UploadDone(object state, string id, string location)
        {
            _currentProcessType = CurrentProcessType.Idle;

            if (OnUploadComplete != null)
            {
                UploadFileEventArgs args = new UploadFileEventArgs(OperationResult.Done, "", state, id, location);
                OnUploadComplete.Invoke(this, args);
            }
        }
        /// <summary>
        /// Returns to Idle and reports a finished property update.
        /// </summary>
        private void UpdateDone(object state)
        {
            _currentProcessType = CurrentProcessType.Idle;

            if (OnUpdateComplete != null)
            {
                UpdateFileEventArgs args = new UpdateFileEventArgs(OperationResult.Done, "", state);
                OnUpdateComplete.Invoke(this, args);
            }
        }


        /// <summary>
        /// Returns to Idle and raises Canceled with a null state and empty id and location.
        /// </summary>
        private void CancelUpload()
        {
            _currentProcessType = CurrentProcessType.Idle;
            if (OnUploadComplete != null)
            {
                UploadFileEventArgs args = new UploadFileEventArgs(OperationResult.Canceled, "Canceled", null, "", "");
                OnUploadComplete.Invoke(this, args);
            }
        }

        /// <summary>
        /// Returns to Idle and raises the upload error with the caller's state.
        /// </summary>
        private void UploadError(string error, object state)
        {
            _currentProcessType = CurrentProcessType.Idle;

            if (OnUploadComplete != null)
            {
                UploadFileEventArgs args = new UploadFileEventArgs(OperationResult.Error, error, state, "", "");
                OnUploadComplete.Invoke(this, args);
            }

        }

        /// <summary>
        /// Returns to Idle and raises the update error with the caller's state.
        /// </summary>
        private void UpdateError(string error, object state)
        {
            _currentProcessType = CurrentProcessType.Idle;

            if (OnUpdateComplete != null)
            {
                UpdateFileEventArgs args = new UpdateFileEventArgs(OperationResult.Error, error, state);
                OnUpdateComplete.Invoke(this, args);
            }

        }



        /// <summary>
        /// Folder is inserted as given, for example "me/skydrive" or a folder id, while the file
        /// name is URL-encoded. Every URL builder appends the access token as a query parameter.
        /// </summary>
        private string GenerateUploadUrl(UploadFileArguments uploadFileArguments)
        {
            string url = "https://apis.live.net/v5.0/" +
                uploadFileArguments.FolderName + "/files/" + HttpUtility.UrlEncode(uploadFileArguments.FileName) + "?access_token=" + this.UserToken.Token;
            return url;
        }
        /// <summary>
        /// The whole file id is URL-encoded and used as the resource path for the PUT.
        /// </summary>
        private string GenerateUpdateUrl(string file)
        {
            string url = "https://apis.live.net/v5.0/" +
                HttpUtility.UrlEncode(file) + "?access_token=" + this.UserToken.Token;
            return url;
        }
        /// <summary>
        /// Same shape as the update URL: an encoded id plus the access token.
        /// </summary>
        private string GenerateFileUrl(string file)
        {
            string url = "https://apis.live.net/v5.0/" + HttpUtility.UrlEncode(file) + "?access_token=" + this.UserToken.Token;
            return url;
        }
        /// <summary>
        /// Appends the shared_read_link segment to the encoded file id.
        /// </summary>
        private string GenerateShareLink(string file)
        {
            string url = "https://apis.live.net/v5.0/" + HttpUtility.UrlEncode(file) + "/shared_read_link?access_token=" + this.UserToken.Token;
            return url;
        }
        /// <summary>
        /// The folder path is inserted without encoding and followed by a slash.
        /// </summary>
        private string GenerateGetFilesUrl(string folder)
        {
            string url = "https://apis.live.net/v5.0/" + folder + "/?access_token=" + UserToken.Token + "";
            return url;
        }
        /// <summary>
        /// The file id is inserted without encoding, and the content segment returns the file's
        /// bytes.
        /// </summary>
        private string GenerateDownloadFilesUrl(string fileName)
        {
            string url = "https://apis.live.net/v5.0/" + fileName + "/content/?access_token=" + UserToken.Token;
            return url;
        }

        /// <summary>
        /// Only the parent folder forms the URL. The new folder's name and description travel in
        /// the JSON body.
        /// </summary>
        private string GenerateCreateFolderUrl(string folder, string newFolder)
        {
            string url = "https://apis.live.net/v5.0/" + folder + "?access_token=" + UserToken.Token;
            return url;
        }


        /// <summary>
        /// Requires a non-null UserToken, because its RefreshToken is read after the popup opens.
        /// It shows the refresh overlay, sends the refresh grant as a GET query and finishes in
        /// StartRenewTokenAsync.
        /// </summary>
        public void RenewToken(object state)
        {
            // If another operation is running, nothing is shown or sent.
            if (_currentProcessType != CurrentProcessType.Idle)
                return;
            ShowRefreshPage();

            _currentProcessType = CurrentProcessType.RenewToken;

            Dictionary<string, string> content = new Dictionary<string, string>();
            content.Add("client_id", AppID);
            content.Add("client_secret", SecretID);
            content.Add("redirect_uri", "https://oauth.live.com/desktop");
            // If UserToken is null, this throws after the popup is shown and the state is already
            // RenewToken.
            content.Add("refresh_token", UserToken.RefreshToken);
            content.Add("grant_type", "refresh_token");


            // Convert the dictionary into a string and encode it suitable to be posted
            StringBuilder builder = new StringBuilder();
            foreach (var kvp in content)
            {
                if (builder.Length > 0)
                    builder.Append("&");
                // Only the values are URL-encoded and the keys are used as is. Pairs are joined
                // with '&', giving for example "grant_type=refresh_token".
                string value = HttpUtility.UrlEncode(kvp.Value);
                builder.AppendFormat("{0}={1}", kvp.Key, value);
            }
            string url = "https://oauth.live.com/token?" + builder.ToString();



            HttpWebRequest httpRequest = WebRequest.CreateHttp(url);
            RenewTokenArguments argument = new RenewTokenArguments();

            argument.Request = httpRequest;
            argument.State = state;
            currentRequest = httpRequest;
            // A synchronous failure to start the request reports AccessDenied. The popup is closed
            // only when a login handler exists.
            try
            {
                httpRequest.BeginGetResponse(new AsyncCallback(StartRenewTokenAsync), argument);
            }
            catch (Exception exc)
            {
                if (OnLoginComplete != null)
                {
                    LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.AccessDenied, exc.Message);
                    ClosePopup();
                    OnLoginComplete.Invoke(this, args);
                }
                _currentProcessType = CurrentProcessType.Idle;
            }
        }

        /// <summary>
        /// Runs off the UI thread. It updates the existing token in place, saves it and then,
        /// through the Dispatcher, closes the popup and raises Logged or AccessDenied.
        /// </summary>
        private void StartRenewTokenAsync(IAsyncResult e)
        {
            try
            {
                RenewTokenArguments rta = e.AsyncState as RenewTokenArguments;
                HttpWebRequest request = rta.Request;
                using (var response = request.EndGetResponse(e))
                {
                    using (var streamResult = response.GetResponseStream())
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(WindowsLiveAuthorizationCode));
                        WindowsLiveAuthorizationCode authCode = serializer.ReadObject(streamResult) as WindowsLiveAuthorizationCode;

                        UserToken.RefreshToken = authCode.RefreshToken;
                        UserToken.Token = authCode.AccessToken;
                        int expiresIn = 0;
                        if (Int32.TryParse(authCode.ExpiresIn, out expiresIn))
                        {
                            // Keeps a 20-second margin: expires_in 3600 gives an expiry 3580 s
                            // from now. A value that does not parse leaves the old expiry
                            // unchanged.
                            UserToken.ExpiresIn = DateTime.Now.AddSeconds(expiresIn - 20);
                        }
                        _currentProcessType = CurrentProcessType.Idle;

                        SaveToIsolatedStorage();

                        if (OnLoginComplete != null)
                        {
                            LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.Logged, "");
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                ClosePopup();
                                OnLoginComplete.Invoke(this, args);
                            });
                        }
                        else
                            Deployment.Current.Dispatcher.BeginInvoke(() => { ClosePopup(); });
                    }
                }
            }
            catch (Exception exc)
            {
                if (OnLoginComplete != null)
                {
                    LoginResultEventArgs args = new LoginResultEventArgs(LoginResult.AccessDenied, exc.Message);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ClosePopup();
                        OnLoginComplete.Invoke(this, args);
                    });
                }
                else
                    Deployment.Current.Dispatcher.BeginInvoke(() => { ClosePopup(); });
            }
            // Set on both paths, even though the popup closes later on the UI thread.
            _currentProcessType = CurrentProcessType.Idle;
        }

        /// <summary>
        /// Get all files and folders inside the specific folder. (like ls command)
        /// </summary>
        /// <param name="folder">use 'me/skydrive/' or 'me/skydrive/folderID'.</param>
        public void GetFilesAsync(string folder, object state)
        {
            // A call while busy is ignored without any event.
            if (_currentProcessType != CurrentProcessType.Idle)
                return;

            _currentProcessType = CurrentProcessType.GettingFiles;
            // The folder is inserted unencoded into the URL, with the access token appended.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GenerateGetFilesUrl(folder));
            currentRequest = request;
            request.Method = "GET";
            GetFilesArguments argument = new GetFilesArguments();
            argument.Request = request;
            argument.State = state;
            request.BeginGetResponse(new AsyncCallback(StartGetFilesAsync), argument);
        }

        /// <summary>
        /// No token check is made here, so with a null UserToken building the URL throws. A call
        /// while busy is ignored without any event.
        /// </summary>
        public void DownloadFilesAsync(string fileID, object state)
        {
            if (_currentProcessType != CurrentProcessType.Idle)
                return;

            _currentProcessType = CurrentProcessType.Downloading;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GenerateDownloadFilesUrl(fileID));
            currentRequest = request;
            request.Method = "GET";
            DownloadFileArguments argument = new DownloadFileArguments();
            argument.Request = request;
            argument.State = state;
            request.BeginGetResponse(new AsyncCallback(StartDownloadFilesAsync), argument);
        }

        /// <summary>
        /// Passes the open response stream to the handler, which must read and close it. The event
        /// fires before the state returns to Idle, so any Idle-gated call made inside the handler
        /// is ignored.
        /// </summary>
        private void StartDownloadFilesAsync(IAsyncResult e)
        {
            DownloadFileArguments args = (DownloadFileArguments)e.AsyncState;
            HttpWebResponse result = null;
            Stream stream = null;
            try
            {
                result = args.Request.EndGetResponse(e) as HttpWebResponse;
                stream = result.GetResponseStream();

                if (OnDownloadFileComplete != null)
                {
                    DownloadFileEventArgs eargs = new DownloadFileEventArgs(OperationResult.Done, args.State, "", stream);
                    OnDownloadFileComplete.Invoke(this, eargs);
                }
            }
            catch (Exception exc)
            {
                if (exc is System.Net.WebException)
                {
                    var we = exc as System.Net.WebException;
                    string error = "";
                    if (we.Status != WebExceptionStatus.RequestCanceled)
                        error = exc.Message;
                    else
                        error = "";

                    // Cancelled requests raise nothing, because CancelProcess has already raised
                    // Canceled.
                    if (OnDownloadFileComplete != null && error != "")
                    {
                        DownloadFileEventArgs eargs = new DownloadFileEventArgs(OperationResult.Error, args.State, error, null);
                        OnDownloadFileComplete.Invoke(this, eargs);
                    }
                }
                else if (OnDownloadFileComplete != null)
                {
                    DownloadFileEventArgs eargs = new DownloadFileEventArgs(OperationResult.Error, args.State, exc.Message, null);
                    OnDownloadFileComplete.Invoke(this, eargs);
                }
            }
            _currentProcessType = CurrentProcessType.Idle;
        }

        /// <summary>
        /// Parses the folder listing into SkyDriveFileItem objects. {"data":[a,b]} gives two items,
        /// while a single object, such as a file's own metadata, gives one. The event fires before
        /// the state returns to Idle.
        /// </summary>
        private void StartGetFilesAsync(IAsyncResult e)
        {
            GetFilesArguments args = e.AsyncState as GetFilesArguments;
            HttpWebResponse result = null;
            List<SkyDriveFileItem> files = null;
            try
            {
                result = args.Request.EndGetResponse(e) as HttpWebResponse;

                files = new List<SkyDriveFileItem>();
                // A null response leaves files empty and raises no event, but the state still
                // returns to Idle.
                if (result != null)
                {
                    StreamReader reader = new StreamReader(result.GetResponseStream());
                    string responseText = reader.ReadToEnd();
                    reader.Close();
                    using (StringReader sr = new StringReader(responseText))
                    {
                        JsonReader jsonReader = new JsonReader(sr);
                        IDictionary<string, object> res = jsonReader.ReadValue() as IDictionary<string, object>;

                        List<object> lstFiles = new List<object>();
                        if (res.ContainsKey("data"))
                        {
                            lstFiles = ((List<object>)res["data"]);
                        }
                        else
                        {
                            lstFiles.Add(res);
                        }

                        foreach (IDictionary<string, object> item in lstFiles)
                        {
                            SkyDriveFileItem f = new SkyDriveFileItem();
                            // Read with the indexer, so an item without an id throws
                            // KeyNotFoundException and the whole listing is reported as an error.
                            // The other fields go through DictReader.
                            f.id = item["id"] as string;
                            f.name = DictReader.GetString(item, "name");
                            f.description = DictReader.GetString(item, "description");
                            f.parent_id = DictReader.GetString(item, "parent_id");
                            f.size = DictReader.GetLong(item, "size");
                            f.upload_location = DictReader.GetString(item, "upload_location");
                            f.comments_count = DictReader.GetInt(item, "comments_count");
                            f.comments_enabled = DictReader.GetBool(item, "comments_enabled");
                            f.is_embeddable = DictReader.GetBool(item, "is_embeddable");
                            f.source = DictReader.GetString(item, "source");
                            f.link = DictReader.GetString(item, "link");
                            f.type = DictReader.GetString(item, "type");
                            f.created_time = DictReader.GetDate(item, "created_time");
                            f.updated_time = DictReader.GetDate(item, "updated_time");

                            files.Add(f);
                        }
                        if (OnGetFilesComplete != null)
                        {
                            GetFilesEventArgs eargs = new GetFilesEventArgs(OperationResult.Done, files, args.State, "");
                            OnGetFilesComplete.Invoke(this, eargs);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (exc is System.Net.WebException)
                {
                    var we = exc as System.Net.WebException;
                    string error = "";
                    if (we.Status != WebExceptionStatus.RequestCanceled)
                        error = exc.Message;
                    else
                        error = "";

                    if (OnGetFilesComplete != null && error != "")
                    {
                        GetFilesEventArgs eargs = new GetFilesEventArgs(OperationResult.Error, null, args.State, error);
                        OnGetFilesComplete.Invoke(this, eargs);
                    }
                }
                else if (OnGetFilesComplete != null)
                {
                    GetFilesEventArgs eargs = new GetFilesEventArgs(OperationResult.Error, null, args.State, exc.Message);
                    OnGetFilesComplete.Invoke(this, eargs);
                }
            }
            _currentProcessType = CurrentProcessType.Idle;
        }

        /// <summary>
        /// POSTs a JSON body to the parent folder. A call while busy is ignored without any event.
        /// The body is written in GetRequestStreamForFolderCreation once the request stream is
        /// ready.
        /// </summary>
        public void CreateFolderAsync(string destinationFolder, string folderName, string description, object state)
        {
            if (_currentProcessType != CurrentProcessType.Idle)
                return;
            _currentProcessType = CurrentProcessType.CreatingFolder;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GenerateCreateFolderUrl(destinationFolder, folderName));
            currentRequest = request;
            request.Method = "POST";
            request.ContentType = "application/json";
            FolderCreateArguments args = new FolderCreateArguments();
            args.FolderName = folderName;
            args.FolderDescription = description;
            args.Request = request;
            args.State = state;
            request.BeginGetRequestStream(new AsyncCallback(GetRequestStreamForFolderCreation), args);
        }

        private void GetRequestStreamForFolderCreation(IAsyncResult e)
        {
            var args = e.AsyncState as FolderCreateArguments;

            // Braces are doubled for string.Format. For name "Docs" and description "x" this
            // produces {"name": "Docs", "description": "x"}, with CRLF line breaks. The values are
            // inserted exactly as given.
            var requestData = string.Format("{{\r\n\"name\": \"{0}\",\r\n\"description\": \"{1}\"\r\n}}", args.FolderName, args.FolderDescription);

            StreamWriter stream = null;

            try
            {
                Stream requestStream = args.Request.EndGetRequestStream(e);
                stream = new StreamWriter(requestStream);
                if (stream != null)
                    stream.Write(requestData);
                stream.Close();

                // The response is handled by BeginCreateFolderAsync with the same arguments
                // object.
                args.Request.BeginGetResponse(new AsyncCallback(BeginCreateFolderAsync), args);
            }
            catch (Exception exp)
            {
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch { }
                }
                // A cancelled request stays silent. Other failures raise an error, which also
                // returns the state to Idle.
                if (exp is System.Net.WebException)
                {
                    var we = exp as System.Net.WebException;
                    string error = exp.Message;
                    if (we.Status == WebExceptionStatus.RequestCanceled)
                        error = "";
                    if (error != "")
                        ErrorCreateFolder(error, args.State);
                }
                else
                    ErrorCreateFolder(exp.Message, args.State);
            }
        }

        /// <summary>
        /// Sets Idle before checking the status. Only 201 Created counts as success; any other
        /// status is reported by its enum name.
        /// </summary>
        private void BeginCreateFolderAsync(IAsyncResult e)
        {
            var args = e.AsyncState as FolderCreateArguments;
            try
            {
                HttpWebResponse response = args.Request.EndGetResponse(e) as HttpWebResponse;
                _currentProcessType = CurrentProcessType.Idle;
                if (response.StatusCode == System.Net.HttpStatusCode.Created)
                {
                    if (OnCreateFolderComplete != null)
                    {
                        CreateFolderEventArgs eargs = new CreateFolderEventArgs(OperationResult.Done, args.State, "");
                        OnCreateFolderComplete.Invoke(this, eargs);
                    }
                }
                else
                    ErrorCreateFolder(response.StatusCode.ToString(), args.State);

            }
            catch (Exception exp)
            {
                if (exp is System.Net.WebException)
                {
                    var we = exp as System.Net.WebException;
                    // Unlike the other callbacks, a WebException is reported by its Status name
                    // rather than its message.
                    string error = we.Status.ToString();
                    if (we.Status == WebExceptionStatus.RequestCanceled)
                        error = "";
                    if (error != "")
                        ErrorCreateFolder(error, args.State);
                }
                else
                    ErrorCreateFolder(exp.Message, args.State);
            }
        }

        /// <summary>
        /// Raises the error event first and then returns the state to Idle.
        /// </summary>
        private void ErrorCreateFolder(string error, object state)
        {
            if (OnCreateFolderComplete != null)
            {
                CreateFolderEventArgs eargs = new CreateFolderEventArgs(OperationResult.Error, state, error);
                OnCreateFolderComplete.Invoke(this, eargs);
            }
            _currentProcessType = CurrentProcessType.Idle;
        }

        /// <summary>
        /// Removes the saved token from the settings and clears it in memory, so the next
        /// LoginAsync shows the browser login.
        /// </summary>
        public void Logout()
        {
            if (IsolatedStorageSettings.ApplicationSettings.Contains(IsoSettingsName))
                IsolatedStorageSettings.ApplicationSettings.Remove(IsoSettingsName);
            UserToken = null;
        }
    }
}

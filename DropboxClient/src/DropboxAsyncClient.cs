/*
 * Talks to Dropbox API v2 over one shared HttpClient. LoginAsync gets a bearer token through a
 * WebBrowser popup and the OAuth code exchange, and every later call sends that token in its
 * Authorization header through Request. RPC operations go through Call, which gives a status and a
 * JSON object, and ToItem turns Dropbox metadata into a DropboxItem. Content transfers go through
 * Download and UploadStreamAsync, with their arguments in a header. Every operation takes its
 * cancellation token from Operation, so CancelProcess stops whatever is running and the next call
 * starts with a fresh source. Failures come back as a status, null or false rather than as
 * exceptions.
 */
using DropboxClient.Classes;
using DropboxClient.EventArgs;
using Microsoft.Phone.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DropboxClient
{
    /// <summary>
    /// Dropbox API v2: RPC calls (POST, JSON in and out) on api.dropboxapi.com, content calls on
    /// content.dropboxapi.com with the arguments in the Dropbox-API-Arg header. Sign-in is OAuth 2 with an
    /// authorization code, shown in a WebBrowser popup over the current page. Paths are "Docs/a.txt" or
    /// "/Docs/a.txt"; "" and "/" are the root.
    /// </summary>
    public class DropboxAsyncClient
    {
        #region Consts
        const string AuthorizeUrl = "https://www.dropbox.com/oauth2/authorize";
        /// <summary>
        /// Sign-in ends when the browser reaches an address that starts with this. ShowLoginPage
        /// compares it case-insensitively, and QueryValue reads the code from that address.
        /// </summary>
        const string RedirectUrl = "http://localhost/";
        const string ApiUrl = "https://api.dropboxapi.com/2/";
        const string ContentUrl = "https://content.dropboxapi.com/2/";
        /// <summary>
        /// ToItem compares a file's extension with this list in lower case to decide whether the
        /// file has a thumbnail; folders never get one.
        /// </summary>
        static readonly string[] ThumbnailTypes = { ".jpg", ".jpeg", ".png", ".tiff", ".tif", ".gif", ".bmp", ".webp" };
        #endregion

        #region Props
        // No time limit: a large transfer takes as long as it takes, and CancelProcess stops it.
        static readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        string _appKey;
        /// <summary>
        /// Sent together with the code in the token exchange.
        /// </summary>
        string _appSecret;
        string _authText;
        /// <summary>
        /// Once this source is cancelled, Operation replaces it. A cancel therefore reaches only
        /// the calls that already hold its token, not later ones.
        /// </summary>
        CancellationTokenSource _cancelProcess = new CancellationTokenSource();

        /// <summary>
        /// Null until sign-in and again after Logout. While it is null, Request sends an empty
        /// bearer token.
        /// </summary>
        public DropboxToken UserToken { get; set; }

        /// <summary>Raised when a sign-in gives a new token.</summary>
        public event EventHandler OnTokenChanged;
        #endregion

        /// <summary>
        /// useDefaultToken, cacheId and useCache are the shape the other clients share: this client keeps no
        /// token of its own (the provider saves it) and reads every listing fresh.
        /// </summary>
        public DropboxAsyncClient(string appKey, string appSecret, bool useDefaultToken, string authText, string cacheId, bool useCache)
        {
            _appKey = appKey;
            _appSecret = appSecret;
            _authText = authText;
        }

        #region Sign-in
        /// <summary>
        /// Shows the Dropbox sign-in page, then trades the code it gives for a token.
        /// </summary>
        public async Task<DefaultOperationArgs> LoginAsync()
        {
            // Starts as Error with an empty message, and each exit changes only what applies. A
            // thrown exception therefore leaves Error, with the exception's message.
            var result = new DefaultOperationArgs(OperationResult.Error, "");
            try
            {
                // The same redirect string goes to the authorize page and again into the token
                // exchange. OAuth 2 requires the two to match before the code is accepted.
                string redirect = ServiceUrl.Of(RedirectUrl);
                string back = await ShowLoginPage(ServiceUrl.Of(AuthorizeUrl) + "?response_type=code&client_id=" + Uri.EscapeDataString(_appKey) +
                    "&redirect_uri=" + Uri.EscapeDataString(redirect), redirect);
                // Two cases both count as Canceled: no redirect at all (the back key or a failed
                // page), and a redirect that carries no code, such as one that carries an error.
                string code = back == null ? null : QueryValue(back, "code");
                if (code == null)
                {
                    result.Result = OperationResult.Canceled;
                    return result;
                }
                var form = new FormUrlEncodedContent(new Dictionary<string, string> {
                    { "code", code }, { "grant_type", "authorization_code" }, { "client_id", _appKey },
                    { "client_secret", _appSecret }, { "redirect_uri", redirect } });
                using (var resp = await _http.PostAsync(ServiceUrl.Of(ApiUrl.Replace("/2/", "/oauth2/token")), form))
                {
                    // The body is parsed before the status is checked. A body that is not JSON
                    // therefore throws, and the catch reports the parser's message.
                    var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                    if (!resp.IsSuccessStatusCode)
                    {
                        // error_description is used first, then error. Both may be absent, which
                        // leaves Error null.
                        result.Error = (string)json["error_description"] ?? (string)json["error"];
                        return result;
                    }
                    // When account_id is missing, UserId becomes an empty string rather than null.
                    UserToken = new DropboxToken { UserId = (string)json["account_id"] ?? "", OauthToken = (string)json["access_token"] };
                }
                result.Result = OperationResult.Ok;
                // Raised only after UserToken holds the new token, so handlers can read it.
                if (OnTokenChanged != null)
                    OnTokenChanged(this, System.EventArgs.Empty);
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        static string QueryValue(string url, string name)
        {
            int q = url.IndexOfAny(new[] { '?', '#' });
            if (q < 0) return null;
            foreach (var pair in url.Substring(q + 1).Split('&', '#'))
            {
                // Splits on the first '=' only, so a value that itself contains '=' stays whole.
                var kv = pair.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0] == name)
                    return Uri.UnescapeDataString(kv[1]);
            }
            return null;
        }

        /// <summary>
        /// Opens a popup with a WebBrowser on the UI thread and waits for the redirect to the loopback
        /// address: gives that address, or null when the person goes back or another page fails. (A phone
        /// has no page at the loopback address, so the redirect may arrive as a failed navigation.)
        /// </summary>
        Task<string> ShowLoginPage(string url, string redirect)
        {
            // Completed by the UI-thread handlers below; the caller can await it from any thread.
            var compl = new TaskCompletionSource<string>();
            // Popup and WebBrowser have to be created on the UI thread, so the work goes through
            // the dispatcher. This method returns before the popup is shown.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var frame = Application.Current.RootVisual as PhoneApplicationFrame;
                var page = frame == null ? null : frame.Content as PhoneApplicationPage;
                var popup = new Popup();
                var wb = new WebBrowser();
                wb.IsScriptEnabled = true;
                var grid = new Grid();
                grid.Children.Add(new TextBlock { Text = _authText });
                grid.Children.Add(wb);
                // Declared before close so that close can unhook it. It is assigned afterwards
                // because it calls close.
                EventHandler<CancelEventArgs> backKey = null;
                Action<Uri> close = (address) =>
                {
                    if (page != null)
                        page.BackKeyPress -= backKey;
                    popup.IsOpen = false;
                    // TrySetResult is used because close can run more than once, for example on a
                    // failed navigation after the back key; only the first result counts. An
                    // address that does not start with the redirect gives null.
                    compl.TrySetResult(address != null && address.AbsoluteUri.StartsWith(redirect, StringComparison.OrdinalIgnoreCase) ? address.AbsoluteUri : null);
                };
                // Cancelling the key press stops the page from navigating back while the popup is
                // open.
                backKey = (s, e) => { e.Cancel = true; close(null); };
                // When there is no current page, the back key is not hooked, and only a navigation
                // can end the sign-in.
                if (page != null)
                    page.BackKeyPress += backKey;
                wb.Navigated += (s, e) =>
                {
                    // Pages other than the redirect, such as the later steps of the sign-in form,
                    // leave the popup open.
                    if (e.Uri.AbsoluteUri.StartsWith(redirect, StringComparison.OrdinalIgnoreCase))
                        close(e.Uri);
                };
                // Any failed navigation ends the sign-in. close passes the failed address on only
                // when it is the redirect, and gives null otherwise.
                wb.NavigationFailed += (s, e) => close(e.Uri);
                popup.Child = grid;
                popup.IsOpen = true;
                wb.Navigate(new Uri(url, UriKind.Absolute));
            });
            return compl.Task;
        }

        /// <summary>Forgets the token.</summary>
        public void Logout()
        {
            // Only clears the token held here; nothing is sent to Dropbox.
            UserToken = null;
        }
        #endregion

        #region Requests
        /// <summary>
        /// For callers that build their own HttpWebRequest. UserToken must be set, because its
        /// OauthToken is read directly.
        /// </summary>
        public void AddAuthHeaders(HttpWebRequest req)
        {
            req.Headers["Authorization"] = "Bearer " + UserToken.OauthToken;
        }

        public void CancelProcess()
        {
            // Cancels every operation that took its token from the current source. Operation hands
            // out a new source afterwards.
            _cancelProcess.Cancel();
        }

        /// <summary>Each operation runs under the source CancelProcess cancels, renewed once cancelled.</summary>
        CancellationToken Operation()
        {
            // Example: CancelProcess during a download cancels that download. The next
            // GetFilesAsync sees IsCancellationRequested, creates a new source and runs normally.
            if (_cancelProcess.IsCancellationRequested)
                _cancelProcess = new CancellationTokenSource();
            return _cancelProcess.Token;
        }

        /// <summary>"Docs/a.txt", "/Docs/a.txt" → "/Docs/a.txt"; "", "/" → "" (the root).</summary>
        static string DropboxPath(string path)
        {
            // A null path counts as the root.
            path = (path ?? "").Trim('/');
            return path == "" ? "" : "/" + path;
        }

        /// <summary>Dropbox-API-Arg takes JSON in an HTTP header, so all but ASCII is escaped.</summary>
        static string Arg(object arg)
        {
            return JsonConvert.SerializeObject(arg, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
        }

        HttpRequestMessage Request(string url, HttpContent content)
        {
            // Every Dropbox API v2 call is a POST, content calls included.
            var req = new HttpRequestMessage(HttpMethod.Post, ServiceUrl.Of(url)) { Content = content };
            // Without a token the header holds only "Bearer ". The call still goes out, and if the
            // service answers 401, Failure turns that into BadToken.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (UserToken == null ? "" : UserToken.OauthToken));
            return req;
        }

        static OperationResult Failure(HttpResponseMessage resp)
        {
            // Only 401 is singled out. Every other failing status becomes Error.
            return resp.StatusCode == HttpStatusCode.Unauthorized ? OperationResult.BadToken : OperationResult.Error;
        }

        /// <summary>An RPC call: the status and the JSON answer (its error_summary on failure).</summary>
        async Task<Tuple<OperationResult, JObject>> Call(string endpoint, object arg, CancellationToken cancel)
        {
            // A null arg sends no body at all.
            var content = arg == null ? null : new StringContent(JsonConvert.SerializeObject(arg), System.Text.Encoding.UTF8, "application/json");
            using (var resp = await _http.SendAsync(Request(ApiUrl + endpoint, content), cancel))
            {
                string text = await resp.Content.ReadAsStringAsync();
                // An answer that does not start with '{' is wrapped, so callers can always read
                // error_summary. Example: the text "Error in call" becomes {"error_summary":"Error
                // in call"}.
                JObject json = text.StartsWith("{") ? JObject.Parse(text) : new JObject(new JProperty("error_summary", text));
                return Tuple.Create(resp.IsSuccessStatusCode ? OperationResult.Ok : Failure(resp), json);
            }
        }

        static DropboxItem ToItem(JToken meta)
        {
            // path_display is the full path including the name.
            string path = (string)meta["path_display"];
            string name = (string)meta["name"];
            bool isDir = (string)meta[".tag"] == "folder";
            // GetExtension gives "" for a name without a dot, and "" is not in the list.
            bool thumb = !isDir && ThumbnailTypes.Contains(System.IO.Path.GetExtension(name).ToLowerInvariant());
            // Path holds the parent folder. Example: "/Docs/a.txt" has its last slash at 5 and
            // gives "/Docs"; "/a.txt" has it at 0 and gives "/".
            int slash = path.LastIndexOf('/');
            // When server_modified or size is absent, as for a folder, the item gets
            // DateTime.MinValue and 0. Thumbnail holds the full path, for DownloadThumbnailAsync.
            return new DropboxItem
            {
                IsDir = isDir,
                Name = name,
                Path = slash <= 0 ? "/" : path.Substring(0, slash),
                modified = meta["server_modified"] == null ? DateTime.MinValue : (DateTime)meta["server_modified"],
                Size = meta["size"] == null ? 0 : (long)meta["size"],
                HasThumbnail = thumb,
                Thumbnail = thumb ? path : null
            };
        }

        /// <summary>An RPC call that answers with the metadata of one item: that item, or null.</summary>
        async Task<DropboxItem> ItemCall(string endpoint, object arg)
        {
            try
            {
                var r = await Call(endpoint, arg, Operation());
                // The answer's item sits under "metadata". A failing status gives null, and so
                // does any exception, cancellation included, so callers cannot tell a cancel from
                // a failure.
                return r.Item1 == OperationResult.Ok ? ToItem(r.Item2["metadata"]) : null;
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region Files
        /// <summary>Lists a folder, following has_more to the end.</summary>
        public async Task<GetFilesArgs> GetFilesAsync(string path)
        {
            // Stays Error unless the page loop finishes.
            var result = new GetFilesArgs { Result = OperationResult.Error };
            try
            {
                // One token serves all the pages, so CancelProcess also stops the listing between
                // pages.
                var cancel = Operation();
                var r = await Call("files/list_folder", new { path = DropboxPath(path) }, cancel);
                var files = new List<DropboxItem>();
                // Example: a listing that comes as three pages with has_more true, true, false
                // collects the entries of all three, and Files is set only at the last page. If a
                // page fails, the loop stops with Files unset and that page's status in Result.
                while (r.Item1 == OperationResult.Ok)
                {
                    files.AddRange(r.Item2["entries"].Select(ToItem));
                    if (!(bool)r.Item2["has_more"])
                    {
                        result.Files = files;
                        break;
                    }
                    r = await Call("files/list_folder/continue", new { cursor = (string)r.Item2["cursor"] }, cancel);
                }
                result.Result = r.Item1;
                // A successful answer has no error_summary, so Error becomes empty.
                result.Error = (string)r.Item2["error_summary"] ?? "";
            }
            catch (OperationCanceledException)
            {
                result.Result = OperationResult.Canceled;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        public Task<DropboxItem> CreateFolderAsync(string path)
        {
            return ItemCall("files/create_folder_v2", new { path = DropboxPath(path) });
        }

        /// <summary>
        /// Uses move_v2, so the new path can be in another folder as well as under another name.
        /// </summary>
        public Task<DropboxItem> RenameItem(string fromPath, string toPath)
        {
            return ItemCall("files/move_v2", new { from_path = DropboxPath(fromPath), to_path = DropboxPath(toPath) });
        }

        public Task<DropboxItem> CopyItem(string fromPath, string toPath)
        {
            return ItemCall("files/copy_v2", new { from_path = DropboxPath(fromPath), to_path = DropboxPath(toPath) });
        }

        public async Task<bool> DeleteItem(string path)
        {
            // True only when the delete call gave back metadata.
            return await ItemCall("files/delete_v2", new { path = DropboxPath(path) }) != null;
        }

        /// <summary>A shared link to the item: a new one, or the one it already has. Null on failure.</summary>
        public async Task<string> ShareItemAsync(string path)
        {
            try
            {
                var cancel = Operation();
                // Any failure of the create call, an existing link included, falls through to
                // listing the links the item already has.
                var r = await Call("sharing/create_shared_link_with_settings", new { path = DropboxPath(path) }, cancel);
                if (r.Item1 == OperationResult.Ok)
                    return (string)r.Item2["url"];
                r = await Call("sharing/list_shared_links", new { path = DropboxPath(path), direct_only = true }, cancel);
                // An empty list gives null.
                return r.Item1 == OperationResult.Ok ? r.Item2["links"].Select(l => (string)l["url"]).FirstOrDefault() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>A temporary link that streams the file without sign-in; null on failure.</summary>
        public string GetDirectLink(string path)
        {
            try
            {
                // Waits synchronously on the call, so the calling thread is held until the answer
                // arrives. Exceptions come wrapped and are caught below.
                var r = Call("files/get_temporary_link", new { path = DropboxPath(path) }, Operation()).Result;
                return r.Item1 == OperationResult.Ok ? (string)r.Item2["link"] : null;
            }
            catch
            {
                return null;
            }
        }

        public Task<DownloadFileArgs> DownloadFileAsync(string path, bool useBuffering)
        {
            return Download("files/download", new { path = DropboxPath(path) }, useBuffering);
        }

        public Task<DownloadFileArgs> DownloadThumbnailAsync(string path, bool useBuffering)
        {
            // Asks for a 128 by 128 JPEG, whatever the file's own format is.
            return Download("files/get_thumbnail", new { path = DropboxPath(path), format = "jpeg", size = "w128h128" }, useBuffering);
        }

        async Task<DownloadFileArgs> Download(string endpoint, object arg, bool useBuffering)
        {
            // DownloadedSize stays -1 on failure, and also when the answer gives no
            // Content-Length.
            var result = new DownloadFileArgs { Result = OperationResult.Error, DownloadedSize = -1 };
            try
            {
                // No body: the arguments go in the Dropbox-API-Arg header.
                var req = Request(ContentUrl + endpoint, null);
                req.Headers.Add("Dropbox-API-Arg", Arg(arg));
                // With useBuffering the whole body is read into memory before this returns.
                // Without it, only the headers are awaited, and FileStream then reads from the
                // network.
                var resp = await _http.SendAsync(req, useBuffering ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead, Operation());
                if (!resp.IsSuccessStatusCode)
                {
                    result.Result = Failure(resp);
                    result.Error = await resp.Content.ReadAsStringAsync();
                    // The response is disposed only on this path. On success it stays open because
                    // FileStream reads from it, and the caller owns that stream.
                    resp.Dispose();
                    return result;
                }
                result.FileStream = await resp.Content.ReadAsStreamAsync();
                result.DownloadedSize = resp.Content.Headers.ContentLength ?? -1;
                result.Result = OperationResult.Ok;
            }
            catch (OperationCanceledException)
            {
                result.Result = OperationResult.Canceled;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Uploads the stream to the path (replacing a file there), reporting 0-100 to progress. Gives
        /// the new file, or null on failure or when cancelled (by CancelProcess or globalCancel).
        /// </summary>
        public async Task<DropboxItem> UploadStreamAsync(string path, Stream stream, long streamSize, IProgress<int> progress, CancellationTokenSource globalCancel)
        {
            try
            {
                // The linked source fires when either CancelProcess or globalCancel cancels.
                var cancel = globalCancel == null ? Operation() : CancellationTokenSource.CreateLinkedTokenSource(Operation(), globalCancel.Token).Token;
                var req = Request(ContentUrl + "files/upload", new ProgressContent(stream, streamSize, progress, cancel));
                // overwrite replaces any file already at the path instead of failing.
                req.Headers.Add("Dropbox-API-Arg", Arg(new { path = DropboxPath(path), mode = "overwrite", mute = true }));
                using (var resp = await _http.SendAsync(req, cancel))
                {
                    if (!resp.IsSuccessStatusCode)
                        return null;
                    // The upload answer holds the file's metadata at the top level, not under
                    // "metadata" as ItemCall expects.
                    return ToItem(JObject.Parse(await resp.Content.ReadAsStringAsync()));
                }
            }
            catch
            {
                // A failing status, a cancel and any exception all give the same null.
                return null;
            }
        }
        #endregion
    }
}

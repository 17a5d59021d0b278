using GoogleDriveClient.Classes;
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

namespace GoogleDriveClient
{
    /// <summary>
    /// Google Drive API v3 with OAuth 2 (authorization code, offline access, refresh tokens). Items are
    /// named by their Drive ids. Every call first makes sure of a token: the one it has while it lasts,
    /// else a refreshed one, else a sign-in in a WebBrowser popup over the current page. A call the
    /// service refuses (401) is tried once more with a refreshed token.
    /// </summary>
    public class GoogleDriveAsyncClient
    {
        #region Consts
        const string AuthorizeUrl = "https://accounts.google.com/o/oauth2/v2/auth";
        const string TokenUrl = "https://oauth2.googleapis.com/token";
        const string RedirectUrl = "http://localhost/";
        const string FilesUrl = "https://www.googleapis.com/drive/v3/files";
        const string UploadUrl = "https://www.googleapis.com/upload/drive/v3/files";
        const string FolderType = "application/vnd.google-apps.folder";
        const string Fields = "id,name,mimeType,size,createdTime,modifiedTime,parents,thumbnailLink,shared";
        #endregion

        #region Props
        // No time limit: a large transfer takes as long as it takes, and CancelOperation stops it.
        static readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly SemaphoreSlim _signIn = new SemaphoreSlim(1);
        string _clientId;
        string _clientSecret;
        CancellationTokenSource _cancelProcess = new CancellationTokenSource();

        public GoogleDriveToken UserToken { get; set; }

        /// <summary>The id of the account's root folder, known after the first listing.</summary>
        public string rootFolderID { get; private set; }

        /// <summary>Raised when a sign-in or a refresh gives a new token.</summary>
        public event EventHandler OnTokenChanged;
        #endregion

        /// <summary>
        /// useDefaultToken, cacheId and useCache are the shape the other clients share: this client keeps no
        /// token of its own (the provider saves it) and reads every listing fresh.
        /// </summary>
        public GoogleDriveAsyncClient(string clientId, string clientSecret, bool useDefaultToken, string cacheId, bool useCache)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        #region Sign-in and tokens
        /// <summary>Shows the Google sign-in page, then trades the code it gives for tokens.</summary>
        public async Task<DefaultOperationArgs> LoginAsync()
        {
            var result = new DefaultOperationArgs(OperationResult.RequestAccessTokenDenied, "");
            try
            {
                string redirect = ServiceUrl.Of(RedirectUrl);
                string back = await ShowLoginPage(ServiceUrl.Of(AuthorizeUrl) + "?response_type=code&access_type=offline&client_id=" +
                    Uri.EscapeDataString(_clientId) + "&redirect_uri=" + Uri.EscapeDataString(redirect) +
                    "&scope=" + Uri.EscapeDataString("https://www.googleapis.com/auth/drive"), redirect);
                string code = back == null ? null : QueryValue(back, "code");
                if (code != null && await RequestToken(new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", code } }))
                    result.Result = OperationResult.Done;
            }
            catch (Exception ex)
            {
                result.Result = OperationResult.Error;
                result.Error = ex.Message;
            }
            return result;
        }

        static string QueryValue(string url, string name)
        {
            int q = url.IndexOf('?');
            if (q < 0) return null;
            foreach (var pair in url.Substring(q + 1).Split('&', '#'))
            {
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
            var compl = new TaskCompletionSource<string>();
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var frame = Application.Current.RootVisual as PhoneApplicationFrame;
                var page = frame == null ? null : frame.Content as PhoneApplicationPage;
                var popup = new Popup();
                var wb = new WebBrowser();
                wb.IsScriptEnabled = true;
                EventHandler<CancelEventArgs> backKey = null;
                Action<Uri> close = (address) =>
                {
                    if (page != null)
                        page.BackKeyPress -= backKey;
                    popup.IsOpen = false;
                    compl.TrySetResult(address != null && address.AbsoluteUri.StartsWith(redirect, StringComparison.OrdinalIgnoreCase) ? address.AbsoluteUri : null);
                };
                backKey = (s, e) => { e.Cancel = true; close(null); };
                if (page != null)
                    page.BackKeyPress += backKey;
                wb.Navigated += (s, e) =>
                {
                    if (e.Uri.AbsoluteUri.StartsWith(redirect, StringComparison.OrdinalIgnoreCase))
                        close(e.Uri);
                };
                wb.NavigationFailed += (s, e) => close(e.Uri);
                popup.Child = wb;
                popup.IsOpen = true;
                wb.Navigate(new Uri(url, UriKind.Absolute));
            });
            return compl.Task;
        }

        /// <summary>Asks the token endpoint for tokens (a code or a refresh token); true when it gave them.</summary>
        async Task<bool> RequestToken(Dictionary<string, string> form)
        {
            form["client_id"] = _clientId;
            form["client_secret"] = _clientSecret;
            form["redirect_uri"] = ServiceUrl.Of(RedirectUrl);
            using (var resp = await _http.PostAsync(ServiceUrl.Of(TokenUrl), new FormUrlEncodedContent(form)))
            {
                if (!resp.IsSuccessStatusCode)
                    return false;
                var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                var token = new GoogleDriveToken();
                token.OauthToken = (string)json["access_token"];
                token.ExpiresIn = DateTime.UtcNow.AddSeconds((int)json["expires_in"] - 20);
                // A refresh answer keeps the refresh token it was asked with.
                token.RefreshToken = (string)json["refresh_token"] ?? (UserToken == null ? "" : UserToken.RefreshToken);
                UserToken = token;
            }
            if (OnTokenChanged != null)
                OnTokenChanged(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Makes sure of a token: the current one while it lasts (unless the service refused it), else a
        /// refreshed one, else a new sign-in.
        /// </summary>
        async Task<bool> Authorize(string refused)
        {
            await _signIn.WaitAsync();
            try
            {
                var token = UserToken;
                if (token != null && token.OauthToken != "" && token.OauthToken != refused && (refused != null || token.ExpiresIn > DateTime.UtcNow))
                    return true;
                if (token != null && token.RefreshToken != "" &&
                    await RequestToken(new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", token.RefreshToken } }))
                    return true;
                return (await LoginAsync()).Result == OperationResult.Done;
            }
            finally
            {
                _signIn.Release();
            }
        }

        public void AddAuthHeader(HttpWebRequest req)
        {
            req.Headers["Authorization"] = "Bearer " + UserToken.OauthToken;
        }
        #endregion

        #region Requests
        public void CancelOperation()
        {
            _cancelProcess.Cancel();
        }

        /// <summary>Each operation runs under the source CancelOperation cancels, renewed once cancelled.</summary>
        CancellationToken Operation()
        {
            if (_cancelProcess.IsCancellationRequested)
                _cancelProcess = new CancellationTokenSource();
            return _cancelProcess.Token;
        }

        static HttpContent Json(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Sends a request made by make, signed with the token; when the service refuses the token and
        /// the request can be made again (retry), once more with a new one. Null without a token.
        /// </summary>
        async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> make, bool retry, CancellationToken cancel,
            HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
        {
            if (!await Authorize(null))
                return null;
            string token = UserToken.OauthToken;
            var req = make();
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            var resp = await _http.SendAsync(req, option, cancel);
            if (resp.StatusCode != HttpStatusCode.Unauthorized || !retry || !await Authorize(token))
                return resp;
            resp.Dispose();
            req = make();
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + UserToken.OauthToken);
            return await _http.SendAsync(req, option, cancel);
        }

        static OperationResult Outcome(HttpResponseMessage resp)
        {
            if (resp == null) return OperationResult.NotLogged;
            if (resp.IsSuccessStatusCode) return OperationResult.Done;
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden) return OperationResult.AccessDenied;
            return resp.StatusCode == HttpStatusCode.NotFound ? OperationResult.NotExists : OperationResult.Error;
        }

        GoogleDriveItem ToItem(JToken f)
        {
            var item = new GoogleDriveItem();
            item.InternalID = (string)f["id"];
            item.Name = (string)f["name"];
            item.FullPath = item.Name;
            item.NativeType = (string)f["mimeType"];
            item.IsFolder = item.NativeType == FolderType;
            item.IsShared = (bool?)f["shared"] ?? false;
            item.Size = (long?)f["size"] ?? 0;
            item.CreationDate = (DateTime?)f["createdTime"] ?? DateTime.MinValue;
            item.ModificationDate = (DateTime?)f["modifiedTime"] ?? item.CreationDate;
            item.ParentID = f["parents"] == null ? null : (string)f["parents"].First;
            item.Thumbnail = (string)f["thumbnailLink"] ?? "";
            item.DownloadURL = item.IsFolder ? null : ServiceUrl.Of(FilesUrl) + "/" + item.InternalID + "?alt=media";
            return item;
        }

        /// <summary>A call that answers with one item: that item, or null.</summary>
        async Task<GoogleDriveItem> ItemCall(Func<HttpRequestMessage> make, bool retry, CancellationToken cancel)
        {
            try
            {
                using (var resp = await Send(make, retry, cancel))
                {
                    if (Outcome(resp) != OperationResult.Done)
                        return null;
                    return ToItem(JObject.Parse(await resp.Content.ReadAsStringAsync()));
                }
            }
            catch
            {
                return null;
            }
        }

        async Task<DefaultOperationArgs> Call(Func<HttpRequestMessage> make)
        {
            var result = new DefaultOperationArgs(OperationResult.Error, "");
            try
            {
                using (var resp = await Send(make, true, Operation()))
                {
                    result.Result = Outcome(resp);
                    if (result.Result != OperationResult.Done && resp != null)
                        result.Error = await resp.Content.ReadAsStringAsync();
                }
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
        #endregion

        #region Files
        /// <summary>Lists a folder ("" or null: the root), all pages.</summary>
        public async Task<GetFilesArgs> GetFilesAsync(string folderId, bool isRefresh)
        {
            var result = new GetFilesArgs();
            result.Result = OperationResult.Error;
            try
            {
                var cancel = Operation();
                if (rootFolderID == null)
                {
                    var root = await ItemCall(() => new HttpRequestMessage(HttpMethod.Get, ServiceUrl.Of(FilesUrl) + "/root?fields=id"), true, cancel);
                    if (root == null)
                    {
                        result.Result = UserToken == null ? OperationResult.NotLogged : OperationResult.Error;
                        return result;
                    }
                    rootFolderID = root.InternalID;
                }
                if (string.IsNullOrEmpty(folderId))
                    folderId = rootFolderID;
                string query = ServiceUrl.Of(FilesUrl) + "?pageSize=1000&fields=" + Uri.EscapeDataString("nextPageToken,files(" + Fields + ")") +
                    "&q=" + Uri.EscapeDataString("'" + folderId.Replace("'", "\\'") + "' in parents and trashed=false");
                string page = null;
                do
                {
                    string url = query + (page == null ? "" : "&pageToken=" + Uri.EscapeDataString(page));
                    using (var resp = await Send(() => new HttpRequestMessage(HttpMethod.Get, url), true, cancel))
                    {
                        result.Result = Outcome(resp);
                        if (result.Result != OperationResult.Done)
                            return result;
                        var json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                        result.Files.AddRange(json["files"].Select(ToItem));
                        page = (string)json["nextPageToken"];
                    }
                } while (page != null);
            }
            catch (OperationCanceledException)
            {
                result.Result = OperationResult.Canceled;
            }
            catch (Exception ex)
            {
                result.Result = OperationResult.Error;
                result.Error = ex.Message;
            }
            return result;
        }

        public Task<GoogleDriveItem> GetItemAsync(string id, bool isRefresh)
        {
            return ItemCall(() => new HttpRequestMessage(HttpMethod.Get, ServiceUrl.Of(FilesUrl) + "/" + Uri.EscapeDataString(id) + "?fields=" + Fields), true, Operation());
        }

        public Task<GoogleDriveItem> CreateFolder(string name, string parentId)
        {
            var body = new Dictionary<string, object> { { "name", name }, { "mimeType", FolderType } };
            if (!string.IsNullOrEmpty(parentId))
                body["parents"] = new[] { parentId };
            return ItemCall(() => new HttpRequestMessage(HttpMethod.Post, ServiceUrl.Of(FilesUrl) + "?fields=" + Fields) { Content = Json(body) }, true, Operation());
        }

        public Task<DefaultOperationArgs> DeleteItem(string id)
        {
            return Call(() => new HttpRequestMessage(HttpMethod.Delete, ServiceUrl.Of(FilesUrl) + "/" + Uri.EscapeDataString(id)));
        }

        /// <summary>Gives the item the name and puts it in the folder (renames, moves or both).</summary>
        public async Task<DefaultOperationArgs> MoveFile(string id, string newName, string folderId)
        {
            var item = await GetItemAsync(id, false);
            if (item == null)
                return new DefaultOperationArgs(OperationResult.NotExists, "");
            string url = ServiceUrl.Of(FilesUrl) + "/" + Uri.EscapeDataString(id) + "?fields=id";
            if (!string.IsNullOrEmpty(folderId) && item.ParentID != folderId)
                url += "&addParents=" + Uri.EscapeDataString(folderId) + (item.ParentID == null ? "" : "&removeParents=" + Uri.EscapeDataString(item.ParentID));
            return await Call(() => new HttpRequestMessage(HttpMethod.Patch, url) { Content = Json(new { name = newName }) });
        }

        public Task<DefaultOperationArgs> CopyFile(string id, string name, string folderId)
        {
            return Call(() => new HttpRequestMessage(HttpMethod.Post, ServiceUrl.Of(FilesUrl) + "/" + Uri.EscapeDataString(id) + "/copy?fields=id")
            {
                Content = Json(new { name = name, parents = new[] { folderId } })
            });
        }

        /// <summary>
        /// Uploads the stream as a new file of the folder ("" : the root), reporting 0-100 to progress.
        /// Gives the new file, or null on failure or when cancelled (by CancelOperation or globalCancel).
        /// </summary>
        public async Task<GoogleDriveItem> UploadStreamAsync(string name, string parentId, Stream stream, long streamSize, IProgress<int> progress, CancellationTokenSource globalCancel)
        {
            try
            {
                var cancel = globalCancel == null ? Operation() : CancellationTokenSource.CreateLinkedTokenSource(Operation(), globalCancel.Token).Token;
                var meta = new Dictionary<string, object> { { "name", name } };
                if (!string.IsNullOrEmpty(parentId))
                    meta["parents"] = new[] { parentId };
                // A resumable upload: the metadata opens a session, whose address then takes the content.
                string session;
                using (var resp = await Send(() => new HttpRequestMessage(HttpMethod.Post, ServiceUrl.Of(UploadUrl) + "?uploadType=resumable&fields=" + Fields) { Content = Json(meta) }, true, cancel))
                {
                    if (Outcome(resp) != OperationResult.Done || resp.Headers.Location == null)
                        return null;
                    session = resp.Headers.Location.AbsoluteUri;
                }
                return await ItemCall(() => new HttpRequestMessage(HttpMethod.Put, session) { Content = new ProgressContent(stream, streamSize, progress, cancel) }, false, cancel);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads a file by its id, or (isThumb) the thumbnail at the address a listing gave.
        /// useBuffering reads it all before answering.
        /// </summary>
        public async Task<DownloadFileArgs> DownloadFileAsync(string idOrUrl, bool useBuffering, bool isThumb)
        {
            var result = new DownloadFileArgs();
            result.Result = OperationResult.Error;
            try
            {
                string url = isThumb ? idOrUrl : ServiceUrl.Of(FilesUrl) + "/" + Uri.EscapeDataString(idOrUrl) + "?alt=media";
                var resp = await Send(() => new HttpRequestMessage(HttpMethod.Get, url), true, Operation(),
                    useBuffering ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead);
                result.Result = Outcome(resp);
                if (result.Result != OperationResult.Done)
                {
                    resp?.Dispose();
                    return result;
                }
                result.FileStream = await resp.Content.ReadAsStreamAsync();
                result.FileSize = resp.Content.Headers.ContentLength ?? -1;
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

        /// <summary>The file's content address; it takes the token AddAuthHeader sets (made sure of here).</summary>
        public async Task<string> GetDownloadUrl(string id)
        {
            await Authorize(null);
            return ServiceUrl.Of(FilesUrl) + "/" + Uri.EscapeDataString(id) + "?alt=media";
        }
        #endregion
    }
}

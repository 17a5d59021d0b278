/*
 * Wraps the service's REST API for a phone app. LoginAsync runs the browser sign-in and trades the
 * returned code for tokens. Every later call builds its HttpWebRequest through CallAsync, which
 * adds the bearer header and renews the token with a refresh grant when it has run out or is
 * refused. Public operations run their work in Task.Run and turn failures into an OperationResult
 * through Classify, or into a null item or false. All calls share UserToken and the current
 * cancellation source, so CancelProcess aborts every request in flight. A token must be set, by
 * LoginAsync or by the caller, before any item call.
 */
using BoxClient.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BoxClient
{
    /// <summary>
    /// Client of the Box Content API 2.0 (https://api.box.com/2.0/, uploads on upload.box.com) with
    /// OAuth 2 sign-in (authorization code) through the phone's WebBrowser. An access token that has
    /// run out, or that the service refuses, is renewed once with the refresh token; every new
    /// token raises OnTokenChanged. Items are named by their ids; the root folder is "0". Every call
    /// runs on the pool, so a caller may block on its Result.
    /// </summary>
    public partial class BoxAsyncClient
    {
        const string ApiUrl = "https://api.box.com/2.0/";
        const string UploadUrl = "https://upload.box.com/api/2.0/files/content";
        const string AuthorizeUrl = "https://account.box.com/api/oauth2/authorize";
        const string TokenUrl = "https://api.box.com/oauth2/token";
        const string CallbackUrl = "http://www.redirect-site.example/wp/";
        /// <summary>
        /// Appended to item URLs so that replies carry the fields BoxItem maps. Because it already
        /// starts the query, GetFilesAsync adds its further parameters with '&amp;'.
        /// </summary>
        const string Fields = "?fields=type,id,name,size,created_at,modified_at,shared_link";

        string _clientId;
        string _clientSecret;
        string _authText;
        /// <summary>
        /// Every request in flight shares this source: GetResponseAsync aborts on its token and
        /// DownloadAsync copies under it.
        /// </summary>
        CancellationTokenSource _cancelProcess = new CancellationTokenSource();

        public BoxToken UserToken { get; set; }
        /// <summary>
        /// Raised after each new token is stored, whether from sign-in or a refresh, so handlers
        /// can persist UserToken.
        /// </summary>
        public event EventHandler OnTokenChanged;

        /// <summary>
        /// The token comes from LoginAsync or from the caller (UserToken); useDefaultToken, cacheID
        /// and UseCache are taken for the shape the other clients share, and a listing is always
        /// read fresh.
        /// </summary>
        public BoxAsyncClient(string clientId, string clientSecret, bool useDefaultToken, string authText, string cacheID, bool UseCache = true)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _authText = authText;
        }

        #region OAuth
        public Task<DefaultOperationArgs> LoginAsync()
        {
            return Task.Run(async () =>
            {
                var result = new DefaultOperationArgs(OperationResult.Error, "");
                try
                {
                    // A random state goes out with the authorize request and must come back
                    // unchanged on the callback, so a redirect this sign-in did not start is
                    // rejected.
                    string state = Guid.NewGuid().ToString("N");
                    string redirect = await new BrowserSignIn(_authText).Authorize(ServiceUrl.Of(AuthorizeUrl + "?response_type=code&client_id=" + Esc(_clientId) +
                        "&redirect_uri=" + Esc(CallbackUrl) + "&state=" + state), ServiceUrl.Of(CallbackUrl));
                    // A null redirect means the person left the page or it failed. The empty
                    // dictionary then falls through to RequestAccessTokenDenied. For example, a
                    // query of '?code=abc&state=xyz' gives code=abc and state=xyz.
                    var query = redirect == null ? new Dictionary<string, string>() : ParseForm(new Uri(redirect).Query.TrimStart('?'));
                    string code;
                    // A missing code, a missing state or a different state all end here, without
                    // contacting the token endpoint.
                    if (!query.TryGetValue("code", out code) || !query.ContainsKey("state") || query["state"] != state)
                    {
                        result.Result = OperationResult.RequestAccessTokenDenied;
                        return result;
                    }
                    // The redirect_uri repeats the one sent to authorize. A refused code makes
                    // RequestTokenAsync throw, and Classify reports the 400 from the token path as
                    // AccessDenied.
                    await RequestTokenAsync("grant_type=authorization_code&code=" + Esc(code) + "&redirect_uri=" + Esc(CallbackUrl));
                    result.Result = OperationResult.Done;
                }
                catch (Exception ex)
                {
                    result.Result = Classify(ex);
                    result.Error = ex.Message;
                }
                return result;
            });
        }

        static Dictionary<string, string> ParseForm(string form)
        {
            // Each pair is split at its first '=' only, so values may contain '=', and a key
            // without '=' maps to an empty string. '+' becomes a space in values before
            // unescaping. A repeated key makes ToDictionary throw, which LoginAsync catches.
            return form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        }

        /// <summary>
        /// Null becomes an empty string, so a missing id or secret yields an empty parameter
        /// instead of an exception.
        /// </summary>
        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        /// <summary>
        /// Field names equal the JSON keys of the token reply, so DataContractJsonSerializer maps
        /// them without renaming.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        class TokenResponse
        {
            [System.Runtime.Serialization.DataMember] public string access_token;
            [System.Runtime.Serialization.DataMember] public string refresh_token;
            [System.Runtime.Serialization.DataMember] public int expires_in;
        }

        /// <summary>
        /// POSTs a grant to the token endpoint and keeps the new tokens (the access token's end
        /// 20 s early).
        /// </summary>
        async Task RequestTokenAsync(string grant)
        {
            var req = WebRequest.CreateHttp(ServiceUrl.Of(TokenUrl));
            req.Method = "POST";
            // Client credentials travel in the form body after the grant. A non-success status
            // makes SendAsync throw WebException, which goes up to the caller.
            string json = await SendAsync(req, grant + "&client_id=" + Esc(_clientId) + "&client_secret=" + Esc(_clientSecret), "application/x-www-form-urlencoded");
            var token = FromJson<TokenResponse>(json);
            // The end is stored 20 s early, e.g. expires_in 3600 gives UtcNow plus 3580 s, so
            // CallAsync refreshes before the service starts refusing. Both tokens are replaced
            // together.
            UserToken = new BoxToken { OauthToken = token.access_token, RefreshToken = token.refresh_token, ExpiresIn = DateTime.UtcNow.AddSeconds(token.expires_in - 20) };
            if (OnTokenChanged != null)
                OnTokenChanged(this, EventArgs.Empty);
        }

        public void AddAuthHeaders(HttpWebRequest request)
        {
            // UserToken is read when the request is built, so a request rebuilt after a refresh
            // carries the new token.
            request.Headers["Authorization"] = "Bearer " + UserToken.OauthToken;
        }
        #endregion

        #region Requests
        public void CancelProcess()
        {
            // Cancelling aborts every request registered in GetResponseAsync and stops running
            // copies. The fresh source means requests started later are not cancelled from the
            // outset.
            _cancelProcess.Cancel();
            _cancelProcess = new CancellationTokenSource();
        }

        /// <summary>
        /// The optional body is encoded as UTF-8 and ContentLength comes from the byte count, so
        /// non-ASCII text is sized right. A null body sends nothing, as GET and DELETE calls do.
        /// The whole reply is read as text.
        /// </summary>
        async Task<string> SendAsync(HttpWebRequest req, string body, string contentType)
        {
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                req.ContentType = contentType;
                req.ContentLength = bytes.Length;
                using (var s = await Task.Factory.FromAsync<Stream>(req.BeginGetRequestStream, req.EndGetRequestStream, null))
                    s.Write(bytes, 0, bytes.Length);
            }
            using (var resp = await GetResponseAsync(req))
            using (var reader = new StreamReader(resp.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// The abort hook lives only while the response is awaited. An abort makes EndGetResponse
        /// throw a WebException with status RequestCanceled, which Classify reports as Canceled.
        /// </summary>
        async Task<HttpWebResponse> GetResponseAsync(HttpWebRequest req)
        {
            using (_cancelProcess.Token.Register(req.Abort))
                return (HttpWebResponse)await Task.Factory.FromAsync<WebResponse>(req.BeginGetResponse, req.EndGetResponse, null);
        }

        /// <summary>
        /// True only for an HTTP 401 reply; network errors and other statuses are never retried.
        /// </summary>
        static bool IsRefused(Exception ex)
        {
            var we = ex as WebException;
            return we != null && we.Response is HttpWebResponse && ((HttpWebResponse)we.Response).StatusCode == HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Sends an API request made by make(), renewing the access token first when it has run
        /// out and once more when the service refuses it (retry).
        /// </summary>
        async Task<T> CallAsync<T>(Func<HttpWebRequest> make, Func<HttpWebRequest, Task<T>> send, bool retry = true)
        {
            // Thrown as InvalidOperationException so that Classify maps it to NotLogged.
            if (UserToken == null)
                throw new InvalidOperationException("Not logged in");
            // Renews ahead of time once the stored end has passed. Without a refresh token the old
            // token is sent as it is.
            if (UserToken.ExpiresIn < DateTime.UtcNow && !string.IsNullOrEmpty(UserToken.RefreshToken))
                await RequestTokenAsync("grant_type=refresh_token&refresh_token=" + Esc(UserToken.RefreshToken));
            // There are at most two passes: attempt 0, then attempt 1 after a refresh following a
            // 401. A second failure is always rethrown.
            for (int attempt = 0; ; attempt++)
            {
                // A fresh request is built on each pass because an HttpWebRequest is sent only
                // once, so make() must be repeatable.
                var req = make();
                AddAuthHeaders(req);
                try
                {
                    return await send(req);
                }
                catch (Exception ex)
                {
                    // Rethrows when this pass was already the retry, retry is off (uploads pass
                    // false), the error is not a 401, or there is no refresh token.
                    if (attempt > 0 || !retry || !IsRefused(ex) || string.IsNullOrEmpty(UserToken.RefreshToken))
                        throw;
                }
                // A failing refresh throws out of CallAsync with the token endpoint's error in
                // place of the original 401.
                await RequestTokenAsync("grant_type=refresh_token&refresh_token=" + Esc(UserToken.RefreshToken));
            }
        }

        /// <summary>
        /// json is the request body, or null for none, and the reply is parsed as T. The send
        /// lambda runs again on a retry, so the same body string is sent again.
        /// </summary>
        Task<T> JsonCallAsync<T>(string method, string url, string json)
        {
            return CallAsync(() =>
            {
                var req = WebRequest.CreateHttp(ServiceUrl.Of(url));
                req.Method = method;
                req.Accept = "application/json";
                return req;
            }, async req => FromJson<T>(await SendAsync(req, json, "application/json")));
        }

        /// <summary>
        /// A reply that is not JSON of type T throws here, and Classify then reports it as Error.
        /// </summary>
        static T FromJson<T>(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        /// <summary>
        /// Cancellation is checked before the response because an aborted request has no HTTP
        /// reply. A 400 counts as AccessDenied only from the token path (a bad code or refresh
        /// token) and is Error elsewhere. Example: a 404 gives NotExists and a 409 gives Exists.
        /// </summary>
        static OperationResult Classify(Exception ex)
        {
            if (ex is InvalidOperationException)
                return OperationResult.NotLogged;
            var we = ex as WebException;
            var resp = we == null ? null : we.Response as HttpWebResponse;
            if (we != null && we.Status == WebExceptionStatus.RequestCanceled)
                return OperationResult.Canceled;
            if (resp == null)
                return OperationResult.Error;
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.BadRequest && resp.ResponseUri.AbsolutePath.EndsWith("/oauth2/token"))
                return OperationResult.AccessDenied;
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return OperationResult.NotExists;
            return resp.StatusCode == HttpStatusCode.Conflict ? OperationResult.Exists : OperationResult.Error;
        }

        /// <summary>The item, or null on any failure.</summary>
        async Task<BoxItem> ItemOrNull(Func<Task<BoxItem>> call)
        {
            try
            {
                return await call();
            }
            catch
            {
                // The item methods' callers get only null, whether the item was missing, a name
                // clashed, the call was cancelled or nobody was logged in.
                return null;
            }
        }

        /// <summary>
        /// The trailing slash lets callers append the id directly.
        /// </summary>
        static string Kind(bool isFolder) { return isFolder ? "folders/" : "files/"; }
        #endregion

        #region Items
        /// <summary>GET folders/{id}/items: the folder's entries.</summary>
        public Task<GetFilesArgs> GetFilesAsync(string folderId)
        {
            return Task.Run(async () =>
            {
                var result = new GetFilesArgs { Result = OperationResult.Error, Error = "" };
                try
                {
                    // Asks for up to 1000 entries in one request. A null entries list becomes an
                    // empty one, so Files is set whenever the result is Done.
                    result.Files = (await JsonCallAsync<BoxCollection>("GET", ApiUrl + "folders/" + Esc(folderId) + "/items" + Fields + "&limit=1000", null)).entries ?? new List<BoxItem>();
                    result.Result = OperationResult.Done;
                }
                catch (Exception ex)
                {
                    result.Result = Classify(ex);
                    result.Error = ex.Message;
                }
                return result;
            });
        }

        public Task<BoxItem> GetItemAsync(string id, bool isFolder)
        {
            // Kind picks the files or folders endpoint; any failure gives null.
            return Task.Run(() => ItemOrNull(() => JsonCallAsync<BoxItem>("GET", ApiUrl + Kind(isFolder) + Esc(id) + Fields, null)));
        }

        public Task<BoxItem> CreateFolderAsync(string name, string parentId)
        {
            // The body is built by hand, with JsonString escaping the name and id so that quotes
            // in a folder name keep the JSON valid. The parent id is sent as a JSON string.
            return Task.Run(() => ItemOrNull(() => JsonCallAsync<BoxItem>("POST", ApiUrl + "folders" + Fields,
                "{\"name\":" + JsonString(name) + ",\"parent\":{\"id\":" + JsonString(parentId) + "}}")));
        }

        /// <summary>PUT files|folders/{id} with the fields to change (name, parent, shared_link).</summary>
        public Task<BoxItem> UpdateItemAsync(string id, bool isFolder, string json)
        {
            // json is sent as given, so the caller supplies a whole JSON object, e.g.
            // {"name":"new"} to rename.
            return Task.Run(() => ItemOrNull(() => JsonCallAsync<BoxItem>("PUT", ApiUrl + Kind(isFolder) + Esc(id) + Fields, json)));
        }

        public Task<BoxItem> CopyItemAsync(string id, bool isFolder, string parentId, string name)
        {
            // A null name leaves the field out; e.g. parent 5 with a null name sends
            // {"parent":{"id":"5"}}.
            return Task.Run(() => ItemOrNull(() => JsonCallAsync<BoxItem>("POST", ApiUrl + Kind(isFolder) + Esc(id) + "/copy" + Fields,
                "{\"parent\":{\"id\":" + JsonString(parentId) + "}" + (name != null ? ",\"name\":" + JsonString(name) : "") + "}")));
        }

        /// <summary>DELETE files/{id}, or folders/{id}?recursive=true with its contents.</summary>
        public Task<bool> DeleteItemAsync(string id, bool isFolder)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await CallAsync(() =>
                    {
                        // Folders are deleted with recursive=true so that their contents go too.
                        // The reply is read and discarded, and any failure, 404 included, gives
                        // false.
                        var req = WebRequest.CreateHttp(ServiceUrl.Of(ApiUrl + Kind(isFolder) + Esc(id) + (isFolder ? "?recursive=true" : "")));
                        req.Method = "DELETE";
                        return req;
                    }, req => SendAsync(req, null, null));
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        public static string JsonString(string s)
        {
            // The backslash is escaped first, because escaping it later would double the
            // backslashes added for quotes. For example, He said "hi" becomes "He said \"hi\"".
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
        }

        public Task<DownloadFileArgs> DownloadFileAsync(string id, bool buffering)
        {
            return DownloadAsync(ApiUrl + "files/" + Esc(id) + "/content", buffering);
        }

        public Task<DownloadFileArgs> DownloadThumbnailAsync(string id, bool buffering)
        {
            // Requests a PNG thumbnail of at least 256 by 256 pixels. It is returned the same way
            // as a file download.
            return DownloadAsync(ApiUrl + "files/" + Esc(id) + "/thumbnail.png?min_height=256&min_width=256", buffering);
        }

        /// <summary>
        /// With buffering the response stream is handed over as it comes; otherwise it is read to
        /// memory first.
        /// </summary>
        Task<DownloadFileArgs> DownloadAsync(string url, bool buffering)
        {
            return Task.Run(async () =>
            {
                var result = new DownloadFileArgs { Result = OperationResult.Error, Error = "" };
                try
                {
                    // Passing GetResponseAsync as the send step returns the open response unread,
                    // so a 401 retry rebuilds only the request.
                    var resp = await CallAsync(() => WebRequest.CreateHttp(ServiceUrl.Of(url)), GetResponseAsync);
                    // Holds -1 when the reply has no length. The in-memory branch replaces it with
                    // the real count.
                    result.FileSize = resp.ContentLength;
                    if (buffering)
                        result.FileStream = resp.GetResponseStream();
                    else
                    {
                        var ms = new MemoryStream();
                        // The response is disposed after the copy. Between reads the copy observes
                        // CancelProcess.
                        using (resp)
                            await resp.GetResponseStream().CopyToAsync(ms, 81920, _cancelProcess.Token);
                        // Rewound so that the caller reads from the start.
                        ms.Position = 0;
                        result.FileStream = ms;
                        result.FileSize = ms.Length;
                    }
                    result.Result = OperationResult.Done;
                }
                catch (Exception ex)
                {
                    result.Result = Classify(ex);
                    result.Error = ex.Message;
                }
                return result;
            });
        }

        /// <summary>
        /// POSTs the file to files/content as multipart form data (attributes, then the file).
        /// Gives the new file, or null. Progress is reported in percent.
        /// </summary>
        public Task<BoxItem> UploadStreamAsync(string name, string parentId, Stream stream, long length, IProgress<int> progress, CancellationTokenSource cts)
        {
            return Task.Run(() => ItemOrNull(async () =>
            {
                string boundary = "----box" + Guid.NewGuid().ToString("N");
                // head holds the attributes part as JSON and the opening of the file part. The raw
                // file bytes go between head and tail.
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"attributes\"\r\n\r\n" +
                    "{\"name\":" + JsonString(name) + ",\"parent\":{\"id\":" + JsonString(parentId) + "}}\r\n--" + boundary +
                    "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + name + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                // tail closes the file part and the whole multipart body.
                byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                // The stream is read once, so a refused upload is not sent again.
                var files = await CallAsync(() => WebRequest.CreateHttp(ServiceUrl.Of(UploadUrl)), async req =>
                {
                    req.Method = "POST";
                    req.ContentType = "multipart/form-data; boundary=" + boundary;
                    // The exact total is declared up front, e.g. head 300, length 1000 and tail 50
                    // give 1350.
                    req.ContentLength = head.Length + length + tail.Length;
                    // Without write buffering the file is streamed and not held in memory, which
                    // is why the upload cannot be sent a second time.
                    req.AllowWriteStreamBuffering = false;
                    using (var s = await Task.Factory.FromAsync<Stream>(req.BeginGetRequestStream, req.EndGetRequestStream, null))
                    {
                        s.Write(head, 0, head.Length);
                        byte[] buffer = new byte[65536];
                        long sent = 0;
                        int read;
                        // Each read asks for at most the bytes still due. The loop stops once
                        // length bytes are sent or the stream ends.
                        while (sent < length && (read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length - sent))) > 0)
                        {
                            // cts is checked after each read. Aborting the request drops the
                            // half-sent body, and the exception makes ItemOrNull return null.
                            if (cts != null && cts.IsCancellationRequested)
                            {
                                req.Abort();
                                throw new OperationCanceledException();
                            }
                            s.Write(buffer, 0, read);
                            sent += read;
                            // Integer percent, e.g. 32768 of 65536 bytes gives 50. A length of 0
                            // skips reporting, which avoids dividing by zero.
                            if (progress != null && length > 0)
                                progress.Report((int)(sent * 100 / length));
                        }
                        s.Write(tail, 0, tail.Length);
                    }
                    using (var resp = await GetResponseAsync(req))
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                        return FromJson<BoxCollection>(reader.ReadToEnd());
                }, false);
                // The first entry is the new file; an empty list gives null.
                return files.entries.FirstOrDefault();
            }));
        }
        #endregion
    }
}

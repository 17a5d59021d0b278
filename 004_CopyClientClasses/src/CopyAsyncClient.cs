/*
 * Signs every REST call with OAuth 1.0a and turns failures into OperationResult values or
 * false/null instead of exceptions. Each call builds its HttpWebRequest through CreateRequest,
 * which adds the API version and an Authorization header from OAuthHeader. SendAsync or
 * GetResponseAsync then runs it, and the reply is read as form pairs for the OAuth steps or as
 * JSON into CopyItem. UserToken, set by LoginAsync or by the caller, signs every file call, so it
 * must be set first. One shared CancellationTokenSource lets CancelProcess abort every request in
 * flight.
 */
using CopyClient.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CopyClient
{
    /// <summary>
    /// Client of the Copy REST API (X-Api-Version 1) under https://api.copy.com/rest/, signed with
    /// OAuth 1.0a (HMAC-SHA1). Paths are relative to the account root, with '/' and no leading
    /// slash needed. Every call runs on the pool, so a caller may block on its Result.
    /// </summary>
    public partial class CopyAsyncClient
    {
        /// <summary>
        /// The base under which both the oauth/ and rest/ paths are built.
        /// </summary>
        const string ApiUrl = "https://api.copy.com/";
        const string AuthorizeUrl = "https://www.copy.com/applications/authorize?oauth_token=";
        /// <summary>
        /// The redirect target named in the request-token step. LoginAsync takes the verifier from
        /// the query of the address the sign-in reaches.
        /// </summary>
        const string CallbackUrl = "http://www.redirect-site.example/wp/";

        string _appId;
        string _appPass;
        string _authText;
        /// <summary>
        /// Every request is tied to this source through GetResponseAsync, and so is DownloadAsync's
        /// copy. CancelProcess cancels it and puts a fresh one in its place.
        /// </summary>
        CancellationTokenSource _cancelProcess = new CancellationTokenSource();

        /// <summary>
        /// When null, OAuthHeader sends no oauth_token and signs with the consumer secret alone.
        /// </summary>
        public CopyToken UserToken { get; set; }
        /// <summary>
        /// Raised only by LoginAsync, on a pool thread, after UserToken is replaced. It is not
        /// raised when a caller sets UserToken.
        /// </summary>
        public event EventHandler OnTokenChanged;

        /// <summary>
        /// The token comes from LoginAsync or from the caller (UserToken); useDefaultToken, cacheID
        /// and UseCache are taken for the shape the other clients share, and a listing is always
        /// read fresh.
        /// </summary>
        public CopyAsyncClient(string appId, string appPass, bool useDefaultToken, string authText, string cacheID, bool UseCache = true)
        {
            _appId = appId;
            _appPass = appPass;
            _authText = authText;
        }

        #region OAuth
        /// <summary>
        /// Request token, the person's consent in the browser, then the access token for the
        /// verifier the callback carries.
        /// </summary>
        public Task<DefaultOperationArgs> LoginAsync()
        {
            return Task.Run(async () =>
            {
                var result = new DefaultOperationArgs(OperationResult.Error, "");
                try
                {
                    // Step one is signed with no token, and oauth_callback is signed and sent in
                    // the header. The reply is a form body, and a missing oauth_token key throws
                    // KeyNotFoundException, which Classify reports as Error.
                    var request = ParseForm(await SendAsync("POST", ApiUrl + "oauth/request", null, null, "oauth_callback", ServiceUrl.Of(CallbackUrl)));
                    // The request token is escaped into the authorize address. Authorize gives
                    // back the address the browser reached at the callback, or null.
                    string redirect = await new BrowserSignIn(_authText).Authorize(ServiceUrl.Of(AuthorizeUrl) + Uri.EscapeDataString(request["oauth_token"]), ServiceUrl.Of(CallbackUrl));
                    string verifier;
                    // A null redirect, or a query without oauth_verifier, is reported as
                    // RequestAccessTokenDenied rather than Error.
                    if (redirect == null || !ParseForm(new Uri(redirect).Query.TrimStart('?')).TryGetValue("oauth_verifier", out verifier))
                    {
                        result.Result = OperationResult.RequestAccessTokenDenied;
                        return result;
                    }
                    // Step two is signed with the request token and its secret, which is why both
                    // are kept from step one.
                    var requestToken = new CopyToken { OauthToken = request["oauth_token"], OauthTokenSecret = request["oauth_token_secret"] };
                    var access = ParseForm(await SendAsync("POST", ApiUrl + "oauth/access", requestToken, null, "oauth_verifier", verifier));
                    // UserToken is replaced before the event fires, so handlers read the new
                    // token.
                    UserToken = new CopyToken { OauthToken = access["oauth_token"], OauthTokenSecret = access["oauth_token_secret"] };
                    if (OnTokenChanged != null)
                        OnTokenChanged(this, EventArgs.Empty);
                    result.Result = OperationResult.Done;
                }
                catch (Exception ex)
                {
                    // Any failure lands here, including parse errors. Classify reads the HTTP
                    // status when there is one.
                    result.Result = Classify(ex);
                    result.Error = ex.Message;
                }
                return result;
            });
        }

        static Dictionary<string, string> ParseForm(string form)
        {
            // Each pair is split on its first '=' only, so values may contain '=': "a=1&b" gives
            // a→"1" and b→"". '+' becomes a space in values only, before unescaping, so a %2B
            // survives as '+'. A repeated key makes ToDictionary throw.
            return form.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        }

        /// <summary>
        /// Applies the RFC 3986 percent-encoding that OAuth 1.0a requires, and treats null as
        /// empty.
        /// </summary>
        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        /// <summary>
        /// The OAuth 1.0a Authorization header for a request: the oauth_* parameters and the
        /// query are signed with HMAC-SHA1 over the consumer secret and the token secret.
        /// </summary>
        string OAuthHeader(string method, Uri uri, CopyToken token, string[] extra)
        {
            // The nonce is a dash-free GUID and the timestamp is in Unix seconds, so two calls to
            // the same URL still get different headers.
            var oauth = new Dictionary<string, string> {
                { "oauth_consumer_key", _appId }, { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" }, { "oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                { "oauth_version", "1.0" } };
            if (token != null)
                oauth["oauth_token"] = token.OauthToken;
            // Extras come as name/value pairs, such as {"oauth_verifier", v}, and are both signed
            // and sent in the header. An odd trailing name is ignored.
            for (int i = 0; i + 1 < extra.Length; i += 2)
                oauth[extra[i]] = extra[i + 1];
            // Query parameters are signed but not put in the header. Every pair is escaped first
            // and then sorted ordinally by its escaped text.
            var all = oauth.Concat(ParseForm(uri.Query.TrimStart('?')))
                .Select(p => Esc(p.Key) + "=" + Esc(p.Value)).OrderBy(p => p, StringComparer.Ordinal);
            // The base string is METHOD&escaped URL without query&escaped sorted parameters. A URL
            // or query that differs from what is sent breaks the signature.
            string baseString = method + "&" + Esc(uri.GetLeftPart(UriPartial.Path)) + "&" + Esc(string.Join("&", all));
            // The key is the escaped consumer secret, '&', then the escaped token secret, so with
            // no token it ends in '&'. oauth_signature is added only after the base string exists,
            // so it is never signed over itself.
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Esc(_appPass) + "&" + Esc(token == null ? "" : token.OauthTokenSecret))))
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            // Every value is escaped and quoted, and the pairs are joined with ", ".
            return "OAuth " + string.Join(", ", oauth.Select(p => p.Key + "=\"" + Esc(p.Value) + "\""));
        }

        /// <summary>
        /// Signs a request made elsewhere (a media relay) with the account's token.
        /// </summary>
        public void AddAuthHeaders(HttpWebRequest request)
        {
            // Call this only after the request's Method and final URL are set, because both go
            // into the signature.
            request.Headers["X-Api-Version"] = "1";
            request.Headers["Authorization"] = OAuthHeader(request.Method, request.RequestUri, UserToken, new string[0]);
        }
        #endregion

        #region Requests
        public void CancelProcess()
        {
            // Cancelling before the swap aborts everything registered on the old token, while
            // calls started later get a live token instead of one already cancelled.
            _cancelProcess.Cancel();
            _cancelProcess = new CancellationTokenSource();
        }

        HttpWebRequest CreateRequest(string method, string url, CopyToken token, string[] oauthParams)
        {
            var req = WebRequest.CreateHttp(ServiceUrl.Of(url));
            req.Method = method;
            req.Accept = "application/json";
            req.Headers["X-Api-Version"] = "1";
            // The signature is built from req.RequestUri, the URL as it will actually be sent.
            req.Headers["Authorization"] = OAuthHeader(method, req.RequestUri, token, oauthParams);
            return req;
        }

        async Task<HttpWebResponse> GetResponseAsync(HttpWebRequest req)
        {
            // Abort stays tied to the token only while the call waits, and disposing the
            // registration keeps a later CancelProcess away from finished requests. An aborted
            // request fails with status RequestCanceled, which Classify reports as Canceled.
            using (_cancelProcess.Token.Register(req.Abort))
                return (HttpWebResponse)await Task.Factory.FromAsync<WebResponse>(req.BeginGetResponse, req.EndGetResponse, null);
        }

        /// <summary>
        /// Sends a request with an optional JSON body and returns the response text.
        /// </summary>
        async Task<string> SendAsync(string method, string url, CopyToken token, string json, params string[] oauthParams)
        {
            var req = CreateRequest(method, url, token, oauthParams);
            // A body is always written, with ContentLength 0 when empty. Without JSON it is typed
            // as form data but carries nothing, so nothing from it enters the signature.
            byte[] body = Encoding.UTF8.GetBytes(json ?? "");
            req.ContentType = json != null ? "application/json" : "application/x-www-form-urlencoded";
            req.ContentLength = body.Length;
            using (var s = await Task.Factory.FromAsync<Stream>(req.BeginGetRequestStream, req.EndGetRequestStream, null))
                s.Write(body, 0, body.Length);
            // An error status surfaces as a WebException here, and the public callers catch it.
            using (var resp = await GetResponseAsync(req))
            using (var reader = new StreamReader(resp.GetResponseStream()))
                return reader.ReadToEnd();
        }

        static T FromJson<T>(string json)
        {
            // The text is turned back into UTF-8 bytes because DataContractJsonSerializer reads
            // from a stream.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        /// <summary>"Docs\a b" or "/Docs/a b" to "Docs/a%20b".</summary>
        static string PathPart(string path)
        {
            // Empty segments from doubled or trailing slashes are dropped, and null or empty input
            // gives "", the root.
            return string.Join("/", (path ?? "").Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Esc));
        }

        static OperationResult Classify(Exception ex)
        {
            // The WebException is taken either directly or from InnerException, and any other
            // exception maps to Error.
            var we = (ex as WebException) ?? (ex.InnerException as WebException);
            var resp = we == null ? null : we.Response as HttpWebResponse;
            // Cancellation is tested first because an aborted request has no response to read.
            if (we != null && we.Status == WebExceptionStatus.RequestCanceled)
                return OperationResult.Canceled;
            if (resp == null)
                return OperationResult.Error;
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return OperationResult.AccessDenied;
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return OperationResult.NotExists;
            // 401 gives AccessDenied, 404 NotExists and 409 Exists; any other status gives Error.
            return resp.StatusCode == HttpStatusCode.Conflict ? OperationResult.Exists : OperationResult.Error;
        }

        /// <summary>
        /// Used for calls whose reply body is not needed. Every exception, cancellation included,
        /// becomes false and its reason is dropped.
        /// </summary>
        Task<bool> SucceedsAsync(string method, string url)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await SendAsync(method, url, UserToken, null);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }
        #endregion

        #region Files
        /// <summary>
        /// Lists a folder: GET rest/meta/copy/{path} gives the folder with its children.
        /// </summary>
        public Task<GetFilesArgs> GetFilesAsync(string path, bool refresh)
        {
            return Task.Run(async () =>
            {
                var result = new GetFilesArgs { Result = OperationResult.Error, Error = "" };
                try
                {
                    var req = CreateRequest("GET", ApiUrl + "rest/meta/copy/" + PathPart(path), UserToken, new string[0]);
                    using (var resp = await GetResponseAsync(req))
                    using (var reader = new StreamReader(resp.GetResponseStream()))
                        result.Files = FromJson<CopyItem>(reader.ReadToEnd()).children ?? new List<CopyItem>();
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

        public Task<DownloadFileArgs> DownloadFileAsync(string path, bool buffering)
        {
            return DownloadAsync(ApiUrl + "rest/files/" + PathPart(path), buffering);
        }

        public Task<DownloadFileArgs> DownloadThumbAsync(string path, bool buffering)
        {
            // size=256 sits in the query, so it is covered by the signature.
            return DownloadAsync(ApiUrl + "rest/thumbs/" + PathPart(path) + "?size=256", buffering);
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
                    // The response is left open here: with buffering its stream goes to the
                    // caller, who then owns it and must dispose it.
                    var resp = await GetResponseAsync(CreateRequest("GET", url, UserToken, new string[0]));
                    // The length can be -1 when no Content-Length is sent. The unbuffered path
                    // replaces it with the real byte count.
                    result.FileSize = resp.ContentLength;
                    if (buffering)
                        result.FileStream = resp.GetResponseStream();
                    else
                    {
                        var ms = new MemoryStream();
                        using (resp)
                            await resp.GetResponseStream().CopyToAsync(ms, 81920, _cancelProcess.Token);
                        // The stream is rewound so the caller reads from the first byte.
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
        /// Uploads into folder/name (name may hold subfolders): a multipart POST of the file to
        /// rest/files/{parent}. Progress is reported in percent.
        /// </summary>
        public Task<bool> UploadFileAsync(string folder, string name, Stream stream, long length, IProgress<int> progress, CancellationTokenSource cts)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // For example, folder "Docs" and name "sub/a b.txt" give "Docs/sub/a%20b.txt".
                    // The filename becomes "a b.txt" and the parent becomes "Docs/sub". With no
                    // '/', cut is -1 and the parent is the root.
                    string full = PathPart((folder ?? "") + "/" + name);
                    int cut = full.LastIndexOf('/');
                    // The boundary is made from a fresh GUID on every upload.
                    string boundary = "----copy" + Guid.NewGuid().ToString("N");
                    byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" +
                        Uri.UnescapeDataString(full.Substring(cut + 1)) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                    var req = CreateRequest("POST", ApiUrl + "rest/files/" + (cut < 0 ? "" : full.Substring(0, cut)) + "?overwrite=true", UserToken, new string[0]);
                    req.ContentType = "multipart/form-data; boundary=" + boundary;
                    // This must equal the bytes written exactly, because the length is sent before
                    // the body once write buffering is off. The loop below writes at most length
                    // bytes of file.
                    req.ContentLength = head.Length + length + tail.Length;
                    req.AllowWriteStreamBuffering = false;
                    using (var s = await Task.Factory.FromAsync<Stream>(req.BeginGetRequestStream, req.EndGetRequestStream, null))
                    {
                        s.Write(head, 0, head.Length);
                        byte[] buffer = new byte[65536];
                        long sent = 0;
                        int read;
                        // Each read asks for no more than the remaining bytes, and the loop stops
                        // at length or at the end of the stream.
                        while (sent < length && (read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length - sent))) > 0)
                        {
                            // Cancellation is checked after each read. Aborting drops the partial
                            // upload and reports false.
                            if (cts != null && cts.IsCancellationRequested)
                            {
                                req.Abort();
                                return false;
                            }
                            s.Write(buffer, 0, read);
                            sent += read;
                            // Percent by integer division: for example, 65536 of 262144 bytes
                            // gives 25. The check on length skips an empty file, which would
                            // divide by zero.
                            if (progress != null && length > 0)
                                progress.Report((int)(sent * 100 / length));
                        }
                        s.Write(tail, 0, tail.Length);
                    }
                    // Only a success status reaches the return; an error status throws and yields
                    // false.
                    using (await GetResponseAsync(req))
                        return true;
                }
                catch
                {
                    return false;
                }
            });
        }

        public Task<bool> DeleteFileAsyn(string path)
        {
            return SucceedsAsync("DELETE", ApiUrl + "rest/files/" + PathPart(path));
        }

        public Task<bool> RenameFileAsyn(string path, string newName)
        {
            // The new name goes into the query, so it is escaped and signed.
            return SucceedsAsync("PUT", ApiUrl + "rest/files/" + PathPart(path) + "?name=" + Esc(newName));
        }

        /// <summary>Moves an item to a new full path.</summary>
        public Task<bool> MoveFileAsyn(string path, string newPath)
        {
            // For example, "Docs\x y" becomes "Docs/x%20y", then "/Docs/x y", then
            // "%2FDocs%2Fx%20y" as one escaped query value.
            return SucceedsAsync("PUT", ApiUrl + "rest/files/" + PathPart(path) + "?path=" + Esc("/" + Uri.UnescapeDataString(PathPart(newPath))));
        }

        /// <summary>
        /// A POST to rest/files/{path} without a file makes the folder. Gives the new folder, or
        /// null when it could not be made.
        /// </summary>
        public Task<CopyItem> CreateFolder(string name, string inFolder)
        {
            return Task.Run(async () =>
            {
                try
                {
                    // overwrite=false makes an existing folder fail, and that failure, like any
                    // other, yields null.
                    string json = await SendAsync("POST", ApiUrl + "rest/files/" + PathPart((inFolder ?? "") + "/" + name) + "?overwrite=false", UserToken, null);
                    return FromJson<CopyItem>(json);
                }
                catch
                {
                    return null;
                }
            });
        }
        #endregion
    }
}

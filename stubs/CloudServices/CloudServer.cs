// Stand-in for the cloud storage services the clients call: Live Connect v5 REST and OAuth (SkyDrive) and
// Yandex.Disk WebDAV and OAuth, YouTube's watch pages (YouTubeApi.cs). Each real host is served under a path prefix named after it
// (/apis.live.net/, /oauth.live.com/, /webdav.yandex.ru/, /oauth.yandex.com/), so a client maps
// "https://host/x" to CLOUD_SERVICES_URL + "/host/x". Every account is a folder of this machine:
// FOLDER/skydrive/ACCOUNT and FOLDER/yandex/ACCOUNT. Sign-in answers at once for Account (Yandex's, when Account is
// null, as a person denying access).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CloudServices
{
    public partial class CloudServer
    {
        readonly string _root;
        readonly HttpListener _listener = new HttpListener();
        readonly HashSet<string> _shared = new HashSet<string>();

        /// <summary>The account the sign-in pages sign in as.</summary>
        public string Account { get; set; } = "user";
        /// <summary>Lifetime of a Live access token, in seconds.</summary>
        public int LiveTokenSeconds { get; set; } = 3600;
        /// <summary>Whether the Live token endpoint refuses sign-in codes, as it refuses one that has expired.</summary>
        public bool LiveRefusesCodes { get; set; }
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        public CloudServer(string folder, int port = 0)
        {
            _root = Path.GetFullPath(folder);
            Port = port;
        }

        public void Start()
        {
            if (Port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public void Stop()
        {
            _listener.Close();
        }

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                string host = path.TrimStart('/').Split('/')[0];
                string rest = path.Substring(path.IndexOf(host, StringComparison.Ordinal) + host.Length);
                switch (host)
                {
                    case "oauth.live.com": LiveOAuth(ctx, rest); break;
                    case "apis.live.net": LiveApi(ctx, rest); break;
                    case "skydrive.live.com": LiveShared(ctx); break;
                    case "oauth.yandex.com": YandexOAuth(ctx); break;
                    case "www.redirect-site.example": Send(ctx, 200, "text/html", "<html><body></body></html>"); break;
                    case "webdav.yandex.ru": WebDav(ctx, rest); break;
                    case "api.copy.com": CopyApi(ctx, rest); break;
                    case "www.copy.com": CopyAuthorize(ctx); break;
                    case "account.box.com": BoxAuthorize(ctx); break;
                    case "api.box.com": case "upload.box.com": BoxApi(ctx, host, rest); break;
                    case "app.box.com": BoxShared(ctx, rest); break;
                    case "www.dropbox.com": DropboxWeb(ctx, rest); break;
                    case "api.dropboxapi.com": case "content.dropboxapi.com": DropboxApi(ctx, host, rest); break;
                    case "accounts.google.com": GoogleAuthorize(ctx); break;
                    case "oauth2.googleapis.com": GoogleToken(ctx); break;
                    case "www.googleapis.com": DriveApi(ctx, rest); break;
                    case "lh3.googleusercontent.com": DriveThumbnail(ctx, rest); break;
                    case "www.youtube.com": YouTubeWatch(ctx); break;
                    case "r1.googlevideo.com": YouTubeVideo(ctx); break;
                    case "localhost": Send(ctx, 200, "text/html", "<html><body></body></html>"); break; // the loopback redirect (Dropbox, Google)
                    default: Send(ctx, 404, "text/plain", "not found"); break;
                }
            }
            catch (Exception ex)
            {
                try { Send(ctx, 500, "text/plain", ex.Message); } catch { }
            }
        }

        #region Accounts and tokens
        static string Hex(string s) { return Convert.ToHexString(Encoding.UTF8.GetBytes(s)).ToLowerInvariant(); }
        static string Unhex(string s) { return Encoding.UTF8.GetString(Convert.FromHexString(s)); }
        static string Nonce() { return Guid.NewGuid().ToString("N"); }

        string AccountFolder(string service, string account)
        {
            string dir = Path.Combine(_root, service, account);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Token "hex(account)-expiry-nonce"; expiry 0 means none. Gives the account, or null with why.</summary>
        string CheckToken(string service, string token, out bool expired)
        {
            expired = false;
            try
            {
                var parts = (token ?? "").Split('-');
                if (parts.Length != 3 || parts[1] == "r") return null;
                string account = Unhex(parts[0]);
                if (!Directory.Exists(Path.Combine(_root, service, account))) return null;
                long exp = long.Parse(parts[1]);
                expired = exp != 0 && DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow;
                return expired ? null : account;
            }
            catch { return null; }
        }

        string NewToken(string account, int seconds)
        {
            long exp = seconds == 0 ? 0 : DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();
            return Hex(account) + "-" + exp + "-" + Nonce();
        }
        #endregion

        #region Live Connect
        void LiveOAuth(HttpListenerContext ctx, string rest)
        {
            var q = ctx.Request.QueryString;
            if (rest == "/authorize")
            {
                AccountFolder("skydrive", Account);
                // The sign-in page answers at once: back to the redirect with a code.
                Redirect(ctx, q["redirect_uri"] + "?code=" + Hex(Account) + "-c-" + Nonce());
            }
            else if (rest == "/token")
            {
                string grant = q["grant_type"] == "refresh_token" ? q["refresh_token"] : q["code"];
                var parts = (grant ?? "").Split('-');
                string account = null;
                if (parts.Length == 3 && parts[1] == (q["grant_type"] == "refresh_token" ? "r" : "c"))
                {
                    try { account = Unhex(parts[0]); } catch { }
                }
                // client_id, client_secret and redirect_uri are not checked, and a code can be
                // used again. Live refuses wrong client credentials and a code that has been used.
                if (account == null || !Directory.Exists(Path.Combine(_root, "skydrive", account)) || (LiveRefusesCodes && q["grant_type"] != "refresh_token"))
                {
                    SendJson(ctx, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"The grant is not valid.\"}");
                    return;
                }
                SendJson(ctx, 200, "{\"token_type\":\"bearer\",\"expires_in\":\"" + LiveTokenSeconds + "\",\"scope\":\"" + q["scope"] +
                    "\",\"access_token\":\"" + NewToken(account, LiveTokenSeconds) + "\",\"refresh_token\":\"" + Hex(account) + "-r-" + Nonce() + "\"}");
            }
            else Send(ctx, 200, "text/html", "<html><body></body></html>"); // the desktop redirect page
        }

        static string Json(string s) { return s == null ? "null" : System.Text.Json.JsonSerializer.Serialize(s); }

        string LiveId(string account, string rel, bool dir)
        {
            if (rel == "") return "folder." + Hex(account);
            return (dir ? "folder." : "file.") + Hex(account) + "." + Hex(account).ToUpperInvariant() + "!" + Hex(rel);
        }

        /// <summary>The relative path an id names (null when it is not one of this account's), "" for the root.</summary>
        string LiveRel(string account, string id)
        {
            if (id == "me/skydrive" || id == "folder." + Hex(account)) return "";
            int bang = id.LastIndexOf('!');
            if (bang < 0 || !id.Contains("." + Hex(account) + ".")) return null;
            try { return Unhex(id.Substring(bang + 1)); } catch { return null; }
        }

        string LiveItem(HttpListenerContext ctx, string account, string dirPath, string rel)
        {
            string full = Path.Combine(dirPath, rel);
            bool dir = Directory.Exists(full);
            string id = LiveId(account, rel, dir);
            string parent = rel == "" ? null : LiveId(account, Path.GetDirectoryName(rel) ?? "", true);
            string api = BaseOf(ctx) + "/apis.live.net/v5.0/" + id;
            long size = dir ? new DirectoryInfo(full).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : new FileInfo(full).Length;
            var info = dir ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
            string link = BaseOf(ctx) + "/skydrive.live.com/redir?resid=" + id;
            return "{\"id\":" + Json(id) + ",\"from\":{\"name\":" + Json(account) + ",\"id\":" + Json(Hex(account)) + "}" +
                ",\"name\":" + Json(rel == "" ? "SkyDrive" : Path.GetFileName(rel)) + ",\"description\":\"\",\"parent_id\":" + Json(parent) +
                ",\"size\":" + size + ",\"upload_location\":" + Json(api + (dir ? "/files/" : "/content/")) +
                ",\"comments_count\":0,\"comments_enabled\":false,\"is_embeddable\":true" +
                (dir ? ",\"count\":" + Directory.EnumerateFileSystemEntries(full).Count() : ",\"source\":" + Json(api + "/content/")) +
                ",\"link\":" + Json(link) + ",\"type\":\"" + (dir ? "folder" : "file") + "\"" +
                ",\"shared_with\":{\"access\":\"" + (_shared.Contains(id) ? "People with a link" : "Just me") + "\"}" +
                ",\"created_time\":\"" + info.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss+0000") + "\"" +
                ",\"updated_time\":\"" + info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss+0000") + "\"}";
        }

        string LiveList(HttpListenerContext ctx, string account, string dirPath, IEnumerable<string> rels)
        {
            return "{\"data\":[" + string.Join(",", rels.Select(r => LiveItem(ctx, account, dirPath, r))) + "]}";
        }

        static IEnumerable<string> Children(string dirPath, string rel)
        {
            return Directory.EnumerateFileSystemEntries(Path.Combine(dirPath, rel)).OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => Path.GetRelativePath(dirPath, p));
        }

        void LiveApi(HttpListenerContext ctx, string rest)
        {
            var req = ctx.Request;
            bool expired;
            string account = CheckToken("skydrive", req.QueryString["access_token"], out expired);
            if (account == null)
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Bearer error=\"invalid_token\"" + (expired ? ", error_description=\"authorization_expired\"" : ""));
                SendJson(ctx, 401, "{\"error\":{\"code\":\"request_token_" + (expired ? "expired" : "invalid") + "\",\"message\":\"The access token isn't valid.\"}}");
                return;
            }
            string dirPath = AccountFolder("skydrive", account);
            // "/v5.0/{id}[/{op}[/{name}]]"; the root is also "me/skydrive".
            string p = Uri.UnescapeDataString(rest.Substring("/v5.0/".Length));
            if (p.StartsWith("me/skydrive")) p = "folder." + Hex(account) + p.Substring("me/skydrive".Length);
            int slash = p.IndexOf('/');
            string id = slash < 0 ? p : p.Substring(0, slash);
            string op = slash < 0 ? null : p.Substring(slash + 1).TrimEnd('/');
            string rel = LiveRel(account, id);
            string full = rel == null ? null : Path.Combine(dirPath, rel);
            if (rel == null || rel.Split('/').Contains("..") || !(File.Exists(full) || Directory.Exists(full)))
            {
                SendJson(ctx, 404, "{\"error\":{\"code\":\"resource_not_found\",\"message\":\"" + id + " doesn't exist.\"}}");
                return;
            }
            bool dir = Directory.Exists(full);
            string method = req.HttpMethod;
            if (method == "GET" && op == "search")
            {
                string term = req.QueryString["q"] ?? "";
                var found = Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(f).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || LiveId(account, Path.GetRelativePath(dirPath, f), Directory.Exists(f)) == term)
                    .Select(f => Path.GetRelativePath(dirPath, f)).Take(int.TryParse(req.QueryString["limit"], out int lim) ? lim : 100);
                SendJson(ctx, 200, LiveList(ctx, account, dirPath, found));
            }
            else if (method == "GET" && op == null && slash < 0)
                SendJson(ctx, 200, LiveItem(ctx, account, dirPath, rel));
            else if (method == "GET" && (op == "" || op == "files"))
            {
                // A folder lists its children ("folders,albums" filter: folders only); a file lists itself.
                var items = dir ? Children(dirPath, rel) : new[] { rel };
                // limit and offset are not read, so every child comes in one answer.
                if (dir && (req.QueryString["filter"] ?? "").Contains("folders"))
                    items = items.Where(r => Directory.Exists(Path.Combine(dirPath, r)));
                SendJson(ctx, 200, LiveList(ctx, account, dirPath, items));
            }
            else if (method == "GET" && (op == "content" || op == "picture") && !dir)
                SendFile(ctx, full);
            else if (method == "GET" && op == "shared_read_link")
            {
                _shared.Add(LiveId(account, rel, dir));
                SendJson(ctx, 200, "{\"link\":" + Json(BaseOf(ctx) + "/skydrive.live.com/redir?resid=" + LiveId(account, rel, dir)) + "}");
            }
            else if (method == "PUT" && dir && op != null && op.StartsWith("files/"))
            {
                // The overwrite parameter is not read, so an existing file is always replaced.
                // Live instead fails when overwrite=false is given.
                string name = op.Substring("files/".Length);
                string newRel = Path.Combine(rel, name);
                using (var f = File.Create(Path.Combine(dirPath, newRel)))
                    req.InputStream.CopyTo(f);
                SendJson(ctx, 201, LiveItem(ctx, account, dirPath, newRel));
            }
            else if (op == null && method == "POST" && dir)
            {
                string name = ReadJson(req)["name"]?.ToString();
                string newRel = Path.Combine(rel, name ?? "");
                if (string.IsNullOrEmpty(name) || Path.Exists(Path.Combine(dirPath, newRel)))
                {
                    SendJson(ctx, 400, "{\"error\":{\"code\":\"resource_already_exists\",\"message\":\"The resource couldn't be created.\"}}");
                    return;
                }
                Directory.CreateDirectory(Path.Combine(dirPath, newRel));
                SendJson(ctx, 201, LiveItem(ctx, account, dirPath, newRel));
            }
            else if (op == null && method == "PUT" && rel != "")
            {
                string name = ReadJson(req)["name"]?.ToString();
                string newRel = Path.Combine(Path.GetDirectoryName(rel) ?? "", name ?? "");
                if (string.IsNullOrEmpty(name) || (newRel != rel && Path.Exists(Path.Combine(dirPath, newRel))))
                {
                    SendJson(ctx, 400, "{\"error\":{\"code\":\"resource_already_exists\",\"message\":\"The name is in use.\"}}");
                    return;
                }
                MoveEntry(full, Path.Combine(dirPath, newRel), dir);
                SendJson(ctx, 200, LiveItem(ctx, account, dirPath, newRel));
            }
            else if (op == null && (method == "MOVE" || method == "COPY") && rel != "")
            {
                string toRel = LiveRel(account, ReadJson(req)["destination"]?.ToString() ?? "");
                string newRel = toRel == null ? null : Path.Combine(toRel, Path.GetFileName(rel));
                if (toRel == null || !Directory.Exists(Path.Combine(dirPath, toRel)) || Path.Exists(Path.Combine(dirPath, newRel)))
                {
                    SendJson(ctx, 400, "{\"error\":{\"code\":\"request_parameter_invalid\",\"message\":\"The destination isn't valid.\"}}");
                    return;
                }
                if (method == "MOVE") MoveEntry(full, Path.Combine(dirPath, newRel), dir);
                else if (dir) CopyDir(full, Path.Combine(dirPath, newRel));
                else File.Copy(full, Path.Combine(dirPath, newRel));
                SendJson(ctx, 201, LiveItem(ctx, account, dirPath, newRel));
            }
            else if (op == null && method == "DELETE" && rel != "")
            {
                if (dir) Directory.Delete(full, true); else File.Delete(full);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
            }
            else SendJson(ctx, 400, "{\"error\":{\"code\":\"request_url_invalid\",\"message\":\"The URL isn't valid.\"}}");
        }

        /// <summary>A shared read link opens the file for anyone who has it.</summary>
        void LiveShared(HttpListenerContext ctx)
        {
            string id = ctx.Request.QueryString["resid"] ?? "";
            int bang = id.LastIndexOf('!');
            try
            {
                string account = Unhex(id.Split('.')[1]);
                string full = Path.Combine(_root, "skydrive", account, Unhex(id.Substring(bang + 1)));
                if (_shared.Contains(id) && File.Exists(full)) { SendFile(ctx, full); return; }
            }
            catch { }
            Send(ctx, 404, "text/plain", "not found");
        }

        static Dictionary<string, object> ReadJson(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream))
            {
                var doc = System.Text.Json.JsonDocument.Parse(r.ReadToEnd());
                return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value.ToString());
            }
        }
        #endregion

        #region Yandex.Disk
        void YandexOAuth(HttpListenerContext ctx)
        {
            // No Account: the person denies access, and the callback gets an error instead of a token.
            if (Account == null) { Redirect(ctx, BaseOf(ctx) + "/www.redirect-site.example/wp/#error=access_denied"); return; }
            // The token made here never expires, although the redirect announces a year. Any state
            // the client sent is not echoed back, unlike OAuth's implicit flow.
            AccountFolder("yandex", Account);
            // The application's registered callback, with the token in the fragment (implicit flow).
            Redirect(ctx, BaseOf(ctx) + "/www.redirect-site.example/wp/#access_token=" + NewToken(Account, 0) + "&token_type=bearer&expires_in=31536000");
        }

        void WebDav(HttpListenerContext ctx, string rest)
        {
            var req = ctx.Request;
            string auth = req.Headers["Authorization"] ?? "";
            bool expired;
            string account = auth.StartsWith("OAuth ") ? CheckToken("yandex", auth.Substring(6), out expired) : null;
            if (account == null)
            {
                Send(ctx, 401, "text/plain", "Unauthorized");
                return;
            }
            string dirPath = AccountFolder("yandex", account);
            string rel = DavRel(rest);
            if (rel == null) { Send(ctx, 400, "text/plain", "Bad path"); return; }
            string full = Path.Combine(dirPath, rel);
            bool dir = Directory.Exists(full), exists = dir || File.Exists(full);
            switch (req.HttpMethod)
            {
                case "PROPFIND":
                    if (!exists) { Send(ctx, 404, "text/plain", "Not found"); return; }
                    var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><d:multistatus xmlns:d=\"DAV:\">");
                    DavResponse(sb, dirPath, rel);
                    if (dir && req.Headers["Depth"] != "0")
                        foreach (var child in Children(dirPath, rel)) DavResponse(sb, dirPath, child);
                    Send(ctx, 207, "application/xml; charset=utf-8", sb.Append("</d:multistatus>").ToString());
                    break;
                case "GET":
                    if (!exists || dir) { Send(ctx, 404, "text/plain", "Not found"); return; }
                    SendFile(ctx, full); // "?preview": the stand-in answers with the file itself
                    break;
                case "PUT":
                    if (dir || !Directory.Exists(Path.GetDirectoryName(full))) { Send(ctx, 409, "text/plain", "Conflict"); return; }
                    using (var f = File.Create(full)) req.InputStream.CopyTo(f);
                    Send(ctx, 201, "text/plain", "");
                    break;
                case "MKCOL":
                    if (exists) { Send(ctx, 405, "text/plain", "Method Not Allowed"); return; }
                    if (!Directory.Exists(Path.GetDirectoryName(full))) { Send(ctx, 409, "text/plain", "Conflict"); return; }
                    Directory.CreateDirectory(full);
                    Send(ctx, 201, "text/plain", "");
                    break;
                case "DELETE":
                    if (!exists || rel == "") { Send(ctx, 404, "text/plain", "Not found"); return; }
                    if (dir) Directory.Delete(full, true); else File.Delete(full);
                    Send(ctx, 200, "text/plain", "");
                    break;
                case "MOVE":
                case "COPY":
                    // Destination is read as a bare path. A full URL, which WebDAV allows, would
                    // have its scheme and host taken as folders. The Overwrite header is ignored:
                    // an existing target always gives 409, where WebDAV by default overwrites it.
                    string to = DavRel(req.Headers["Destination"] ?? "");
                    string toFull = to == null ? null : Path.Combine(dirPath, to);
                    if (!exists || rel == "" || to == null || to == "" || Path.Exists(toFull) || !Directory.Exists(Path.GetDirectoryName(toFull)))
                    {
                        Send(ctx, 409, "text/plain", "Conflict");
                        return;
                    }
                    if (req.HttpMethod == "MOVE") MoveEntry(full, toFull, dir);
                    else if (dir) CopyDir(full, toFull);
                    else File.Copy(full, toFull);
                    Send(ctx, 201, "text/plain", "");
                    break;
                default:
                    Send(ctx, 405, "text/plain", "Method Not Allowed");
                    break;
            }
        }

        /// <summary>"/a/b/" (escaped or not) to "a/b"; null when it climbs out.</summary>
        static string DavRel(string p)
        {
            var segs = Uri.UnescapeDataString(p).Split('/', StringSplitOptions.RemoveEmptyEntries);
            return segs.Contains("..") ? null : string.Join("/", segs);
        }

        static void DavResponse(StringBuilder sb, string dirPath, string rel)
        {
            string full = Path.Combine(dirPath, rel);
            bool dir = Directory.Exists(full);
            var info = dir ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
            // Percent-encoded, as the service sends it ("/my%20notes/").
            string href = "/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString)) + (dir && rel != "" ? "/" : "");
            sb.Append("<d:response><d:href>").Append(System.Security.SecurityElement.Escape(href)).Append("</d:href><d:propstat><d:status>HTTP/1.1 200 OK</d:status><d:prop>")
              .Append("<d:creationdate>").Append(info.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ")).Append("</d:creationdate>")
              .Append("<d:displayname>").Append(System.Security.SecurityElement.Escape(rel == "" ? "disk" : Path.GetFileName(rel))).Append("</d:displayname>")
              .Append("<d:getlastmodified>").Append(info.LastWriteTimeUtc.ToString("r")).Append("</d:getlastmodified>");
            if (dir) sb.Append("<d:resourcetype><d:collection/></d:resourcetype>");
            else sb.Append("<d:getcontentlength>").Append(((FileInfo)info).Length).Append("</d:getcontentlength><d:resourcetype/>");
            sb.Append("</d:prop></d:propstat></d:response>");
        }
        #endregion

        #region HTTP helpers
        static string BaseOf(HttpListenerContext ctx) { return "http://" + ctx.Request.Url.Authority; }

        /// <summary>A file the services give a thumbnail of, by its name.</summary>
        static bool IsPicture(string rel) { return Regex.IsMatch(rel, @"\.(jpe?g|png|gif|bmp)$", RegexOptions.IgnoreCase); }

        static void MoveEntry(string from, string to, bool dir)
        {
            if (dir) Directory.Move(from, to); else File.Move(from, to);
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        static void Redirect(HttpListenerContext ctx, string location)
        {
            ctx.Response.StatusCode = 302;
            ctx.Response.AddHeader("Location", location);
            ctx.Response.Close();
        }

        static void SendJson(HttpListenerContext ctx, int status, string json) { Send(ctx, status, "application/json; charset=UTF-8", json); }

        static void Send(HttpListenerContext ctx, int status, string type, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        static void SendFile(HttpListenerContext ctx, string full)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/octet-stream";
            // Range headers are not honoured: the whole file always comes with status 200, where
            // the real services answer a Range request with 206 and only the part asked for.
            using (var f = File.OpenRead(full))
            {
                ctx.Response.ContentLength64 = f.Length;
                f.CopyTo(ctx.Response.OutputStream);
            }
            ctx.Response.Close();
        }
        #endregion
    }
}

// Stand-in for the Box Content API 2.0 (api.box.com/2.0, upload.box.com/api/2.0/files/content), its OAuth 2
// sign-in (account.box.com/api/oauth2/authorize, api.box.com/oauth2/token) and open shared links
// (app.box.com/s/...), over FOLDER/box/ACCOUNT. Items get numeric ids that follow them when moved; the root is "0".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudServices
{
    public partial class CloudServer
    {
        /// <summary>Lifetime of a Box access token, in seconds.</summary>
        public int BoxTokenSeconds { get; set; } = 3600;

        readonly Dictionary<string, string> _boxPaths = new Dictionary<string, string>(); // id -> "account/rel"
        readonly Dictionary<string, string> _boxShared = new Dictionary<string, string>(); // link token -> id
        long _boxNext = 1000;

        string BoxId(string account, string rel)
        {
            if (rel == "") return "0";
            lock (_boxPaths)
            {
                string key = account + "/" + rel;
                var id = _boxPaths.FirstOrDefault(p => p.Value == key).Key;
                if (id == null) _boxPaths[id = (++_boxNext).ToString()] = key;
                return id;
            }
        }

        string BoxRel(string account, string id)
        {
            if (id == "0") return "";
            lock (_boxPaths)
            {
                string key;
                return _boxPaths.TryGetValue(id, out key) && key.StartsWith(account + "/") ? key.Substring(account.Length + 1) : null;
            }
        }

        /// <summary>Ids keep naming the items (and their contents) after a move or a rename.</summary>
        void BoxMoved(string account, string from, string to)
        {
            lock (_boxPaths)
                foreach (var p in _boxPaths.ToList())
                    if (p.Value == account + "/" + from || p.Value.StartsWith(account + "/" + from + "/"))
                        _boxPaths[p.Key] = account + "/" + to + p.Value.Substring(account.Length + 1 + from.Length);
        }

        void BoxAuthorize(HttpListenerContext ctx)
        {
            // The consent page answers at once for Account: back to the redirect with a code.
            var q = ctx.Request.QueryString;
            AccountFolder("box", Account);
            // client_id and redirect_uri are never checked here, while Box rejects values that do
            // not match the registered application.
            Redirect(ctx, q["redirect_uri"] + "?code=" + Hex(Account) + "-c-" + Nonce() + "&state=" + Uri.EscapeDataString(q["state"] ?? ""));
        }

        void BoxToken(HttpListenerContext ctx)
        {
            var form = ctx.Request.HttpMethod == "POST" ? System.Web.HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd()) : null;
            bool refresh = form != null && form["grant_type"] == "refresh_token";
            var parts = ((form == null ? null : refresh ? form["refresh_token"] : form["code"]) ?? "").Split('-');
            string account = null;
            // A code or refresh token is accepted any number of times, and client_id and
            // client_secret are ignored. Box refuses a code that has been used or has expired, a
            // refresh token that has been used, and wrong client credentials.
            if (form != null && parts.Length == 3 && parts[1] == (refresh ? "r" : "c") && (refresh || form["grant_type"] == "authorization_code"))
                try { account = Unhex(parts[0]); } catch { }
            if (account == null || !Directory.Exists(Path.Combine(_root, "box", account)))
            {
                SendJson(ctx, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"Invalid grant\"}");
                return;
            }
            SendJson(ctx, 200, "{\"access_token\":\"" + NewToken(account, BoxTokenSeconds) + "\",\"expires_in\":" + BoxTokenSeconds +
                ",\"restricted_to\":[],\"refresh_token\":\"" + Hex(account) + "-r-" + Nonce() + "\",\"token_type\":\"bearer\"}");
        }

        static void BoxError(HttpListenerContext ctx, int status, string code)
        {
            SendJson(ctx, status, "{\"type\":\"error\",\"status\":" + status + ",\"code\":\"" + code + "\",\"message\":\"" + code + "\"}");
        }

        string BoxItem(HttpListenerContext ctx, string account, string rel)
        {
            string full = Path.Combine(_root, "box", account, rel);
            bool dir = Directory.Exists(full);
            var info = dir ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
            string id = BoxId(account, rel);
            string link;
            lock (_boxPaths) link = _boxShared.FirstOrDefault(p => p.Value == id).Key;
            return "{\"type\":\"" + (dir ? "folder" : "file") + "\",\"id\":\"" + id + "\",\"name\":" + Json(rel == "" ? "All Files" : Path.GetFileName(rel)) +
                ",\"size\":" + (dir ? new DirectoryInfo(full).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : ((FileInfo)info).Length) +
                ",\"created_at\":\"" + info.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss") + "Z\",\"modified_at\":\"" + info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss") + "Z\"" +
                ",\"parent\":" + (rel == "" ? "null" : "{\"type\":\"folder\",\"id\":\"" + BoxId(account, Path.GetDirectoryName(rel) ?? "") + "\"}") +
                ",\"shared_link\":" + (link == null ? "null" : "{\"url\":" + Json(BaseOf(ctx) + "/app.box.com/s/" + link) + ",\"access\":\"open\"}") + "}";
        }

        void BoxShared(HttpListenerContext ctx, string rest)
        {
            string id, token = rest.StartsWith("/s/") ? rest.Substring(3) : "";
            lock (_boxPaths) _boxShared.TryGetValue(token, out id);
            string key;
            lock (_boxPaths) key = id == null ? null : _boxPaths.GetValueOrDefault(id);
            string full = key == null ? null : Path.Combine(_root, "box", key);
            if (full != null && File.Exists(full)) SendFile(ctx, full);
            else Send(ctx, 404, "text/plain", "not found");
        }

        void BoxApi(HttpListenerContext ctx, string host, string rest)
        {
            var req = ctx.Request;
            if (host == "api.box.com" && rest == "/oauth2/token") { BoxToken(ctx); return; }
            string auth = req.Headers["Authorization"] ?? "";
            bool expired;
            string account = auth.StartsWith("Bearer ") ? CheckToken("box", auth.Substring(7), out expired) : null;
            if (account == null)
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Bearer realm=\"Service\", error=\"invalid_token\", error_description=\"The access token provided is invalid.\"");
                Send(ctx, 401, "text/plain", "");
                return;
            }
            string dirPath = AccountFolder("box", account);
            string method = req.HttpMethod;
            if (host == "upload.box.com")
            {
                var parts = FormParts(req);
                KeyValuePair<string, byte[]> attrs, file;
                if (rest != "/api/2.0/files/content" || !parts.TryGetValue("attributes", out attrs) || !parts.TryGetValue("file", out file)) { BoxError(ctx, 400, "bad_request"); return; }
                var a = System.Text.Json.JsonDocument.Parse(attrs.Value).RootElement;
                string name = a.GetProperty("name").GetString(), parent = BoxRel(account, a.GetProperty("parent").GetProperty("id").GetString());
                if (parent == null || !Directory.Exists(Path.Combine(dirPath, parent)) || name == "" || name.Contains('/')) { BoxError(ctx, 404, "not_found"); return; }
                if (Path.Exists(Path.Combine(dirPath, parent, name))) { BoxError(ctx, 409, "item_name_in_use"); return; }
                File.WriteAllBytes(Path.Combine(dirPath, parent, name), file.Value);
                SendJson(ctx, 201, "{\"total_count\":1,\"entries\":[" + BoxItem(ctx, account, Path.Combine(parent, name)) + "]}");
                return;
            }
            // Query parameters such as limit, offset and fields are ignored. A folder listing
            // always returns every child in one answer, where Box pages its item lists.
            var m = Regex.Match(rest, "^/2.0/(files|folders)(?:/([0-9]+)(?:/(items|content|copy|thumbnail\\.png))?)?$");
            if (!m.Success) { BoxError(ctx, 404, "not_found"); return; }
            bool folders = m.Groups[1].Value == "folders";
            string op = m.Groups[3].Value, rel = m.Groups[2].Success ? BoxRel(account, m.Groups[2].Value) : null;
            string full = rel == null ? null : Path.Combine(dirPath, rel);
            var body = method == "POST" || method == "PUT" ? System.Text.Json.JsonDocument.Parse(new StreamReader(req.InputStream).ReadToEnd()).RootElement : default(System.Text.Json.JsonElement);
            if (method == "POST" && folders && !m.Groups[2].Success)
            {
                string parent = BoxRel(account, body.GetProperty("parent").GetProperty("id").GetString()), name = body.GetProperty("name").GetString();
                if (parent == null || !Directory.Exists(Path.Combine(dirPath, parent)) || name == "" || name.Contains('/')) { BoxError(ctx, 404, "not_found"); return; }
                if (Path.Exists(Path.Combine(dirPath, parent, name))) { BoxError(ctx, 409, "item_name_in_use"); return; }
                Directory.CreateDirectory(Path.Combine(dirPath, parent, name));
                SendJson(ctx, 201, BoxItem(ctx, account, Path.Combine(parent, name)));
            }
            else if (full == null || (folders ? !Directory.Exists(full) : !File.Exists(full)))
                BoxError(ctx, 404, "not_found");
            else if (method == "GET" && op == "items")
                SendJson(ctx, 200, "{\"total_count\":" + Children(dirPath, rel).Count() + ",\"entries\":[" + string.Join(",", Children(dirPath, rel).Select(c => BoxItem(ctx, account, c))) +
                    "],\"offset\":0,\"limit\":1000,\"order\":[{\"by\":\"type\",\"direction\":\"ASC\"}]}");
            else if (method == "GET" && op == "")
                SendJson(ctx, 200, BoxItem(ctx, account, rel));
            else if (method == "GET" && !folders && (op == "content" || op == "thumbnail.png"))
                SendFile(ctx, full); // the thumbnail: the stand-in answers with the picture itself
            else if (method == "DELETE" && op == "" && rel != "")
            {
                if (folders && req.QueryString["recursive"] != "true" && Directory.EnumerateFileSystemEntries(full).Any()) { BoxError(ctx, 400, "folder_not_empty"); return; }
                if (folders) Directory.Delete(full, true); else File.Delete(full);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
            }
            else if ((method == "PUT" || method == "POST" && op == "copy") && rel != "")
            {
                System.Text.Json.JsonElement v;
                string parent = body.TryGetProperty("parent", out v) ? BoxRel(account, v.GetProperty("id").GetString()) : Path.GetDirectoryName(rel) ?? "";
                string name = body.TryGetProperty("name", out v) ? v.GetString() : Path.GetFileName(rel);
                string to = parent == null ? null : Path.Combine(parent, name);
                if (to == null || !Directory.Exists(Path.Combine(dirPath, parent)) || name == "" || name.Contains('/')) { BoxError(ctx, 404, "not_found"); return; }
                if (to != rel && Path.Exists(Path.Combine(dirPath, to))) { BoxError(ctx, 409, "item_name_in_use"); return; }
                if (op == "copy")
                {
                    if (to == rel || folders && (to + "/").StartsWith(rel + "/")) { BoxError(ctx, 409, "item_name_in_use"); return; }
                    if (folders) CopyDir(full, Path.Combine(dirPath, to)); else File.Copy(full, Path.Combine(dirPath, to));
                    SendJson(ctx, 201, BoxItem(ctx, account, to));
                    return;
                }
                if (to != rel)
                {
                    if (folders && (to + "/").StartsWith(rel + "/")) { BoxError(ctx, 400, "bad_request"); return; }
                    MoveEntry(full, Path.Combine(dirPath, to), folders);
                    BoxMoved(account, rel, to);
                }
                if (body.TryGetProperty("shared_link", out v))
                    lock (_boxPaths)
                    {
                        string id = BoxId(account, to);
                        foreach (var p in _boxShared.Where(p => p.Value == id).ToList()) _boxShared.Remove(p.Key);
                        // Any shared_link object gives an open link, and its access, password and
                        // other settings are ignored; Box honours those settings. A null
                        // shared_link removes the link.
                        if (v.ValueKind == System.Text.Json.JsonValueKind.Object) _boxShared[Nonce()] = id;
                    }
                SendJson(ctx, 200, BoxItem(ctx, account, to));
            }
            else BoxError(ctx, 405, "method_not_allowed");
        }
    }
}

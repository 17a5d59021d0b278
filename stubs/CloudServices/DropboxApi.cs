// Stand-in for Dropbox: OAuth 2 (authorize page, token endpoint) and the subset of API v2 the Dropbox client
// calls (files/list_folder, create_folder_v2, delete_v2, move_v2, copy_v2, get_temporary_link, download,
// get_thumbnail, upload; sharing/create_shared_link_with_settings, list_shared_links),
// over FOLDER/dropbox/ACCOUNT. Shared and temporary links open the file without sign-in.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace CloudServices
{
    public partial class CloudServer
    {
        void DropboxWeb(HttpListenerContext ctx, string rest)
        {
            var q = ctx.Request.QueryString;
            if (rest == "/oauth2/authorize")
            {
                AccountFolder("dropbox", Account);
                // The sign-in page answers at once: back to the redirect with a code.
                Redirect(ctx, q["redirect_uri"] + "?code=" + Hex(Account) + "-c-" + Nonce());
            }
            else
                DropboxLink(ctx, rest, rest.StartsWith("/s/"));
        }

        void DropboxToken(HttpListenerContext ctx)
        {
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
            var form = System.Web.HttpUtility.ParseQueryString(body);
            // Any code of the right shape for an existing account folder is accepted, again and
            // again and at any age, and client_id is never checked. Dropbox authorization codes
            // are single-use, expire, and are bound to the app that asked for them.
            var parts = (form["code"] ?? "").Split('-');
            string account = null;
            if (form["grant_type"] == "authorization_code" && parts.Length == 3 && parts[1] == "c" && !string.IsNullOrEmpty(form["client_secret"]))
            {
                try { account = Unhex(parts[0]); } catch { }
            }
            if (account == null || !Directory.Exists(Path.Combine(_root, "dropbox", account)))
            {
                SendJson(ctx, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"code doesn't exist or has expired\"}");
                return;
            }
            SendJson(ctx, 200, "{\"access_token\":\"" + NewToken(account, 0) + "\",\"token_type\":\"bearer\",\"account_id\":\"dbid:" + Hex(account) +
                "\",\"uid\":\"" + Hex(account) + "\"}");
        }

        /// <summary>A Dropbox path ("" the root, "/a/b") to "a/b"; null when it climbs out.</summary>
        static string DropboxRel(string path)
        {
            var segs = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            return segs.Contains("..") ? null : string.Join("/", segs);
        }

        static string DropboxMeta(string dirPath, string rel)
        {
            string full = Path.Combine(dirPath, rel);
            string name = Path.GetFileName(rel), display = "/" + rel;
            // The id is the path in hex, so it changes when an entry is moved or renamed. Dropbox
            // keeps an entry's id across both.
            string common = "\"name\":" + Json(name) + ",\"path_lower\":" + Json(display.ToLowerInvariant()) + ",\"path_display\":" + Json(display) +
                ",\"id\":\"id:" + Hex(rel) + "\"";
            if (Directory.Exists(full))
                return "{\".tag\":\"folder\"," + common + "}";
            var info = new FileInfo(full);
            string time = info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ");
            return "{\".tag\":\"file\"," + common + ",\"client_modified\":\"" + time + "\",\"server_modified\":\"" + time + "\",\"rev\":\"" +
                info.LastWriteTimeUtc.Ticks.ToString("x") + "\",\"size\":" + info.Length + "}";
        }

        static void DropboxError(HttpListenerContext ctx, int status, string summary)
        {
            string tag = summary.Split('/')[0];
            // Only the outer tag goes into "error". Dropbox nests each further part of the summary
            // as a tagged object inside it.
            SendJson(ctx, status, "{\"error_summary\":" + Json(summary + "/..") + ",\"error\":{\".tag\":" + Json(tag) + "}}");
        }

        void DropboxApi(HttpListenerContext ctx, string host, string rest)
        {
            var req = ctx.Request;
            if (host == "api.dropboxapi.com" && rest == "/oauth2/token") { DropboxToken(ctx); return; }
            string auth = req.Headers["Authorization"] ?? "";
            bool expired;
            string account = auth.StartsWith("Bearer ") ? CheckToken("dropbox", auth.Substring(7), out expired) : null;
            if (account == null)
            {
                DropboxError(ctx, 401, "invalid_access_token");
                return;
            }
            if (req.HttpMethod != "POST") { Send(ctx, 405, "text/plain", "Method Not Allowed"); return; }
            string dirPath = AccountFolder("dropbox", account);
            string endpoint = rest.StartsWith("/2/") ? rest.Substring(3) : rest;
            JsonElement arg = default;
            if (host == "content.dropboxapi.com")
                arg = JsonDocument.Parse(req.Headers["Dropbox-API-Arg"] ?? "{}").RootElement;
            else if (req.HasEntityBody)
                using (var r = new StreamReader(req.InputStream)) { string body = r.ReadToEnd(); if (body != "") arg = JsonDocument.Parse(body).RootElement; }
            string Arg(string name) => arg.ValueKind == JsonValueKind.Object && arg.TryGetProperty(name, out var v) ? v.GetString() : null;

            string rel = DropboxRel(Arg(endpoint.EndsWith("move_v2") || endpoint.EndsWith("copy_v2") ? "from_path" : "path"));
            // Paths are matched the way the file system matches names, while Dropbox ignores case
            // in paths.
            string full = rel == null ? null : Path.Combine(dirPath, rel);
            bool dir = full != null && Directory.Exists(full), exists = dir || (full != null && File.Exists(full));
            if (endpoint != "files/create_folder_v2" && endpoint != "files/upload" && !exists)
            {
                DropboxError(ctx, 409, endpoint.EndsWith("move_v2") || endpoint.EndsWith("copy_v2") ? "from_lookup/not_found" : "path/not_found");
                return;
            }
            switch (endpoint)
            {
                case "files/list_folder":
                    if (!dir) { DropboxError(ctx, 409, "path/not_folder"); return; }
                    // Every child comes in one answer with has_more false, where Dropbox may split
                    // a large folder over list_folder/continue calls.
                    SendJson(ctx, 200, "{\"entries\":[" + string.Join(",", Children(dirPath, rel).Select(c => DropboxMeta(dirPath, c))) +
                        "],\"cursor\":\"" + Nonce() + "\",\"has_more\":false}");
                    break;
                case "files/create_folder_v2":
                    if (rel == null || rel == "" || Path.Exists(full)) { DropboxError(ctx, 409, "path/conflict/folder"); return; }
                    if (!Directory.Exists(Path.GetDirectoryName(full))) { DropboxError(ctx, 409, "path/not_found"); return; }
                    Directory.CreateDirectory(full);
                    SendJson(ctx, 200, "{\"metadata\":" + DropboxMeta(dirPath, rel) + "}");
                    break;
                case "files/delete_v2":
                    if (rel == "") { DropboxError(ctx, 409, "path_lookup/not_found"); return; }
                    string meta = DropboxMeta(dirPath, rel);
                    if (dir) Directory.Delete(full, true); else File.Delete(full);
                    SendJson(ctx, 200, "{\"metadata\":" + meta + "}");
                    break;
                case "files/move_v2":
                case "files/copy_v2":
                    string to = DropboxRel(Arg("to_path"));
                    string toFull = to == null ? null : Path.Combine(dirPath, to);
                    if (rel == "" || to == null || to == "" || Path.Exists(toFull) || !Directory.Exists(Path.GetDirectoryName(toFull)) ||
                        (to + "/").StartsWith(rel + "/"))
                    {
                        DropboxError(ctx, 409, "to/conflict");
                        return;
                    }
                    if (endpoint == "files/move_v2") MoveEntry(full, toFull, dir);
                    else if (dir) CopyDir(full, toFull);
                    else File.Copy(full, toFull);
                    SendJson(ctx, 200, "{\"metadata\":" + DropboxMeta(dirPath, to) + "}");
                    break;
                case "files/get_temporary_link":
                    if (dir) { DropboxError(ctx, 409, "path/not_file"); return; }
                    SendJson(ctx, 200, "{\"metadata\":" + DropboxMeta(dirPath, rel) + ",\"link\":" +
                        Json(BaseOf(ctx) + "/www.dropbox.com/apitl/" + Hex(account) + "/" + Hex(rel)) + "}");
                    break;
                case "sharing/create_shared_link_with_settings":
                case "sharing/list_shared_links":
                    string key = "dropbox:" + account + "/" + rel, url = BaseOf(ctx) + "/www.dropbox.com/s/" + Hex(account) + "/" + Hex(rel) + "?dl=0";
                    if (endpoint == "sharing/list_shared_links")
                        SendJson(ctx, 200, "{\"links\":[" + (_shared.Contains(key) ? "{\"url\":" + Json(url) + "}" : "") + "],\"has_more\":false}");
                    else if (!_shared.Add(key))
                        DropboxError(ctx, 409, "shared_link_already_exists");
                    else
                        SendJson(ctx, 200, "{\".tag\":\"" + (dir ? "folder" : "file") + "\",\"url\":" + Json(url) + ",\"name\":" + Json(Path.GetFileName(rel)) + "}");
                    break;
                case "files/download":
                case "files/get_thumbnail": // the stand-in answers with the file itself
                    if (dir) { DropboxError(ctx, 409, "path/not_file"); return; }
                    ctx.Response.AddHeader("Dropbox-API-Result", DropboxMeta(dirPath, rel)); // JSON escapes all but ASCII
                    SendFile(ctx, full);
                    break;
                case "files/upload":
                    // The mode argument is ignored and an existing file is overwritten, while
                    // Dropbox's default add mode never overwrites. A missing parent folder is
                    // refused here, where Dropbox creates it.
                    if (rel == null || rel == "" || Directory.Exists(full) || !Directory.Exists(Path.GetDirectoryName(full)))
                    {
                        DropboxError(ctx, 409, "path/conflict/folder");
                        return;
                    }
                    using (var f = File.Create(full)) req.InputStream.CopyTo(f);
                    SendJson(ctx, 200, DropboxMeta(dirPath, rel));
                    break;
                default:
                    Send(ctx, 400, "text/plain", "Unknown API function: " + endpoint);
                    break;
            }
        }

        /// <summary>A shared (/s/) or temporary (/apitl/) link: "/ACCOUNTHEX/RELHEX" opens the file.</summary>
        void DropboxLink(HttpListenerContext ctx, string rest, bool shared)
        {
            var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                string account = Unhex(parts[1]), rel = DropboxRel(Unhex(parts[2]));
                string full = Path.Combine(_root, "dropbox", account, rel);
                // Temporary links never expire in this stub, unlike Dropbox's, which stop working
                // after a few hours.
                if (rel != null && (!shared || _shared.Contains("dropbox:" + account + "/" + rel)) && File.Exists(full)) { SendFile(ctx, full); return; }
            }
            catch { }
            Send(ctx, 404, "text/plain", "not found");
        }
    }
}

// Stand-in for Google Drive: OAuth 2 (authorize page, token endpoint with refresh tokens, the loopback
// redirect page) and the subset of Drive API v3 the Google Drive client calls (files: get, list by parent,
// get ?alt=media, a picture's thumbnailLink, create folder, update name and parents, copy, delete; resumable
// upload in one piece), over FOLDER/gdrive/ACCOUNT. An item's id names its path: "0AROOT" is the root ("root" too), others "1" + hex.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudServices
{
    public partial class CloudServer
    {
        /// <summary>Lifetime of a Google access token, in seconds.</summary>
        public int GoogleTokenSeconds { get; set; } = 3600;

        /// <summary>Resumable upload sessions: upload_id → (account, path of the new file).</summary>
        readonly System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<string, string>> _uploads =
            new System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<string, string>>();

        void GoogleAuthorize(HttpListenerContext ctx)
        {
            AccountFolder("gdrive", Account);
            // The sign-in page answers at once: back to the redirect with a code.
            Redirect(ctx, ctx.Request.QueryString["redirect_uri"] + "?code=" + Hex(Account) + "-c-" + Nonce() + "&scope=" +
                Uri.EscapeDataString(ctx.Request.QueryString["scope"] ?? ""));
        }

        void GoogleToken(HttpListenerContext ctx)
        {
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
            var form = System.Web.HttpUtility.ParseQueryString(body);
            bool refresh = form["grant_type"] == "refresh_token";
            var parts = ((refresh ? form["refresh_token"] : form["code"]) ?? "").Split('-');
            string account = null;
            // Any code or refresh token of the right shape for an existing account folder works
            // repeatedly and without expiry, and client_id is not checked. Google binds its codes
            // and refresh tokens to the client, and each code works only once.
            if ((refresh || form["grant_type"] == "authorization_code") && parts.Length == 3 && parts[1] == (refresh ? "r" : "c") &&
                !string.IsNullOrEmpty(form["client_secret"]))
            {
                try { account = Unhex(parts[0]); } catch { }
            }
            if (account == null || !Directory.Exists(Path.Combine(_root, "gdrive", account)))
            {
                SendJson(ctx, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"Bad Request\"}");
                return;
            }
            // The scope granted is always full Drive access, whatever the authorize request asked
            // for, while Google answers with the scopes it actually granted.
            SendJson(ctx, 200, "{\"access_token\":\"" + NewToken(account, GoogleTokenSeconds) + "\",\"expires_in\":" + GoogleTokenSeconds +
                ",\"scope\":\"https://www.googleapis.com/auth/drive\",\"token_type\":\"Bearer\"" +
                (refresh ? "" : ",\"refresh_token\":\"" + Hex(account) + "-r-" + Nonce() + "\"") + "}");
        }

        /// <summary>
        /// Ids are made from the path, so an item's id changes when it is renamed or moved. Drive
        /// keeps an item's id fixed through both.
        /// </summary>
        static string DriveId(string rel) { return rel == "" ? "0AROOT" : "1" + Hex(rel); }

        /// <summary>The relative path an id names ("" the root), null when it is none.</summary>
        static string DriveRel(string id)
        {
            if (id == "root" || id == "0AROOT") return "";
            try
            {
                string rel = id != null && id.StartsWith("1") ? Unhex(id.Substring(1)) : null;
                return rel == null || rel.Split('/').Contains("..") || rel.StartsWith("/") ? null : rel;
            }
            catch { return null; }
        }

        /// <summary>A file's metadata; a picture's thumbnailLink is served without a token, as Drive's are.</summary>
        static string DriveFile(HttpListenerContext ctx, string dirPath, string rel)
        {
            string full = Path.Combine(dirPath, rel);
            bool dir = Directory.Exists(full);
            var info = dir ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
            bool picture = !dir && IsPicture(rel);
            // Every field is sent whatever the fields parameter asks, every file is
            // application/octet-stream, and shared is always false. Drive returns only the
            // requested fields, keeps each file's own type and reports real sharing.
            return "{\"kind\":\"drive#file\",\"id\":\"" + DriveId(rel) + "\",\"name\":" + Json(rel == "" ? "My Drive" : Path.GetFileName(rel)) +
                (picture ? ",\"thumbnailLink\":" + Json(BaseOf(ctx) + "/lh3.googleusercontent.com/" + Hex(Path.GetFileName(dirPath)) + "/" + DriveId(rel)) : "") +
                ",\"mimeType\":\"" + (dir ? "application/vnd.google-apps.folder" : "application/octet-stream") + "\"" +
                (rel == "" ? "" : ",\"parents\":[\"" + DriveId(Path.GetDirectoryName(rel) ?? "") + "\"]") +
                (dir ? "" : ",\"size\":\"" + ((FileInfo)info).Length + "\"") + ",\"shared\":false" +
                ",\"createdTime\":\"" + info.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"" +
                ",\"modifiedTime\":\"" + info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"}";
        }

        /// <summary>A picture's thumbnail, "/{hex(account)}/{id}": the stand-in answers with the picture itself.</summary>
        void DriveThumbnail(HttpListenerContext ctx, string rest)
        {
            var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string rel = parts.Length == 2 ? DriveRel(parts[1]) : null;
            string full = rel == null ? null : Path.Combine(_root, "gdrive", Unhex(parts[0]), rel);
            if (full == null || !File.Exists(full)) { DriveError(ctx, 404, "Not Found"); return; }
            SendFile(ctx, full);
        }

        static void DriveError(HttpListenerContext ctx, int status, string message)
        {
            SendJson(ctx, status, "{\"error\":{\"code\":" + status + ",\"message\":" + Json(message) + "}}");
        }

        void DriveApi(HttpListenerContext ctx, string rest)
        {
            var req = ctx.Request;
            string auth = req.Headers["Authorization"] ?? "";
            bool expired;
            string account = auth.StartsWith("Bearer ") ? CheckToken("gdrive", auth.Substring(7), out expired) : null;
            if (account == null)
            {
                ctx.Response.AddHeader("WWW-Authenticate", "Bearer realm=\"https://accounts.google.com/\", error=\"invalid_token\"");
                DriveError(ctx, 401, "Invalid Credentials");
                return;
            }
            string dirPath = AccountFolder("gdrive", account);
            bool upload = rest.StartsWith("/upload/");
            string p = rest.Substring((upload ? "/upload" : "").Length);
            if (!p.StartsWith("/drive/v3/files")) { DriveError(ctx, 404, "Not Found"); return; }
            var segs = p.Substring("/drive/v3/files".Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
            string method = req.HttpMethod;
            var q = req.QueryString;

            if (segs.Length == 0 && method == "GET")
            {
                // The listing of one folder: q = "'ID' in parents and trashed=false".
                var m = Regex.Match(q["q"] ?? "", @"'((?:[^'\\]|\\.)*)' in parents");
                string folder = m.Success ? DriveRel(m.Groups[1].Value.Replace("\\'", "'")) : null;
                if (folder == null || !Directory.Exists(Path.Combine(dirPath, folder))) { DriveError(ctx, 404, "File not found: " + m.Groups[1].Value); return; }
                // The rest of q, pageSize and pageToken are ignored, so the whole folder comes in
                // one page with no nextPageToken. There is also no trash to filter.
                SendJson(ctx, 200, "{\"kind\":\"drive#fileList\",\"files\":[" + string.Join(",", Children(dirPath, folder).Select(c => DriveFile(ctx, dirPath, c))) + "]}");
                return;
            }
            if (segs.Length == 0 && upload && method == "PUT")
            {
                // The content of a resumable upload, sent in one piece to the session address.
                Tuple<string, string> session;
                if (!_uploads.TryRemove(q["upload_id"] ?? "", out session) || session.Item1 != account) { DriveError(ctx, 404, "No such upload session"); return; }
                // The body is taken as the whole file and the session ends with it. Drive also
                // takes resumable uploads in chunks with Content-Range, answering 308 until the
                // last one.
                using (var f = File.Create(Path.Combine(dirPath, session.Item2))) req.InputStream.CopyTo(f);
                SendJson(ctx, 200, DriveFile(ctx, dirPath, session.Item2));
                return;
            }
            if (segs.Length == 0 && method == "POST")
            {
                // A new item: a folder by its metadata, or (upload) a resumable upload session for a file.
                JsonElement meta;
                using (var r = new StreamReader(req.InputStream)) meta = JsonDocument.Parse(r.ReadToEnd()).RootElement;
                string parent = meta.TryGetProperty("parents", out var ps) && ps.GetArrayLength() > 0 ? DriveRel(ps[0].GetString()) : "";
                string name = meta.TryGetProperty("name", out var n) ? n.GetString() : null;
                if (parent == null || !Directory.Exists(Path.Combine(dirPath, parent))) { DriveError(ctx, 404, "File not found: parent"); return; }
                string newRel = Path.Combine(parent, name ?? "");
                // Drive lets one folder hold many items of the same name, but here a second one is
                // refused with 409.
                if (string.IsNullOrEmpty(name) || name.Contains('/') || name == ".." || Path.Exists(Path.Combine(dirPath, newRel)))
                {
                    DriveError(ctx, 409, "An item of this name exists here (the replacement keeps one name per folder)");
                    return;
                }
                if (upload)
                {
                    if (q["uploadType"] != "resumable") { DriveError(ctx, 400, "The replacement takes resumable uploads only"); return; }
                    string id = Nonce();
                    _uploads[id] = Tuple.Create(account, newRel);
                    ctx.Response.AddHeader("Location", BaseOf(ctx) + "/www.googleapis.com/upload/drive/v3/files?uploadType=resumable&upload_id=" + id);
                    Send(ctx, 200, "text/plain", "");
                    return;
                }
                bool folder = meta.TryGetProperty("mimeType", out var mt) && mt.GetString() == "application/vnd.google-apps.folder";
                if (folder) Directory.CreateDirectory(Path.Combine(dirPath, newRel));
                else File.WriteAllBytes(Path.Combine(dirPath, newRel), new byte[0]);
                SendJson(ctx, 200, DriveFile(ctx, dirPath, newRel));
                return;
            }
            string rel = DriveRel(segs.Length > 0 ? Uri.UnescapeDataString(segs[0]) : null);
            string full = rel == null ? null : Path.Combine(dirPath, rel);
            if (rel == null || !Path.Exists(full)) { DriveError(ctx, 404, "File not found: " + (segs.Length > 0 ? segs[0] : "")); return; }
            bool dir = Directory.Exists(full);
            if (segs.Length == 1 && method == "GET")
            {
                if (q["alt"] == "media")
                {
                    if (dir) { DriveError(ctx, 403, "Only files with binary content can be downloaded."); return; }
                    SendFile(ctx, full);
                }
                else SendJson(ctx, 200, DriveFile(ctx, dirPath, rel));
            }
            else if (segs.Length == 1 && method == "DELETE" && rel != "")
            {
                if (dir) Directory.Delete(full, true); else File.Delete(full);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
            }
            else if ((segs.Length == 1 && method == "PATCH" || segs.Length == 2 && segs[1] == "copy" && method == "POST") && rel != "")
            {
                // Update: a new name and (addParents/removeParents) a new folder. Copy: a file into parents[0].
                JsonElement body;
                using (var r = new StreamReader(req.InputStream)) { string text = r.ReadToEnd(); body = JsonDocument.Parse(text == "" ? "{}" : text).RootElement; }
                bool copy = method == "POST";
                string folder = Path.GetDirectoryName(rel) ?? "";
                if (copy && body.TryGetProperty("parents", out var ps) && ps.GetArrayLength() > 0) folder = DriveRel(ps[0].GetString());
                else if (!copy && q["addParents"] != null) folder = DriveRel(q["addParents"]);
                if (!copy && q["addParents"] != null && DriveRel(q["removeParents"]) != (Path.GetDirectoryName(rel) ?? ""))
                {
                    DriveError(ctx, 400, "A file keeps one parent here: removeParents must name it");
                    return;
                }
                string name = body.TryGetProperty("name", out var n) ? n.GetString() : Path.GetFileName(rel);
                string newRel = folder == null ? null : Path.Combine(folder, name ?? "");
                if (copy && dir) { DriveError(ctx, 403, "This file cannot be copied by the user."); return; }
                if (newRel == null || !Directory.Exists(Path.Combine(dirPath, folder)) || string.IsNullOrEmpty(name) || name.Contains('/') ||
                    (newRel != rel && Path.Exists(Path.Combine(dirPath, newRel))) || (newRel + "/").StartsWith(rel + "/") && newRel != rel)
                {
                    DriveError(ctx, 409, "The name or the folder is not valid (the replacement keeps one name per folder)");
                    return;
                }
                if (copy) File.Copy(full, Path.Combine(dirPath, newRel));
                else if (newRel != rel) MoveEntry(full, Path.Combine(dirPath, newRel), dir);
                SendJson(ctx, 200, DriveFile(ctx, dirPath, newRel));
            }
            else DriveError(ctx, 400, "Bad Request");
        }
    }
}

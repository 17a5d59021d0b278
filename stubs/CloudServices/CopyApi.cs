// Stand-in for the Copy REST API (https://api.copy.com/rest/, X-Api-Version 1) and its OAuth 1.0a sign-in
// (api.copy.com/oauth/request and /oauth/access, www.copy.com/applications/authorize), over FOLDER/copy/ACCOUNT.
// Requests are read by their oauth_token; signatures are not checked.
using System;
using System.Collections.Concurrent;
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
        readonly ConcurrentDictionary<string, string> _copyCallbacks = new ConcurrentDictionary<string, string>();

        static string OAuthParam(HttpListenerRequest req, string name)
        {
            var m = Regex.Match(req.Headers["Authorization"] ?? "", name + "=\"([^\"]*)\"");
            return m.Success ? Uri.UnescapeDataString(m.Groups[1].Value) : null;
        }

        void CopyAuthorize(HttpListenerContext ctx)
        {
            // The consent page answers at once for Account: back to the callback with a verifier.
            string token = ctx.Request.QueryString["oauth_token"] ?? "";
            string callback;
            if (!_copyCallbacks.TryGetValue(token, out callback)) { Send(ctx, 400, "text/plain", "unknown request token"); return; }
            AccountFolder("copy", Account);
            Redirect(ctx, callback + (callback.Contains('?') ? "&" : "?") + "oauth_token=" + token + "&oauth_verifier=" + Hex(Account) + "-v-" + Nonce());
        }

        void CopyApi(HttpListenerContext ctx, string rest)
        {
            var req = ctx.Request;
            if (rest == "/oauth/request")
            {
                string token = "rq" + Nonce();
                // A missing callback is stored as oob, but the consent step in this stub still
                // redirects to it as if it were a URL, whereas OAuth 1.0a has the provider show
                // the verifier to the user when the callback is oob.
                _copyCallbacks[token] = OAuthParam(req, "oauth_callback") ?? "oob";
                Send(ctx, 200, "application/x-www-form-urlencoded", "oauth_token=" + token + "&oauth_token_secret=" + Nonce() + "&oauth_callback_confirmed=true");
                return;
            }
            if (rest == "/oauth/access")
            {
                string callback, verifier = OAuthParam(req, "oauth_verifier") ?? "";
                var parts = verifier.Split('-');
                string account = null;
                // The verifier is only split to read its account and is not matched to the one
                // handed out for this request token, although OAuth 1.0a has the provider check
                // that they belong together.
                if (_copyCallbacks.TryRemove(OAuthParam(req, "oauth_token") ?? "", out callback) && parts.Length == 3 && parts[1] == "v")
                    try { account = Unhex(parts[0]); } catch { }
                if (account == null || !Directory.Exists(Path.Combine(_root, "copy", account))) { Send(ctx, 401, "text/plain", "oauth_problem=token_rejected"); return; }
                Send(ctx, 200, "application/x-www-form-urlencoded", "oauth_token=" + NewToken(account, 0) + "&oauth_token_secret=" + Nonce());
                return;
            }
            bool expired;
            string acc = CheckToken("copy", OAuthParam(req, "oauth_token"), out expired);
            if (acc == null) { SendJson(ctx, 401, "{\"error\":1300,\"message\":\"Invalid token\"}"); return; }
            string dirPath = AccountFolder("copy", acc);
            var m = Regex.Match(rest, "^/rest/(meta/copy|files|thumbs)(/.*)?$");
            string rel = m.Success ? DavRel(m.Groups[2].Value) : null;
            if (rel == null) { SendJson(ctx, 400, "{\"error\":1000,\"message\":\"Bad request\"}"); return; }
            string full = Path.Combine(dirPath, rel), op = m.Groups[1].Value;
            bool dir = Directory.Exists(full), exists = dir || File.Exists(full);
            string method = req.HttpMethod;
            if (method == "POST" && op == "files" && (req.ContentType ?? "").StartsWith("multipart/form-data"))
            {
                KeyValuePair<string, byte[]> file;
                string name = FormParts(req).TryGetValue("file", out file) ? file.Key : null;
                if (!dir || string.IsNullOrEmpty(name) || name.Contains('/')) { SendJson(ctx, 400, "{\"error\":1000,\"message\":\"Bad upload\"}"); return; }
                File.WriteAllBytes(Path.Combine(full, name), file.Value);
                SendJson(ctx, 200, "{\"objects\":[" + CopyItemJson(ctx, dirPath, Path.Combine(rel, name), false) + "]}");
            }
            else if (method == "POST" && op == "files")
            {
                if (exists || !Directory.Exists(Path.GetDirectoryName(full))) { SendJson(ctx, 409, "{\"error\":1021,\"message\":\"Already exists\"}"); return; }
                Directory.CreateDirectory(full);
                SendJson(ctx, 200, CopyItemJson(ctx, dirPath, rel, false));
            }
            else if (!exists)
                SendJson(ctx, 404, "{\"error\":1024,\"message\":\"Not found\"}");
            else if (method == "GET" && op == "meta/copy")
                SendJson(ctx, 200, CopyItemJson(ctx, dirPath, rel, true));
            else if (method == "GET" && !dir)
                SendFile(ctx, full); // thumbs: the stand-in answers with the picture itself
            else if (method == "DELETE" && op == "files" && rel != "")
            {
                if (dir) Directory.Delete(full, true); else File.Delete(full);
                SendJson(ctx, 200, "{\"result\":\"success\"}");
            }
            else if (method == "PUT" && op == "files" && rel != "")
            {
                string to = req.QueryString["path"] != null ? DavRel(req.QueryString["path"]) : Path.Combine(Path.GetDirectoryName(rel) ?? "", req.QueryString["name"] ?? "");
                string toFull = to == null ? null : Path.Combine(dirPath, to);
                if (to == null || to == "" || Path.GetFileName(to) == "" || Path.Exists(toFull) || !Directory.Exists(Path.GetDirectoryName(toFull)))
                {
                    SendJson(ctx, 409, "{\"error\":1021,\"message\":\"Cannot rename or move there\"}");
                    return;
                }
                MoveEntry(full, toFull, dir);
                SendJson(ctx, 200, CopyItemJson(ctx, dirPath, to, false));
            }
            else SendJson(ctx, 400, "{\"error\":1000,\"message\":\"Bad request\"}");
        }

        string CopyItemJson(HttpListenerContext ctx, string dirPath, string rel, bool withChildren)
        {
            string full = Path.Combine(dirPath, rel);
            bool dir = Directory.Exists(full);
            var info = dir ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
            bool picture = !dir && IsPicture(rel);
            string sb = "{\"id\":" + Json("/copy/" + rel) + ",\"path\":" + Json("/" + rel) + ",\"name\":" + Json(rel == "" ? "Copy" : Path.GetFileName(rel)) +
                ",\"type\":\"" + (rel == "" ? "root" : dir ? "dir" : "file") + "\",\"size\":" + (dir ? 0 : ((FileInfo)info).Length) +
                ",\"modified_time\":" + new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds() +
                ",\"thumb\":" + (picture ? Json(BaseOf(ctx) + "/api.copy.com/rest/thumbs/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString))) : "null");
            if (withChildren && dir)
                sb += ",\"children\":[" + string.Join(",", Children(dirPath, rel).Select(c => CopyItemJson(ctx, dirPath, c, false))) + "]";
            return sb + "}";
        }

        /// <summary>The parts of a multipart/form-data body by name: (file name or null, bytes).</summary>
        static Dictionary<string, KeyValuePair<string, byte[]>> FormParts(HttpListenerRequest req)
        {
            var parts = new Dictionary<string, KeyValuePair<string, byte[]>>();
            var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            byte[] body = ms.ToArray();
            string boundary = "--" + req.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            string text = Encoding.Latin1.GetString(body); // one char per byte, so indexes are byte offsets
            for (int at = text.IndexOf(boundary); at >= 0;)
            {
                int next = text.IndexOf("\r\n" + boundary, at + boundary.Length);
                int headEnd = text.IndexOf("\r\n\r\n", at);
                if (next < 0 || headEnd < 0 || headEnd > next) break;
                string head = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(text.Substring(at, headEnd - at)));
                var name = Regex.Match(head, "; name=\"([^\"]*)\"");
                var file = Regex.Match(head, "filename=\"([^\"]*)\"");
                if (name.Success)
                    parts[name.Groups[1].Value] = new KeyValuePair<string, byte[]>(file.Success ? file.Groups[1].Value : null, body.Skip(headEnd + 4).Take(next - headEnd - 4).ToArray());
                at = next + 2;
            }
            return parts;
        }
    }
}

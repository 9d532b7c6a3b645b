/*
 * Wraps the portal's HTTP API for the launcher. Every call goes through Send, which builds the
 * request from Env and reads the whole reply. Send parses JSON bodies into a dictionary and turns
 * failures into an ApiResult with a Code instead of an exception. The named endpoints post small
 * JSON objects and Feedback builds a multipart body by hand. Two static helpers solve the
 * proof-of-work challenge and pull a token out of pasted text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AldaRio
{
    /// <summary>
    /// Status holds the HTTP code, or 0 when no reply arrived. Str and Obj read top-level keys and
    /// give null for missing JSON, a missing key or a value of the wrong kind; Str turns a number 5
    /// into "5".
    /// </summary>
    public class ApiResult
    {
        public int Status;
        public bool Ok { get { return Status == 200; } }
        public Dictionary<string, object> Json;
        public byte[] Raw;
        public bool Stored = true;   // portal says it keeps this content
        public string Code;          // error code on failures
        public string Field;         // which field failed validation

        public string Str(string k) { object v; return Json != null && Json.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null; }
        public Dictionary<string, object> Obj(string k) { object v; return Json != null && Json.TryGetValue(k, out v) ? v as Dictionary<string, object> : null; }
    }

    // The same site the browser wizard uses: challenge, login check, application,
    // status, launcher login and feedback.
    public class PortalClient
    {
        private readonly Env _env;
        // JSON replies larger than 1 MiB are not parsed.
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = 1 << 20 };

        public PortalClient(Env env) { _env = env; }

        private ApiResult Send(string method, string rel, byte[] body, string contentType)
        {
            var r = new ApiResult();
            try
            {
                var req = _env.Request(_env.Portal, rel, method);
                req.Accept = "application/json";
                if (body != null)
                {
                    req.ContentType = contentType;
                    req.ContentLength = body.Length;
                    req.Timeout = 120000; // uploads can be large; a slow connection gets time
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                HttpWebResponse resp;
                // A non-success status arrives as a WebException that still carries the reply, so
                // it is read like a success and the portal's error body is kept; only errors with
                // no reply at all go to the outer catch.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) throw; }
                using (resp)
                {
                    r.Status = (int)resp.StatusCode;
                    var ms = new MemoryStream();
                    using (var s = resp.GetResponseStream()) s.CopyTo(ms);
                    r.Raw = ms.ToArray();
                    // Only a JSON content type is parsed; a body that fails to parse, exceeds the
                    // serializer limit or is not an object leaves Json null, while Raw still holds
                    // the bytes.
                    if ((resp.ContentType ?? "").StartsWith("application/json"))
                        try { r.Json = Js.DeserializeObject(Encoding.UTF8.GetString(r.Raw)) as Dictionary<string, object>; } catch { }
                }
                // Ok means exactly 200, so any other status gets a Code: the portal's own code
                // field when present, else http_<status>, for example http_502 for a gateway page
                // without JSON.
                if (!r.Ok) { r.Code = r.Str("code") ?? ("http_" + r.Status); r.Field = r.Str("field"); }
            }
            catch (Exception e)
            {
                _env.Log("portal " + rel + ": " + e.Message);
                // Any exception, from building the request to reading the reply, is logged with
                // the path and reported as Status 0 with Code network.
                r.Status = 0;
                r.Code = "network";
            }
            return r;
        }

        private ApiResult PostJson(string rel, Dictionary<string, object> body)
        {
            return Send("POST", rel, Encoding.UTF8.GetBytes(Js.Serialize(body)), "application/json");
        }

        public ApiResult Challenge() { return Send("GET", "api/challenge", null, null); }

        public ApiResult LoginCheck(string login)
        { return PostJson("api/login-check", new Dictionary<string, object> { { "login", login } }); }

        public ApiResult Apply(Dictionary<string, object> fields) { return PostJson("api/apply", fields); }
        public ApiResult Status(string token) { return PostJson("api/status", new Dictionary<string, object> { { "token", token } }); }
        public ApiResult Vpn(string token) { return PostJson("api/status/vpn", new Dictionary<string, object> { { "token", token } }); }
        public ApiResult LauncherLogin(string login, string password)
        { return PostJson("api/launcher/login", new Dictionary<string, object> { { "login", login }, { "password", password } }); }
        public ApiResult LauncherStatus(string token) { return PostJson("api/launcher/status", new Dictionary<string, object> { { "token", token } }); }
        public ApiResult LauncherConnect(string token) { return PostJson("api/launcher/connect", new Dictionary<string, object> { { "token", token } }); }

        // Reports use their own form field names; the files ride along as multipart:
        // the log as text, images as PNG or JPEG by their extension.
        public ApiResult Feedback(IList<KeyValuePair<string, string>> fields, IList<Tuple<string, string, byte[]>> files)
        {
            // A fresh random boundary for each upload, so file bytes are unlikely to contain it;
            // fields with null values are left out.
            var b = "----aldario" + Guid.NewGuid().ToString("N");
            var ms = new MemoryStream();
            Action<string> w = s => { var d = Encoding.UTF8.GetBytes(s); ms.Write(d, 0, d.Length); };
            foreach (var f in fields) if (f.Value != null) w("--" + b + "\r\nContent-Disposition: form-data; name=\"" + f.Key + "\"\r\n\r\n" + f.Value + "\r\n");
            foreach (var f in files)
            {
                // The part named log goes as text; any other file is PNG when its name ends in
                // .png and JPEG otherwise, whatever it holds.
                var ct = f.Item1 == "log" ? "text/plain" : (f.Item2.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
                // Only the leaf name is sent, with double quotes removed so it cannot close the
                // filename parameter.
                w("--" + b + "\r\nContent-Disposition: form-data; name=\"" + f.Item1 + "\"; filename=\"" + Path.GetFileName(f.Item2).Replace("\"", "") + "\"\r\nContent-Type: " + ct + "\r\n\r\n");
                ms.Write(f.Item3, 0, f.Item3.Length);
                w("\r\n");
            }
            // The boundary with a trailing -- ends the multipart body.
            w("--" + b + "--\r\n");
            return Send("POST", "api/feedback", ms.ToArray(), "multipart/form-data; boundary=" + b);
        }

        // SHA-256 of challenge+":"+nonce with at least `bits` leading zero bits (nonce printed).
        public static string Solve(string challenge, int bits)
        {
            // The nonce is written as decimal ASCII digits after challenge+":" in one reused
            // buffer, and only bytes up to its current length are hashed, so digits from an
            // earlier, longer nonce never count. 20 spare bytes fit any ulong. The loop runs until
            // a match; each extra bit doubles the expected tries, about 65536 hashes for 16 bits.
            var prefix = Encoding.ASCII.GetBytes(challenge + ":");
            var buf = new byte[prefix.Length + 20];
            Buffer.BlockCopy(prefix, 0, buf, 0, prefix.Length);
            using (var sha = new SHA256Cng())
                for (ulong n = 0; ; n++)
                {
                    var d = n.ToString(CultureInfo.InvariantCulture);
                    for (int i = 0; i < d.Length; i++) buf[prefix.Length + i] = (byte)d[i];
                    var h = sha.ComputeHash(buf, 0, prefix.Length + d.Length);
                    if (ZeroBits(h) >= bits) return d;
                }
        }

        private static int ZeroBits(byte[] h)
        {
            // Whole zero bytes add 8 each, then the first nonzero byte adds its leading zeros and
            // ends the count: a hash starting 00 00 1F gives 8 + 8 + 3 = 19.
            int bits = 0;
            foreach (var b in h)
            {
                if (b == 0) { bits += 8; continue; }
                for (int m = 0x80; m > 0; m >>= 1) { if ((b & m) != 0) break; bits++; }
                break;
            }
            return bits;
        }

        // Portal links, pasted catalogue addresses and bare tokens all carry the same
        // 256-bit base64url token: a 43-character run at the end, after a '#' or alone.
        // Anything else is rejected before it can land in a file name or a URL.
        public static string TokenFrom(string s)
        {
            if (s == null) return null;
            // Anchored at the end of the trimmed text: 43 base64url characters after '#' or at the
            // very start. A link ending "#<token>" and a bare token match, while a token after
            // '/', a 44-character run or anything trailing it gives null.
            var m = Regex.Match(s.Trim(), "(?:#|^)([A-Za-z0-9_-]{43})$");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace TlacomatEngine
{
    /// <summary>
    /// A server-signalled error, or an inability to get any signal at all.
    /// The distinction matters to the caller: "401" means re-pair, "network"
    /// means try again later, and neither means retry at once.
    /// </summary>
    sealed class ApiException : Exception
    {
        /// <summary>
        /// HTTP status of the response, or 0 when no response arrived or Download rejected the file
        /// itself.
        /// </summary>
        public readonly int Status;
        /// <summary>
        /// The server's "error" field, "http" when the body carried none, or a local code such as
        /// "offline", "size" or "integrity".
        /// </summary>
        public readonly string Code;

        public ApiException(int status, string code, string message)
            : base(message)
        {
            Status = status;
            Code = code;
        }

        /// <summary>
        /// Only these three codes on a 401 ask for re-pairing; any other 401 is an ordinary error.
        /// </summary>
        public bool NeedsPairing
        {
            get { return Status == 401 && (Code == "auth" || Code == "unknown_device" || Code == "device_revoked"); }
        }

        /// <summary>
        /// Status 0 also covers the "size" and "integrity" failures thrown by Download, so those
        /// read as Offline too.
        /// </summary>
        public bool Offline
        {
            get { return Status == 0; }
        }
    }

    /// <summary>
    /// HTTP client for the cloud API. Uses HttpClient with the machine proxy
    /// enabled — a print office sits behind one. Redirects are not followed:
    /// a redirected request would lose its signed headers, and a redirect
    /// here means trouble anyway.
    /// </summary>
    sealed class Api : IDisposable
    {
        readonly HttpClient http;
        readonly string baseUrl;
        readonly int deviceId;
        readonly byte[] key;

        public const long MaxFile = 60L * 1024 * 1024;

        public Api(string server, int deviceId, byte[] key)
        {
            // Throws ArgumentException on a bad address, so an Api is never built for a rejected
            // server.
            this.baseUrl = Config.CheckServerUrl(server) + "/api/";
            this.deviceId = deviceId;
            this.key = key;
            http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = true,
            });
            http.Timeout = TimeSpan.FromSeconds(120);
            http.DefaultRequestHeaders.Add("User-Agent", "TlacomatEngine/" + Config.Version);
        }

        public void Dispose()
        {
            http.Dispose();
        }

        // ---------------------------------------------------------------
        // Pairing
        // ---------------------------------------------------------------

        /// <summary>
        /// Turn a pairing code into a device and its key. The code is the only
        /// thing the engine sends that is not signed — by definition there is
        /// no key yet.
        /// </summary>
        public static Dictionary<string, object> Pair(string server, string code, string name)
        {
            string url = Config.CheckServerUrl(server) + "/api/engine/pair";
            byte[] body = Encoding.UTF8.GetBytes(J.Write(new Dictionary<string, object> {
                { "code", NormalizeCode(code) },
                { "name", name ?? "" },
                { "machine", Environment.MachineName },
                { "version", Config.Version },
            }));
            // A separate short-lived client: pairing has no device id or key to sign with.
            using (var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            }))
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                client.DefaultRequestHeaders.Add("User-Agent", "TlacomatEngine/" + Config.Version);
                var req = new ByteArrayContent(body);
                req.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                HttpResponseMessage resp;
                try { resp = client.PostAsync(url, req).GetAwaiter().GetResult(); }
                catch (Exception ex)
                {
                    // Status 0 marks "no answer at all", which the caller reads as Offline.
                    throw new ApiException(0, "offline", "Server nie je dostupný: " + Root(ex).Message);
                }
                return Parse(resp);
            }
        }

        /// <summary>
        /// "abcd-efgh" → "ABCDEFGH". What the admin reads out of the UI may be
        /// lower-case, may lose the dash, may have spaces.
        /// </summary>
        public static string NormalizeCode(string code)
        {
            var sb = new StringBuilder();
            // A null code gives "". Only ASCII A–Z and 0–9 survive, e.g. "ab cd-ef" gives
            // "ABCDEF".
            string up = (code ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            }
            return sb.ToString();
        }

        public static byte[] DecodeKey(string b64url)
        {
            // Base64url to standard alphabet. A 32-byte key is 43 characters unpadded; 43 % 4 = 3,
            // so one "=" is added.
            string s = (b64url ?? "").Replace('-', '+').Replace('_', '/');
            // A remainder of 1 is never valid base64 and is left for FromBase64String to reject.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            byte[] key = Convert.FromBase64String(s);
            // 32 bytes is the key length the HMAC-SHA256 signature expects.
            if (key.Length != 32) throw new ArgumentException("Server poslal kľúč nesprávnej dĺžky.");
            return key;
        }

        // ---------------------------------------------------------------
        // The connection
        // ---------------------------------------------------------------

        public Dictionary<string, object> Post(string route, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(J.Write(body ?? new Dictionary<string, object>()));
            var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + route)
            {
                Content = new ByteArrayContent(bytes),
            };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Signed after the content is set, over the same bytes that are sent; the route is
            // signed without the base URL.
            Sign(req, "POST", route, bytes);
            HttpResponseMessage resp;
            try { resp = http.SendAsync(req).GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                throw new ApiException(0, "offline", "Server nie je dostupný: " + Root(ex).Message);
            }
            // Parse throws ApiException for any non-2xx status.
            using (resp) return Parse(resp);
        }

        /// <summary>
        /// Upload one file (a PDF to print, or a scan). The body is the raw
        /// file; which document it belongs to travels in the route.
        /// </summary>
        public Dictionary<string, object> Upload(string route, byte[] bytes, string contentType)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + route)
            {
                Content = new ByteArrayContent(bytes),
            };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            Sign(req, "POST", route, bytes);
            HttpResponseMessage resp;
            try { resp = http.SendAsync(req).GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                throw new ApiException(0, "offline", "Server nie je dostupný: " + Root(ex).Message);
            }
            using (resp) return Parse(resp);
        }

        /// <summary>
        /// Download a file the server is holding for us, and write it atomically.
        /// Size and SHA-256 are checked against what the server announced: this
        /// is what stops a truncated transfer being printed, or a swapped file
        /// being scanned. A file failing either check is never printed.
        /// </summary>
        public void Download(string route, string dest, long expectedSize, string expectedSha256)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + route);
            Sign(req, "GET", route, new byte[0]);
            HttpResponseMessage resp;
            // Headers only, so the body streams to disk instead of being buffered in memory.
            try { resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult(); }
            catch (Exception ex)
            {
                throw new ApiException(0, "offline", "Server nie je dostupný: " + Root(ex).Message);
            }
            using (resp)
            {
                // Parse always throws for a non-2xx status, so execution never continues past this
                // block on failure.
                if (!resp.IsSuccessStatusCode)
                {
                    // The server answers a GET with an error in JSON; surface that
                    // rather than a bare status code, so an unknown-job shows as such.
                    Parse(resp);
                }

                // Writing to ".part" keeps a half-written file from ever sitting under the final
                // name.
                string part = dest + ".part";
                using (SHA256 h = SHA256.Create())
                {
                    long total = 0;
                    using (Stream src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream dst = File.Create(part))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            total += n;
                            // Checked before the chunk is written, so no more than one buffer past
                            // 60 MB reaches disk before the partial file is deleted.
                            if (total > MaxFile) { dst.Close(); File.Delete(part); throw new ApiException(0, "size", "Súbor je väčší ako 60 MB."); }
                            h.TransformBlock(buf, 0, n, null, 0);
                            dst.Write(buf, 0, n);
                        }
                    }
                    // Hash is only available after the final block.
                    h.TransformFinalBlock(new byte[0], 0, 0);
                    string got = Hex(h.Hash);
                    // A size of 0 or less, or an empty hash, skips that check.
                    if ((expectedSize > 0 && total != expectedSize) ||
                        (!string.IsNullOrEmpty(expectedSha256) && !string.Equals(got, expectedSha256, StringComparison.OrdinalIgnoreCase)))
                    {
                        File.Delete(part);
                        throw new ApiException(0, "integrity", "Stiahnutý súbor nesedí (veľkosť alebo SHA-256).");
                    }
                }
                // File.Move fails if the target exists, so an older copy is removed first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            }
        }

        // ---------------------------------------------------------------
        // Signing
        // ---------------------------------------------------------------

        /// <summary>
        /// Sign exactly the way Server\lib\Engine.php signs. The canonical text
        /// is method, path, time and nonce, and the SHA-256 of the body — all
        /// five on their own lines.
        /// </summary>
        void Sign(HttpRequestMessage req, string method, string route, byte[] body)
        {
            // Whole seconds since the Unix epoch, culture-invariant, so the digits match what the
            // server parses.
            string time = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                .ToString(CultureInfo.InvariantCulture);
            byte[] rnd = new byte[16];
            // 16 random bytes give a 32-character hex nonce, unique per request.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
            string nonce = Hex(rnd);

            req.Headers.Add("X-Tlac-Device", deviceId.ToString(CultureInfo.InvariantCulture));
            req.Headers.Add("X-Tlac-Time", time);
            req.Headers.Add("X-Tlac-Nonce", nonce);
            req.Headers.Add("X-Tlac-Signature", Signature(key, method, route, time, nonce, body));
        }

        public static string Signature(byte[] key, string method, string route, string time, string nonce, byte[] body)
        {
            string bodyHash;
            // A GET signs the SHA-256 of an empty body, not an empty hash field.
            using (SHA256 h = SHA256.Create()) bodyHash = Hex(h.ComputeHash(body ?? new byte[0]));
            // Field order and "\n" separators must match the server byte for byte; any change
            // breaks every signature.
            string canonical = method + "\n" + route + "\n" + time + "\n" + nonce + "\n" + bodyHash;
            using (var h = new HMACSHA256(key))
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Lower-case hex, two characters per byte: 32 bytes give 64 characters.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // ---------------------------------------------------------------

        static Dictionary<string, object> Parse(HttpResponseMessage r)
        {
            int status = (int)r.StatusCode;
            string text = "";
            // An unreadable body is treated as empty rather than hiding the status.
            try { text = r.Content.ReadAsStringAsync().GetAwaiter().GetResult(); }
            catch { }
            Dictionary<string, object> doc = J.Read(text);
            if (status >= 200 && status < 300) return doc;

            string code = J.Str(doc, "error", "http");
            string msg = J.Str(doc, "message", "Neočakávaná odpoveď servera (HTTP " + status + ").");
            throw new ApiException(status, code, msg);
        }

        /// <summary>
        /// Unwraps to the innermost exception, so the message names the socket or DNS failure
        /// rather than a wrapper.
        /// </summary>
        static Exception Root(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }
    }
}

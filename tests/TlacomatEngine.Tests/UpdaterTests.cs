/*
 * Serves update releases from in-memory files through an HttpListener on a free loopback port
 * under /rel/, then runs the update-download CLI with TLAC_UPDATE_URL pointing at it. A request
 * for an .msi outside /assets/ is redirected to /rel/assets/<name>, so a download only succeeds by
 * following the redirect. Files are looked up by the last path segment. Checksum files use the
 * sha256sum format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace TlacomatEngine.Tests
{
    public class UpdaterTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener http = new HttpListener();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly string url;
        /// <summary>
        /// 300000 deterministic bytes, each (i × 7) mod 256.
        /// </summary>
        readonly byte[] msi = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

        public UpdaterTests()
        {
            url = "http://127.0.0.1:" + ServerFixture.FreePort() + "/rel/";
            Directory.CreateDirectory(dir);
            http.Prefixes.Add(url);
            http.Start();
            // A background thread, so it cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Priečinok vydaní na 127.0.0.1; inštalátory presmeruje inam ako GitHub.
        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, and returning ends the
                // thread.
                try { c = http.GetContext(); } catch { return; }
                string path = c.Request.Url.AbsolutePath;
                byte[] body;
                // For example, /rel/TlacomatEngine-3.1.0.msi redirects to
                // /rel/assets/TlacomatEngine-3.1.0.msi. That request is then served from files
                // under the name TlacomatEngine-3.1.0.msi.
                if (path.EndsWith(".msi") && !path.Contains("/assets/")) c.Response.Redirect(url + "assets" + path.Substring(path.LastIndexOf('/')));
                else if (files.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out body)) c.Response.OutputStream.Write(body, 0, body.Length);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        public void Dispose() { http.Close(); Directory.Delete(dir, true); }

        (int Code, string Out) Download(string version, string sha)
        {
            // Entries are registered before the CLI runs, so the Serve thread finds them.
            files["TlacomatEngine-" + version + ".msi"] = msi;
            files["TlacomatEngine-" + version + ".msi.sha256"] = System.Text.Encoding.ASCII.GetBytes(sha + "  TlacomatEngine-" + version + ".msi\n");
            return Cli.Run(new Dictionary<string, string> { ["TLAC_UPDATE_URL"] = url }, "update-download", version, "--data", dir);
        }

        [Fact]
        public void UpdateDownloadFetchesAndVerifiesTheInstaller()
        {
            // Lowercase hex with the dashes removed, matching sha256sum output.
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(msi)).Replace("-", "").ToLowerInvariant();
            var r = Download("3.1.0", sha);

            string path = Path.Combine(dir, "update", "TlacomatEngine-3.1.0.msi");
            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("Overený inštalátor: " + path, r.Out);
            Assert.Equal(msi, File.ReadAllBytes(path));
        }

        [Fact]
        public void WrongChecksumThrowsAndLeavesNoFile()
        {
            // 64 'a' characters are well-formed but wrong. The run must exit with 1, mention
            // SHA-256, and leave the update folder with no files.
            var r = Download("3.2.0", new string('a', 64));

            Assert.Equal(1, r.Code);
            Assert.Contains("SHA-256", r.Out);
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "update")));
        }

        [Fact]
        public void IsNewerOnlyForWellFormedHigherVersions()
        {
            // Parts compare as numbers, not as text: 3.0.10 is newer while 2.10.0 is not. Only
            // plain three-part numeric versions are accepted; prefixes, suffixes, extra parts,
            // spaces, empty strings and null all return false.
            foreach (var v in new[] { "3.0.1", "3.1.0", "3.0.10", "10.0.0" })
                Assert.True(Updater.IsNewer(v), v);
            foreach (var v in new[] { "3.0.0", "2.9.0", "2.10.0", "3.1", "3.1.0.1", "v3.1.0", "3.1.0-beta", "3.1.0/../x", " 3.1.0", "", null })
                Assert.False(Updater.IsNewer(v), v ?? "null");
        }
    }
}

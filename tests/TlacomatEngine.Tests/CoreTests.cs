/*
 * Exercises the engine both through the CLI and by calling its classes directly: version and help
 * output, request signing, lenient JSON reading, the job journal, pairing status, and scanning
 * from the test scanner. Parallel test runs are disabled for the assembly because several tests
 * set the static Config.DataOverride; tests running at the same time would see each other's data
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TlacomatEngine.Tests
{
    public class CoreTests
    {
        static string Temp()
        {
            // A random eight-character suffix keeps folders from repeated runs apart.
            string d = Path.Combine(Path.GetTempPath(), "tlac-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void VersionHelpAndUnknownCommand()
        {
            Assert.Equal((0, "Tlacomat Engine 3.0.0\n"), Cli.Run("version"));
            var help = Cli.Run("help");
            Assert.Equal(0, help.Code);
            Assert.Contains("print-test <súbor> <tlačiareň>", help.Out);
            // An unknown command exits with 2, which differs from 0 for success and from the 1
            // returned by failing commands in other tests.
            Assert.Equal(2, Cli.Run("nonsense").Code);
        }

        [Fact]
        public void SignMatchesTheCanonicalHmac()
        {
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            // The key is handed to the CLI as unpadded base64url: '=' is trimmed and '+' and '/'
            // are replaced.
            string b64 = Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var r = Cli.Run("sign", b64, "POST", "engine/poll", "1700000000", "abcd", "{\"a\":1}");
            string bodyHash = Api.Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("{\"a\":1}")));
            // The expected signature is HMAC-SHA256 over the method, the path, the timestamp
            // argument, the fourth argument and the hex SHA-256 of the body, joined by newlines.
            string want = Api.Hex(new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(
                "POST\nengine/poll\n1700000000\nabcd\n" + bodyHash)));
            Assert.Equal((0, want + "\n"), r);
        }

        [Fact]
        public void JsonReadingIsLenient()
        {
            Assert.Empty(J.Read("<html>502 Bad Gateway</html>"));
            Assert.Empty(J.Read(""));
            var d = J.Read("{\"n\":5000000000,\"f\":2.0,\"s\":\"7\",\"b\":1,\"o\":{\"x\":\"y\"},\"a\":[3,\"x\",4]}");
            Assert.Equal(5000000000L, J.Long(d, "n"));
            // 5000000000 exceeds int.MaxValue (2147483647), so Int falls back to the given 9.
            Assert.Equal(9, J.Int(d, "n", 9));       // mimo rozsahu int
            Assert.Equal(2, J.Int(d, "f"));
            Assert.Equal(7, J.Int(d, "s"));
            // The number 1 reads as true through the numeric branch of Bool.
            Assert.True(J.Bool(d, "b"));
            Assert.Equal("y", J.Str(J.Obj(d, "o"), "x"));
            Assert.Equal("", J.Str(J.Obj(d, "missing"), "x"));
            Assert.Equal(new List<int> { 3, 4 }, J.Ints(d, "a"));
            // A null dictionary is accepted and gives an empty sequence.
            Assert.Empty(J.Arr(null, "a"));
        }

        [Fact]
        public void JournalReplacesByIdAndRemoves()
        {
            // The data folder is pointed at a fresh temporary folder and reset in finally, so
            // later tests do not write into it.
            Config.DataOverride = Temp();
            try
            {
                Journal.Put(new JournalEntry { Id = 4, Doc = "Tlac-4-aaaa", Printer = "p" });
                Journal.Put(new JournalEntry { Id = 5, Doc = "Tlac-5-bbbb", Printer = "p" });
                // A second Put with Id 4 replaces the earlier entry instead of adding one, so the
                // count stays at 2.
                Journal.Put(new JournalEntry { Id = 4, Doc = "Tlac-4-aaaa", Printer = "p", Submitted = true, Pages = 3 });
                var all = Journal.Load();
                Assert.Equal(2, all.Count);
                Assert.True(all.Single(e => e.Id == 4).Submitted);
                Assert.Equal(3, all.Single(e => e.Id == 4).Pages);
                Journal.Remove(5);
                Assert.Equal(new[] { "Tlac-4-aaaa" }, Journal.Docs());
            }
            finally { Config.DataOverride = null; }
        }

        [Fact]
        public void StatusAndUnpair()
        {
            string d = Temp();
            Config.DataOverride = d;
            try
            {
                var c = new Config { Server = "http://127.0.0.1:1", DeviceId = 7, Name = "kiosk" };
                c.SetKey(new byte[32]);
                c.Save();
            }
            finally { Config.DataOverride = null; }
            // The override is already cleared here because the child process learns its data
            // folder only from --data.
            var st = Cli.Run("status", "--data", d);
            Assert.Equal(0, st.Code);
            Assert.Contains("Zariadenie:  #7 (kiosk)", st.Out);
            Assert.Contains("Kľúč:        v poriadku", st.Out);
            Assert.Equal(0, Cli.Run("unpair", "--data", d).Code);
            Assert.Contains("Zariadenie:  nespárované", Cli.Run("status", "--data", d).Out);
        }

        [Fact]
        public void ScanTestFromTheTestScanner()
        {
            string d = Temp(), pics = Path.Combine(d, "pics");
            Directory.CreateDirectory(pics);
            foreach (var n in new[] { "a.png", "b.jpg" })
                using (var b = new Bitmap(827, 1169))
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 100, 100, 300, 300);
                    b.Save(Path.Combine(pics, n), n.EndsWith("png") ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            // scan_from_dir in engine.json makes the test scanner take its pages from the images
            // folder.
            File.WriteAllText(Path.Combine(d, "engine.json"), J.Write(new Dictionary<string, object> { ["scan_from_dir"] = pics }));
            Assert.Contains("[sklo áno, podávač áno]", Cli.Run("scanners", "--data", d).Out);
            string pdf = Path.Combine(d, "k.pdf");
            var r = Cli.Run("scan-test", "--feeder", "--gray", "--out", pdf, "--data", d);
            Assert.True(r.Code == 0, r.Out);
            using (var pages = Docs.Open(pdf, "pdf"))
            {
                Assert.Equal(2, pages.Count);
                // 827 pixels at 100 dpi is 8.27 inches, which Size reports as 827 hundredths of an
                // inch.
                Assert.Equal(827, pages.Size(0).Width, 0);   // 100 dpi → A4 v 1/100"
            }
            // Without --feeder only the glass is used, so one page results instead of two.
            Assert.Contains("1 str.", Cli.Run("scan-test", "--out", pdf, "--data", d).Out);   // bez podávača len sklo
        }
    }
}

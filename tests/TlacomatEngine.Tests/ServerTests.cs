/*
 * Tests the server API through Api against one ServerFixture shared by the whole class: pairing
 * with admin codes, signed polls, and rejected keys, devices and codes. It also runs the CLI setup
 * and uninstall commands, each with its own temp folder and fixed ports 8807 and 8808, and runs
 * LocalServer on a thread until a stop event is set. LocalServer uses static overrides, which the
 * test resets in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace TlacomatEngine.Tests
{
    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture srv;

        public ServerTests(ServerFixture srv) { this.srv = srv; }

        [Fact]
        public void PairWithAdminCodeThenSignedPoll()
        {
            string code = srv.Admin("code");
            // The code is lowercased and its dash replaced by a space, and pairing must still
            // succeed with it.
            var r = Api.Pair(srv.Url, code.ToLowerInvariant().Replace("-", " "), "Kiosk");
            int id = J.Int(r, "device_id");
            byte[] key = Api.DecodeKey(J.Str(r, "key"));
            Assert.Equal("Kiosk", J.Str(r, "name"));
            using (var api = new Api(srv.Url, id, key))
            {
                var poll = api.Post("engine/poll", new Dictionary<string, object> { ["version"] = "3.0.0" });
                // A fresh device's poll carries dpi 300 in its config.
                Assert.Equal(300, J.Int(J.Obj(poll, "config"), "dpi"));
            }

            // Zlý kľúč a neznáme zariadenie: 401, engine to berie ako „spáruj znova“
            key[0] ^= 1;
            // The first key byte now has one bit flipped, so the signature fails: the result is
            // 401 "auth" with NeedsPairing set.
            using (var api = new Api(srv.Url, id, key))
            {
                var e = Assert.Throws<ApiException>(() => api.Post("engine/poll", null));
                Assert.Equal((401, "auth", true), (e.Status, e.Code, e.NeedsPairing));
            }
            // A device id that was never paired yields the "unknown_device" code.
            using (var api = new Api(srv.Url, id + 100, key))
                Assert.Equal("unknown_device", Assert.Throws<ApiException>(() => api.Post("engine/poll", null)).Code);
        }

        [Fact]
        public void WrongOrUsedCodeFailsWithServerMessage()
        {
            string code = srv.Admin("code");
            // The first pairing uses up the code. Reusing it, an unknown code and an empty string
            // must then all fail with the same 400 and message.
            Api.Pair(srv.Url, code, "A");
            foreach (string c in new[] { code, "ZZZZ-ZZZZ", "" })
            {
                var e = Assert.Throws<ApiException>(() => Api.Pair(srv.Url, c, "B"));
                Assert.Equal((400, "Párovací kód je neplatný alebo už bol použitý."), (e.Status, e.Message));
            }
        }

        [Fact]
        public void SetupStoresTheLocalKeyAndKeepsIt()
        {
            string d = Path.Combine(Path.GetTempPath(), "tlac-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var args = new[] { "setup", "--no-services", "--root", Path.Combine(Cli.Repo, "stubs", "server"), "--php", d + ".php", "--data", d };
            // PHP s hlásením na chybovom výstupe: kľúč sa aj tak uloží
            File.WriteAllText(d + ".php", "#!/bin/sh\necho 'PHP Deprecated: x' >&2\nexec php \"$@\"\n");
            // The wrapper writes a PHP deprecation line to stderr and then execs php. Setup must
            // still succeed and store the key.
            Kiosk.Sh("chmod +x " + d + ".php");
            try
            {
                // Without --port, setup reports port 8807.
                Assert.Equal((0, "Pripravené: http://127.0.0.1:8807\n"), Cli.Run(args));
                string saved = File.ReadAllText(Path.Combine(d, "engine.json"));
                // The key in engine.json must equal the key the server holds for device 1.
                Assert.Equal(ServerKey(d), Key(saved));

                // A second setup on the same folder must leave engine.json byte-for-byte
                // unchanged.
                Assert.Equal(0, Cli.Run(args).Code);
                Assert.Equal(saved, File.ReadAllText(Path.Combine(d, "engine.json")));
                Assert.Equal(ServerKey(d), Key(saved));
            }
            finally { Directory.Delete(d, true); File.Delete(d + ".php"); }
        }

        [Fact]
        public void SetupWithServicesThenUninstallTwice()
        {
            string d = Path.Combine(Path.GetTempPath(), "tlac-sc-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // TLAC_SC_DIR makes service registration write to d/services.
            var sc = new Dictionary<string, string> { ["TLAC_SC_DIR"] = d };
            try
            {
                var r = Cli.Run(sc, "setup", "--root", Path.Combine(Cli.Repo, "stubs", "server"), "--php", "php", "--data", d, "--port", "8808");
                Assert.True(r.Code == 0, r.Out);
                // Each services line is tab-separated; field 0 is the service name and field 2 its
                // command line.
                var services = File.ReadAllLines(Path.Combine(d, "services")).Select(l => l.Split('\t')).ToDictionary(f => f[0]);
                Assert.Equal(new[] { "TlacomatEngine", "TlacomatServer" }, services.Keys.OrderBy(k => k));
                // Only the server service runs server-service, with the chosen port 8808.
                Assert.Contains("\" server-service --port 8808 obj=", services["TlacomatServer"][2]);
                Assert.DoesNotContain("server-service", services["TlacomatEngine"][2]);

                // The second uninstall exits with 1 because no service is left to remove.
                Assert.Equal((0, "Služba TlacomatEngine je odstránená.\n"), Cli.Run(sc, "uninstall", "--data", d));
                Assert.Equal("", File.ReadAllText(Path.Combine(d, "services")));
                Assert.Equal(1, Cli.Run(sc, "uninstall", "--data", d).Code);
            }
            finally { Directory.Delete(d, true); }
        }

        [Fact]
        public void LocalServerServesTheAppUntilStopped()
        {
            int port = ServerFixture.FreePort();
            // These statics affect every later test in the process, so finally restores them to
            // null.
            Config.DataOverride = Path.Combine(Path.GetTempPath(), "tlac-serve-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            LocalServer.RootOverride = Path.Combine(Cli.Repo, "stubs", "server");
            LocalServer.PhpOverride = "php";
            var stop = new ManualResetEvent(false);
            Log.Init(LocalServer.DataDir);   // ako Program.RunServer
            var server = new Thread(new LocalServer(stop, port).Run);
            server.Start();
            try { Assert.Contains("Tlačomat", ServerFixture.WaitFor(LocalServer.Url(port) + "/")); }
            finally
            {
                stop.Set();
                // The server thread must end within 10 s of the stop signal.
                Assert.True(server.Join(10000));
                Directory.Delete(Config.DataOverride, true);
                Config.DataOverride = LocalServer.RootOverride = LocalServer.PhpOverride = null;
            }
            using (var w = new WebClient())   // s ním skončilo aj PHP
                Assert.Throws<WebException>(() => w.DownloadString(LocalServer.Url(port) + "/"));
        }

        // Kľúč v engine.json (DPAPI) a kľúč lokálneho zariadenia na serveri
        static string Key(string engineJson)
        {
            // Decrypts the key through Config.GetKey. A null result becomes an empty array, which
            // gives an empty hex string.
            return Api.Hex(new Config { KeyProtected = J.Str(J.Read(engineJson), "key") }.GetKey() ?? new byte[0]);
        }

        static string ServerKey(string d)
        {
            // Device 1 in d/server/state.json is the local device created by setup.
            var state = J.Read(File.ReadAllText(Path.Combine(d, "server", "state.json")));
            return Api.Hex(Api.DecodeKey(J.Str(J.Obj(J.Obj(state, "devices"), "1"), "key")));
        }
    }
}

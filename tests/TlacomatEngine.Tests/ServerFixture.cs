/*
 * Runs the PHP server from stubs/server with php -S on a free loopback port. TLAC_SERVER_DATA
 * points both the web server and every admin.php call at the same data folder, so admin commands
 * and HTTP requests share state. Stop and Start can cycle the server on the same port and data.
 * Dispose stops it and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TlacomatEngine.Tests
{
    /// Náhrada servera (stubs/server) cez php -S na voľnom porte s vlastným priečinkom dát:
    /// Url na spárovanie, Admin(...) = výstup app/cli/admin.php nad tými istými dátami.
    public sealed class ServerFixture : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "tlac-srv-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Url;
        readonly int port;
        Process php;

        public ServerFixture()
        {
            // The port is picked once, so Url stays valid across Stop and Start.
            port = FreePort();
            Url = "http://127.0.0.1:" + port;
            Start();
        }

        /// Server znova na tom istom porte s tými istými dátami (po Stop).
        public void Start()
        {
            string pub = Path.Combine(Cli.Repo, "stubs", "server", "public");
            // index.php is passed as the router script, so every request goes through it.
            php = Process.Start(Php("-S 127.0.0.1:" + port + " -t " + Q(pub) + " " + Q(Path.Combine(pub, "index.php"))));
            // Both streams are read asynchronously and discarded, so php never blocks on a full
            // pipe.
            php.OutputDataReceived += (s, e) => { };
            php.ErrorDataReceived += (s, e) => { };
            php.BeginOutputReadLine();
            php.BeginErrorReadLine();
            // Blocks until the server answers at its root.
            WaitFor(Url + "/");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so php can
            // bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int free = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return free;
        }

        /// Odpoveď z url, keď server naskočí (najviac ~10 s).
        public static string WaitFor(string url)
        {
            // Up to 100 attempts fail with a 100 ms pause each, about 10 s in total. On the 101st
            // failure the filter is false and the WebException propagates.
            for (int i = 0; ; i++)
            {
                try { using (var w = new WebClient()) return w.DownloadString(url); }
                catch (WebException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public void Stop()
        {
            // Ignores the InvalidOperationException that Kill or WaitForExit throws when the
            // process has already exited.
            try { php.Kill(); php.WaitForExit(5000); } catch (InvalidOperationException) { }
        }

        /// admin.php code | config k=v | job ... | cancel N | offer V | show [N]; vráti jeho výstup (aj chybový).
        public string Admin(params string[] args)
        {
            string script = Path.Combine(Cli.Repo, "stubs", "server", "app", "cli", "admin.php");
            using (var p = Process.Start(Php(Q(script) + " " + string.Join(" ", args.Select(Q)))))
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither pipe
                // can fill and stall php. Stderr text is appended after stdout.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Wraps the argument in double quotes; arguments containing double quotes are not escaped.
        /// </summary>
        static string Q(string s) { return "\"" + s + "\""; }

        ProcessStartInfo Php(string arguments)
        {
            var psi = new ProcessStartInfo("php", arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["TLAC_SERVER_DATA"] = Data;
            return psi;
        }

        public void Dispose()
        {
            Stop();
            // A failed delete raising IOException is ignored.
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}

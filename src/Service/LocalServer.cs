using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace TlacomatEngine
{
    /// Lokálny server Tlačomat: aplikácia v PHP na 127.0.0.1 cez vstavaný webserver PHP (php -S).
    /// Dáta servera sú v Config.DataDir\server, PHP ich dostane v premennej TLAC_SERVER_DATA.
    internal sealed class LocalServer
    {
        /// --root a --php z príkazového riadka.
        public static string RootOverride;
        public static string PhpOverride;

        readonly WaitHandle stop;
        readonly int port;

        public LocalServer(WaitHandle stop, int port)
        {
            this.stop = stop;
            this.port = port;
        }

        static string Beside(params string[] parts)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(parts));
        }

        /// Priečinok aplikácie (v ňom public\index.php a app\cli\).
        public static string Root
        {
            // An override is made absolute against the current directory, whereas the default is
            // resolved beside the executable.
            get { return string.IsNullOrEmpty(RootOverride) ? Beside("server") : Path.GetFullPath(RootOverride); }
        }

        static string Php
        {
            get { return string.IsNullOrEmpty(PhpOverride) ? Beside("php", "php.exe") : PhpOverride; }
        }

        public static string DataDir
        {
            get { return Path.Combine(Config.DataDir, "server"); }
        }

        public static void PrepareData()
        {
            Config.EnsureDataDir();
            Directory.CreateDirectory(DataDir);
            // Služba TlacomatServer beží ako LocalService: priečinok dát, ktorý Config zamkol pre správcov, jej treba sprístupniť
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            var ds = Directory.GetAccessControl(DataDir);
            // The inheritance flags give Modify to files and subfolders created later under the
            // folder as well.
            ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null), FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(DataDir, ds);
        }

        public static string Url(int port)
        {
            return "http://127.0.0.1:" + port;
        }

        static ProcessStartInfo Start(string arguments)
        {
            var psi = new ProcessStartInfo(Php, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Setting the variable here changes only the child's environment block, not this
            // process.
            psi.EnvironmentVariables["TLAC_SERVER_DATA"] = DataDir;
            return psi;
        }

        /// Spustí PHP s parametrami (skript z app\cli) a počká; output = čo vypísalo (chybový výstup len pri neúspechu).
        public static int RunCli(string arguments, out string output)
        {
            Process started;
            // Only a Win32Exception, which is raised when the binary cannot be found or started,
            // is turned into a message naming the PHP path.
            try { started = Process.Start(Start(arguments)); }
            catch (Win32Exception) { throw new InvalidOperationException("PHP sa nedá spustiť: " + Php + " (iné PHP zadaj cez --php)."); }
            using (Process p = started)
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end. Without this, a child that fills one pipe could block while this side waits
                // on the other.
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Error output is appended only on a non-zero exit; on exit code 0 it is read but
                // discarded.
                if (p.ExitCode != 0) output += err.Result;
                return p.ExitCode;
            }
        }

        /// Výpis PHP do denníka, bez riadkov o otvorení a zatvorení každého spojenia.
        static void Print(string line)
        {
            // Null arrives when a stream closes and is skipped, as are the per-connection lines
            // printed by the built-in server.
            if (!string.IsNullOrEmpty(line) && !line.EndsWith(" Accepted") && !line.EndsWith(" Closing"))
                Log.Info("php: " + line);
        }

        /// Drží webserver v behu, kým nepríde stop: keď PHP skončí, o chvíľu ho spustí znova.
        public void Run()
        {
            string pub = Path.Combine(Root, "public");
            // The arguments are -S with the address, -t with the public folder as document root,
            // and index.php as the router script; paths are quoted so spaces survive.
            string args = "-S 127.0.0.1:" + port + " -t \"" + pub + "\" \"" + Path.Combine(pub, "index.php") + "\"";
            Log.Info("lokálny server " + Url(port) + " z " + Root);
            while (true)
            {
                using (var exited = new ManualResetEvent(false))
                using (var p = new Process { StartInfo = Start(args), EnableRaisingEvents = true })
                {
                    p.OutputDataReceived += (s, e) => Print(e.Data);
                    p.ErrorDataReceived += (s, e) => Print(e.Data);
                    // Exited can fire after the using block has disposed the event, so the
                    // disposal exception is swallowed.
                    p.Exited += (s, e) => { try { exited.Set(); } catch (ObjectDisposedException) { } };
                    bool started = false;
                    try
                    {
                        started = p.Start();
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();
                    }
                    catch (Exception e)
                    {
                        Log.Error("PHP sa nedá spustiť (" + Php + "): " + e.Message);
                    }

                    // If PHP started, the wait returns 0 for stop and 1 for exit. If it did not
                    // start, stop is only polled without blocking, and an unsignalled stop leads
                    // to the 3 s pause and another attempt.
                    if (started ? WaitHandle.WaitAny(new[] { stop, exited }) == 0 : stop.WaitOne(0))
                    {
                        if (started)
                        {
                            try { p.Kill(); } catch (InvalidOperationException) { } // už skončilo
                            p.WaitForExit(5000);
                        }
                        Log.Info("lokálny server zastavený");
                        return;
                    }
                    if (started) Log.Warn("PHP skončilo (kód " + p.ExitCode + "), znova o 3 s");
                }
                // A stop that arrives during the pause ends the loop at once instead of starting
                // PHP again.
                if (stop.WaitOne(3000)) return;
            }
        }
    }
}

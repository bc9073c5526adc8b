/*
 * Downloads, verifies and installs a newer engine release. Start accepts only a strictly newer
 * a.b.c version, once per version per process, and runs a background thread. That thread calls
 * Fetch, waits until idle() returns true, then runs msiexec silently, reporting downloading,
 * installing or failed through the report callback. Fetch first reads the published .sha256, then
 * streams the installer into a .part file while hashing it, and renames it to .msi only when the
 * hashes match. Cleanup deletes the whole update folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace TlacomatEngine
{
    /// Aktualizácia enginu: stiahnuť inštalátor z vydaní na GitHube, overiť SHA-256, nainštalovať, keď nič nebeží.
    internal static class Updater
    {
        const string Releases = "https://github.com/tlacomat/engine/releases/download/";
        /// <summary>
        /// Versions already started in this process, guarded by locking on the set itself.
        /// </summary>
        static readonly HashSet<string> started = new HashSet<string>();

        /// Adresa vydaní; premenná TLAC_UPDATE_URL ju nahradí (napr. priečinok na 127.0.0.1).
        static string BaseUrl
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("TLAC_UPDATE_URL");
                // Trailing slashes are trimmed and exactly one is appended, so an override written
                // with or without one ends the same way.
                return string.IsNullOrEmpty(env) ? Releases : env.TrimEnd('/') + "/";
            }
        }

        static string Dir { get { return Path.Combine(Config.DataDir, "update"); } }

        /// Pravdivé len pre verziu tvaru a.b.c vyššiu ako táto.
        public static bool IsNewer(string version)
        {
            Version v;
            return version != null && Regex.IsMatch(version, @"^\d+\.\d+\.\d+$") &&
                Version.TryParse(version, out v) && v > new Version(Config.Version);
        }

        /// Stiahne inštalátor a jeho .sha256 do priečinka update, overí ho a vráti cestu k nemu.
        public static string Fetch(string version)
        {
            Directory.CreateDirectory(Dir);
            string name = "TlacomatEngine-" + version + ".msi";
            // For version 1.4.0 this gives BaseUrl + v1.4.0/TlacomatEngine-1.4.0.msi, with the
            // checksum at the same URL plus .sha256.
            string url = BaseUrl + "v" + version + "/" + name;
            string msi = Path.Combine(Dir, name);
            string part = msi + ".part";

            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, UseProxy = true }))
            {
                http.Timeout = TimeSpan.FromMinutes(10);
                http.DefaultRequestHeaders.Add("User-Agent", "TlacomatEngine/" + Config.Version);

                string want;
                // Only the first whitespace-separated token is kept, so a line holding the hash
                // followed by a file name also works.
                using (var resp = Get(http, url + ".sha256"))
                    want = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim().Split(' ', '\t', '\r', '\n')[0];
                // This check runs before any installer byte is downloaded.
                if (!Regex.IsMatch(want, "^[0-9a-fA-F]{64}$"))
                    throw new InvalidDataException("Súbor " + name + ".sha256 neobsahuje platný SHA-256.");

                try
                {
                    string got;
                    using (var resp = Get(http, url))
                    using (Stream src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream dst = File.Create(part))
                    using (SHA256 h = SHA256.Create())
                    {
                        // Hashing and writing in one loop means the download is read from the
                        // network only once.
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            h.TransformBlock(buf, 0, n, null, 0);
                            dst.Write(buf, 0, n);
                        }
                        // An empty final block closes the hash after all the TransformBlock calls.
                        h.TransformFinalBlock(buf, 0, 0);
                        got = Api.Hex(h.Hash);
                    }
                    // Compared ignoring case, so upper- and lower-case hex digits both match.
                    if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Inštalátor " + name + " nesedí so svojím SHA-256, zahodený.");
                    // File.Move does not overwrite, so an earlier installer of the same name is
                    // deleted first.
                    if (File.Exists(msi)) File.Delete(msi);
                    File.Move(part, msi);
                }
                finally
                {
                    // On any failure, including a hash mismatch, the partial download is removed;
                    // after a successful Move the .part file no longer exists.
                    if (File.Exists(part)) File.Delete(part);
                }
            }
            return msi;
        }

        static HttpResponseMessage Get(HttpClient http, string url)
        {
            // ResponseHeadersRead returns once the headers arrive, so the installer body is
            // streamed rather than buffered whole; a failed response is disposed before throwing.
            var resp = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            if (resp.IsSuccessStatusCode) return resp;
            resp.Dispose();
            throw new HttpRequestException("Aktualizácia " + url + " sa nedá stiahnuť (HTTP " + (int)resp.StatusCode + ").");
        }

        /// Raz za beh pre každú verziu, na vlastnom vlákne: stiahnuť, počkať na nečinnosť, spustiť msiexec.
        public static void Start(string version, Action<string, string> report, Func<bool> idle, WaitHandle stop)
        {
            // Checked before touching the set, so an older or malformed version is never recorded.
            if (!IsNewer(version)) return;
            // Add returns false for a version already started, so a version gets at most one
            // thread per process, even if that attempt failed.
            lock (started)
                if (!started.Add(version)) return;

            new Thread(() =>
            {
                try
                {
                    Log.Info("aktualizácia " + version + ": sťahujem");
                    report("downloading", "");
                    string msi = Fetch(version);
                    // Polls idle every 2 seconds; a signalled stop ends the thread quietly,
                    // leaving the msi for Cleanup.
                    while (!idle())
                        if (stop.WaitOne(2000)) return;
                    // When idle() was already true on the first test the loop never waited, so a
                    // stop signalled beforehand is caught here.
                    if (stop.WaitOne(0)) return;

                    Log.Info("aktualizácia " + version + ": inštalujem " + msi);
                    report("installing", "");
                    var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                        "/i \"" + msi + "\" /qn /norestart") { UseShellExecute = false, CreateNoWindow = true };
                    using (Process p = Process.Start(psi))
                    {
                        // Úspešná inštalácia službu zvyčajne zastaví a nahradí; hlásime len neúspech.
                        p.WaitForExit();
                        // 3010 is msiexec's success-but-restart-required code, so only other
                        // nonzero codes count as failure.
                        if (p.ExitCode != 0 && p.ExitCode != 3010)
                            throw new Exception("msiexec skončil s kódom " + p.ExitCode + ".");
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("aktualizácia " + version + " zlyhala: " + e.Message);
                    // Download, hash and msiexec failures all end here; the version stays in
                    // started, so it is not retried during this run.
                    report("failed", e.Message);
                }
            }) { IsBackground = true, Name = "update" }.Start();
        }

        /// Zmaže, čo po dokončenej alebo prerušenej aktualizácii zostalo v priečinku update.
        public static void Cleanup()
        {
            // Deletes the folder and everything in it; a failure is only logged.
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
            catch (Exception e) { Log.Warn("priečinok aktualizácie sa nedá zmazať: " + e.Message); }
        }
    }
}

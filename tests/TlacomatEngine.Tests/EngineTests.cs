/*
 * Pairs a real Engine with the PHP server from stubs/server and runs it on a background thread,
 * the way the console mode does. The tests then drive that server through admin.php commands
 * (config, job, cancel, offer, show) and poll show output until a job leaves the "queued" state.
 * Config.DataOverride is static, so only one Kiosk can be live at a time, and Dispose clears it.
 * EngineTests share a single RunningKiosk, so server config set by one fact stays in place for the
 * next. EngineRestartTests builds its own Kiosk and starts the engine only after it has seeded the
 * journal and stopped the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TlacomatEngine.Tests
{
    /// Engine spárovaný s náhradou servera, spustený ako v Program.RunConsole.
    public class Kiosk : IDisposable
    {
        public readonly ServerFixture Server = new ServerFixture();
        /// <summary>
        /// Each kiosk gets its own temp folder, named from the first 8 hex digits of a new GUID.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "tlac-eng-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        Thread thread;

        public Kiosk()
        {
            Server.Admin("config", "poll_ms=1000");
            // Pairs through the CLI using a fresh code from admin.php and stores engine data under
            // Data. A non-zero exit fails the fixture, with the CLI output as the message.
            var r = Cli.Run("pair", Server.Url, Server.Admin("code"), "--data", Data);
            Assert.True(r.Code == 0, r.Out);
            // Set after pairing so that Config.Load, Journal and Log in this process resolve to
            // the same folder the CLI just wrote.
            Config.DataOverride = Data;
        }

        /// <summary>
        /// Kept out of the constructor so a test can prepare the journal or stop the server before
        /// the engine begins polling. Log.Init must run before the engine thread starts.
        /// </summary>
        public void Start()
        {
            Log.Init(Data);
            // The engine runs until the shared stop event is set in Dispose.
            thread = new Thread(() => new Engine(stop).Run());
            thread.Start();
        }

        /// <summary>
        /// Without a job id, show returns the whole server state; with an id, it returns that job's
        /// record, parsed from JSON.
        /// </summary>
        public Dictionary<string, object> Show(object job = null) => J.Read(Server.Admin(job == null ? new[] { "show" } : new[] { "show", job.ToString() }));

        /// <summary>
        /// Reads once, then re-reads every 300 ms until done holds or the deadline passes; 60 s
        /// gives about 200 reads. The final assert puts the last snapshot, as JSON, into the
        /// failure message.
        /// </summary>
        public Dictionary<string, object> Wait(Func<Dictionary<string, object>> read, Func<Dictionary<string, object>, bool> done, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            var d = read();
            while (!done(d) && DateTime.UtcNow < end) { Thread.Sleep(300); d = read(); }
            Assert.True(done(d), J.Write(d));
            return d;
        }

        /// <summary>
        /// Any state other than "queued" counts as ended, including success states such as
        /// "scanned".
        /// </summary>
        public Dictionary<string, object> Ended(string job) => Wait(() => Show(job), d => J.Str(d, "state") != "queued");

        /// <summary>
        /// Each page is 827×1169 px, which is A4 at the 100 dpi passed to Write (8.27×11.69 in). It
        /// is white with a black 400×600 block in the top-left corner.
        /// </summary>
        public static void MakePdf(string path, int pages)
        {
            var list = new List<JpegPage>();
            for (int i = 0; i < pages; i++)
                using (var b = new Bitmap(827, 1169))
                using (var g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 0, 0, 400, 600);
                    list.Add(PdfWriter.Encode(b, false));
                }
            PdfWriter.Write(path, list, 100);
        }

        public static string Sh(string cmd)
        {
            // The command is wrapped in double quotes for sh -c, so cmd itself must not contain
            // double quotes.
            using (var p = Process.Start(new ProcessStartInfo("sh", "-c \"" + cmd + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Stdout is drained before WaitForExit so the child cannot stall on a full pipe.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        /// <summary>
        /// The stop event is set and the engine thread joined before the data override is cleared
        /// and the server removed. thread is null when Start was never called.
        /// </summary>
        public void Dispose()
        {
            stop.Set();
            thread?.Join();
            Config.DataOverride = null;
            Server.Dispose();
        }
    }

    /// <summary>
    /// Adds a 2-page dva.pdf, a pics folder with two PNGs for scanning, and a printed folder for
    /// print-to-file. It saves these paths into the engine config before starting the engine, so
    /// the engine reads them on launch.
    /// </summary>
    public sealed class RunningKiosk : Kiosk
    {
        public readonly string Pdf, Pics, Printed;

        public RunningKiosk()
        {
            Pdf = Path.Combine(Data, "dva.pdf"); Pics = Path.Combine(Data, "pics"); Printed = Path.Combine(Data, "printed");
            MakePdf(Pdf, 2);
            Directory.CreateDirectory(Pics);
            MakePdf(Path.Combine(Data, "x.pdf"), 1);
            // Both 1.png and 2.png are renders of page 0 of the one-page x.pdf.
            using (var pages = Docs.Open(Path.Combine(Data, "x.pdf"), "pdf"))
                for (int i = 1; i <= 2; i++)
                    using (var b = pages.Render(0, 827, 1169)) b.Save(Path.Combine(Pics, i + ".png"));
            var c = Config.Load();
            c.ScanFromDir = Pics;
            c.PrintToFileDir = Printed;
            c.Save();
            Start();
        }
    }

    /// <summary>
    /// All facts share one RunningKiosk and one server, so each fact sets the config keys it
    /// depends on.
    /// </summary>
    public class EngineTests : IClassFixture<RunningKiosk>
    {
        readonly RunningKiosk k;
        public EngineTests(RunningKiosk k) { this.k = k; }

        /// <summary>
        /// admin.php job prints the new job id, which the tests use as text and parse with
        /// int.Parse where they need a number.
        /// </summary>
        string Job(params string[] args) => k.Server.Admin(new[] { "job" }.Concat(args).ToArray());

        [Fact]
        public void AnalyzeTaskReportsPagesAndThumbnails()
        {
            // thumbs=1 limits the result to one thumbnail even though the PDF has two pages.
            k.Server.Admin("config", "max_pages=300", "thumbs=1");
            var a = J.Obj(k.Ended(Job("analyze", k.Pdf)), "analysis");
            Assert.Equal(2, J.Int(a, "pages"));
            Assert.Single(J.Arr(a, "thumbs"));
        }

        [Fact]
        public void AnalyzeFailuresCarryTheirReason()
        {
            // With max_pages=1, the 2-page PDF fails as too_many_pages, and the text file fails as
            // unsupported.
            k.Server.Admin("config", "max_pages=1");
            string notes = Path.Combine(k.Data, "notes.txt");
            File.WriteAllText(notes, "ahoj");
            string many = Job("analyze", k.Pdf), txt = Job("analyze", notes);
            Assert.Equal("too_many_pages", J.Str(J.Obj(k.Ended(many), "fail"), "reason"));
            Assert.Equal("unsupported", J.Str(J.Obj(k.Ended(txt), "fail"), "reason"));
        }

        [Fact]
        public void SwappedFileFailsAndQueuedJobIsCancelled()
        {
            k.Server.Admin("config", "max_pages=300");
            string bad = Job("analyze", k.Pdf), next = Job("analyze", k.Pdf);
            // The server keeps uploads as files/<id>.pdf. Overwriting it with zeros of the same
            // length keeps the size but changes the content.
            string stored = Path.Combine(k.Server.Data, "files", bad + ".pdf");
            File.WriteAllBytes(stored, new byte[new FileInfo(stored).Length]);
            // Kým sa zlý súbor sťahuje znova, druhá úloha čaká v rade a server ju zruší.
            k.Wait(() => k.Show(), s => J.Ints(J.Obj(J.Obj(J.Obj(s, "devices"), "1"), "status"), "busy").Contains(int.Parse(next)));
            // Cancels only once the second job appears in device 1's busy list, so the cancel
            // reaches a job the engine has already taken.
            k.Server.Admin("cancel", next);
            Assert.Equal("cancelled", J.Str(J.Obj(k.Ended(next), "fail"), "reason"));
            Assert.Equal("internal", J.Str(J.Obj(k.Ended(bad), "fail"), "reason"));
        }

        [Fact]
        public void PrintTaskSpoolsAndReportsDone()
        {
            k.Server.Admin("config", "printer=tlacotest", "guard=0");
            string job = Job("print", k.Pdf, "pages=1-2", "copies=2");
            var d = k.Ended(job);
            // 2 pages × 2 copies = 4 printed pages.
            Assert.Equal(4, J.Int(J.Obj(d, "done"), "pages_printed"));
            // Print-to-file writes <doc>.pdf into the Printed folder.
            Assert.True(File.Exists(Path.Combine(k.Printed, J.Str(d, "doc") + ".pdf")));
            // A print reported as done leaves nothing in the local journal.
            Assert.Empty(Journal.Load());

            k.Server.Admin("config", "printer=chyba");
            // Switching to a printer name that is not installed makes the next print fail as
            // printer_missing.
            Assert.Equal("printer_missing", J.Str(J.Obj(k.Ended(Job("print", k.Pdf)), "fail"), "reason"));
        }

        [Fact]
        public void ScanTaskUploadsAndAppends()
        {
            // Scans from the pics folder, which holds 1.png and 2.png at this point.
            string first = Job("scan", "feeder=1");
            Assert.Equal("scanned", J.Str(k.Ended(first), "state"));
            string more = Job("scan", "append=" + first);
            string pdf = J.Str(J.Obj(k.Ended(more), "result"), "path");
            // The appended result must hold 3 pages in total.
            using (var pages = Docs.Open(pdf, "pdf")) Assert.Equal(3, pages.Count);

            // Zrušený počas skenu (10 strán z podávača) sa neodošle ako hotový.
            for (int i = 3; i <= 10; i++) File.Copy(Path.Combine(k.Pics, "1.png"), Path.Combine(k.Pics, i + ".png"));
            // The extra images are removed in finally so later scans see only the two originals.
            try
            {
                string gone = Job("scan", "feeder=1");
                // Waits for the first progress entry so the cancel lands mid-scan.
                k.Wait(() => k.Show(gone), d => J.Arr(d, "progress").Any());
                k.Server.Admin("cancel", gone);
                Assert.Equal("cancelled", J.Str(J.Obj(k.Ended(gone), "fail"), "reason"));
            }
            finally { for (int i = 3; i <= 10; i++) File.Delete(Path.Combine(k.Pics, i + ".png")); }
        }

        [Fact]
        public void GuardDeletesForeignJobsAndReportsThem()
        {
            // With the queue disabled, the foreign job stays queued long enough for the guard to
            // find it.
            Kiosk.Sh("cupsdisable tlacotest");
            try
            {
                k.Server.Admin("config", "printer=tlacotest", "guard=1");
                // A job titled Cudzia, submitted outside the engine, is what the guard must remove
                // and report.
                Kiosk.Sh("lp -d tlacotest -t Cudzia /etc/hostname");
                var s = k.Wait(() => k.Show(), d => J.Arr(d, "guard").Any());
                Assert.Equal("Cudzia", J.Str((Dictionary<string, object>)J.Arr(s, "guard").First(), "document"));
                // lpstat prints nothing once the queue is empty.
                Assert.Equal("", Kiosk.Sh("lpstat -o tlacotest"));
            }
            finally
            {
                // Resets the shared server config and re-enables the queue even when an assert
                // failed.
                k.Server.Admin("config", "guard=0");
                Kiosk.Sh("cupsenable tlacotest");
            }
        }

        [Fact]
        public void OfferedUpdateIsFetchedAndInstalled()
        {
            // Builds a release folder laid out as rel/v3.1.0/TlacomatEngine-3.1.0.msi, with a
            // sha256sum checksum file next to it.
            string rel = Path.Combine(k.Data, "rel"), log = Path.Combine(k.Data, "msiexec.log");
            Directory.CreateDirectory(Path.Combine(rel, "v3.1.0"));
            File.WriteAllText(Path.Combine(rel, "v3.1.0", "TlacomatEngine-3.1.0.msi"), "msi");
            Kiosk.Sh("cd " + rel + "/v3.1.0 && sha256sum TlacomatEngine-3.1.0.msi > TlacomatEngine-3.1.0.msi.sha256");
            // php -S serves rel as a static site on a free loopback port.
            int port = ServerFixture.FreePort();
            using (var http = Process.Start(new ProcessStartInfo("php", "-S 127.0.0.1:" + port + " -t " + rel) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
            {
                // The environment is process-wide, so the engine thread running in this process
                // sees the update URL, the log path and the PATH change.
                Environment.SetEnvironmentVariable("TLAC_UPDATE_URL", "http://127.0.0.1:" + port);
                Environment.SetEnvironmentVariable("TLAC_MSIEXEC_LOG", log);
                // stubs/bin goes first on PATH so its msiexec runs and writes its arguments to
                // TLAC_MSIEXEC_LOG.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(Cli.Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
                k.Server.Admin("offer", "3.1.0");
                // The first two update reports must be downloading, then installing, in that
                // order.
                var s = k.Wait(() => k.Show(), d => J.Arr(d, "updates").Count() >= 2);
                Assert.Equal(new[] { "downloading", "installing" }, J.Arr(s, "updates").Select(u => J.Str((Dictionary<string, object>)u, "state")).Take(2));
                http.Kill();
            }
            // Installation may finish after the HTTP server is killed, so the log file is polled
            // until it contains "/i".
            k.Wait(() => new Dictionary<string, object> { ["log"] = File.Exists(log) ? File.ReadAllText(log) : "" }, d => J.Str(d, "log").Contains("/i"));
            Assert.Contains("TlacomatEngine-3.1.0.msi /qn /norestart", File.ReadAllText(log));
        }
    }

    /// <summary>
    /// Uses its own Kiosk rather than the shared one, because it stops and restarts the server.
    /// </summary>
    public class EngineRestartTests
    {
        [Fact]
        public void JournaledPrintsAreReportedWhenTheServerIsBack()
        {
            using (var k = new Kiosk())
            {
                string pdf = Path.Combine(k.Data, "a.pdf");
                Kiosk.MakePdf(pdf, 1);
                string sent = k.Server.Admin("job", "print", pdf), lost = k.Server.Admin("job", "print", pdf);
                // sent is journaled as submitted with 3 pages, so it must be reported as done with
                // 3 pages printed. lost was never submitted, so it must be reported as failed with
                // reason "lost".
                Journal.Put(new JournalEntry { Id = int.Parse(sent), Doc = J.Str(k.Show(sent), "doc"), Printer = "tlacotest", Submitted = true, Pages = 3 });
                Journal.Put(new JournalEntry { Id = int.Parse(lost), Doc = J.Str(k.Show(lost), "doc"), Printer = "tlacotest" });
                // The server is down when the engine starts, so the first reports cannot be
                // delivered.
                k.Server.Stop();
                k.Start();
                Thread.Sleep(3000);   // hlásenia čakajú vo výstupnej schránke
                // Restarts on the same port with the same data, so the engine reaches it at the
                // paired URL.
                k.Server.Start();
                Assert.Equal(3, J.Int(J.Obj(k.Ended(sent), "done"), "pages_printed"));
                Assert.Equal("lost", J.Str(J.Obj(k.Ended(lost), "fail"), "reason"));
                // Both entries leave the journal once the server has accepted their reports.
                Assert.Empty(Journal.Load());
            }
        }
    }
}

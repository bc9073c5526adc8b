/*
 * Runs a device-side service that polls a server in a loop, turns the returned tasks into analyze,
 * print and scan work, and reports the outcomes back. Run posts a status body on each poll. Handle
 * parses the returned tasks into three blocking queues, and each queue is drained by its own
 * background thread. A fourth thread deletes foreign print-queue entries while guarding is
 * enabled. Shared dictionaries keyed by job number track jobs in progress, cancelled jobs and the
 * last progress sent, and a job leaves them when its final report is delivered or rejected, or
 * when a scan upload ends. Undeliverable reports wait in an outbox that is flushed before each
 * poll. A print journal lets Recover, called before the workers start, resume watching jobs or
 * report their outcome after a restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace TlacomatEngine
{
    /// Hlavné vlákno: vytrvalá slučka spojenia so serverom, vykonávanie úloh, stráž fronty.
    internal sealed class Engine
    {
        /// <summary>
        /// Spool document names must be "Tlac-", digits, "-", then 4 to 40 lowercase letters or
        /// digits. ParseTask also requires the digits to equal the job number, so a queue entry can
        /// be matched to its job by name alone. For job 42, "Tlac-42-ab12" passes and "Tlac-7-ab12"
        /// is rejected.
        /// </summary>
        static readonly Regex DocName = new Regex("^Tlac-[0-9]+-[a-z0-9]{4,40}$");
        /// <summary>
        /// Watch deletes and fails a queued print job after this many minutes with no change in its
        /// status mask, pages printed or status text.
        /// </summary>
        const int StuckMinutes = 10;

        /// <summary>
        /// Once this handle is signalled, Stopping is true and every Sleep returns true at once;
        /// every loop here exits that way.
        /// </summary>
        readonly WaitHandle stop;
        /// <summary>
        /// Cancelled only at the end of Run, where it ends the consuming enumerations so the three
        /// worker threads leave their foreach loops.
        /// </summary>
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Handle routes analyze tasks here, scan tasks to scanQ, and print tasks to printQ;
        /// Recover also puts "watch" tasks in printQ. Each queue has one consumer thread, so tasks
        /// of one kind run one at a time in arrival order.
        /// </summary>
        readonly BlockingCollection<EngineTask> analyzeQ = new BlockingCollection<EngineTask>();
        readonly BlockingCollection<EngineTask> printQ = new BlockingCollection<EngineTask>();
        readonly BlockingCollection<EngineTask> scanQ = new BlockingCollection<EngineTask>();
        /// job → co sa s ním deje ("analyze" / "print" / "scan" / "watch").
        readonly ConcurrentDictionary<int, string> busy = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Jobs the server asked to cancel. Only jobs already in busy are added, and workers check
        /// this between steps instead of being interrupted.
        /// </summary>
        readonly ConcurrentDictionary<int, bool> cancelled = new ConcurrentDictionary<int, bool>();
        /// <summary>
        /// Per job, the last "stage|detail" signature passed to Progress and when it was recorded;
        /// Progress uses it for throttling.
        /// </summary>
        readonly ConcurrentDictionary<int, Tuple<string, DateTime>> lastProgress = new ConcurrentDictionary<int, Tuple<string, DateTime>>();
        /// Hlásenia na doručenie neskôr (sieťový výpadok) — pri ďalšom živom stretnutí s serverom.
        readonly List<Report> outbox = new List<Report>();
        /// Zmazané cudzie úlohy zo stráženia, čakajúce na odoslanie serveru.
        readonly List<Dictionary<string, object>> guardRemoved = new List<Dictionary<string, object>>();
        /// <summary>
        /// Null while unpaired, when the key cannot be decrypted, or when the server address is
        /// rejected. Readers copy it to a local first because ReloadConfig can replace and dispose
        /// it from the main thread at any time.
        /// </summary>
        volatile Api api;
        /// <summary>
        /// These settings come from the server config in Handle and are volatile so worker threads
        /// see the latest value without locking.
        /// </summary>
        volatile bool guard;
        Config cfg = new Config();
        /// <summary>
        /// Modification time of engine.json at the last load. SleepOrReload compares against it to
        /// notice edits, and ReloadConfig updates it.
        /// </summary>
        DateTime cfgMtime = DateTime.MinValue;
        volatile string printer = "";
        volatile int dpi = 300;
        volatile int maxPages = 300;
        volatile int thumbs = 24;
        Dictionary<string, object> convertersCache;
        List<string> printersCache = new List<string>();
        /// <summary>
        /// All start at MinValue, so the first poll fetches printers and converters and the first
        /// loop pass sweeps the cache.
        /// </summary>
        DateTime printersAt = DateTime.MinValue, convertersAt = DateTime.MinValue, sweptAt = DateTime.MinValue;
        /// <summary>
        /// Last newer server version already logged, so the warning appears once per version and
        /// not on every poll.
        /// </summary>
        string versionNoted = "";

        public Engine(WaitHandle stop) { this.stop = stop; }

        bool Stopping { get { return stop.WaitOne(0); } }
        /// <summary>
        /// Waits up to ms milliseconds and returns true if the stop handle was signalled, meaning
        /// the caller should give up.
        /// </summary>
        bool Sleep(int ms) { return stop.WaitOne(ms); }

        /// <summary>
        /// Recover runs before the workers start. Its watch tasks are therefore already queued, and
        /// its jobs are already in busy, before the first poll could hand them out again.
        /// </summary>
        public void Run()
        {
            Log.Info("Tlacomat Engine " + Config.Version + " štartuje (dáta " + Config.DataDir + ")");
            try { Config.EnsureDataDir(); }
            catch (Exception e) { Log.Warn("priečinok s dátami sa nedá zabezpečiť: " + e.Message); }
            // Unlike EnsureDataDir above, a failure here is not caught and ends Run.
            Directory.CreateDirectory(Config.CacheDir);
            // Passing true loads the config even when the file time equals the stored MinValue.
            ReloadConfig(true);
            Recover();
            Updater.Cleanup();

            // The scan worker must stay at index 3 because the next line sets its apartment state
            // by position.
            var workers = new[]
            {
                new Thread(AnalyzeWorker) { IsBackground = true, Name = "analyze" },
                new Thread(PrintWorker) { IsBackground = true, Name = "print" },
                new Thread(GuardLoop) { IsBackground = true, Name = "guard" },
                new Thread(ScanWorker) { IsBackground = true, Name = "scan" },
            };
            workers[3].SetApartmentState(ApartmentState.STA); // WIA skener
            foreach (var w in workers) w.Start();

            // Backoff in seconds for offline errors: 2, 4, 8, 16, then capped at 30, and reset to
            // 0 after a successful poll. The fifth consecutive failure gives min(30, 32) = 30 s.
            int fail = 0;
            // Keeps the pairing error to one log line until a poll succeeds again.
            bool notPaired = false;
            while (!Stopping)
            {
                // Reloads only when engine.json changed. A reload can replace api or leave it
                // null, so api is checked afterwards.
                ReloadConfig(false);
                // SleepOrReload returns true only on stop. While unpaired, the loop therefore
                // retries every 5 s, or sooner if the file changes.
                if (api == null)
                {
                    if (!SleepOrReload(5000)) continue; // čakáme na párovanie
                    break;
                }
                // Pending reports go out before the poll, so the busy entries they release are
                // already gone from the status body sent next.
                FlushOutbox();
                int pollMs;
                try
                {
                    var r = api.Post("engine/poll", PollBody());
                    Handle(r);
                    if (fail > 0) Log.Info("spojenie so serverom obnovené");
                    fail = 0; notPaired = false;
                    // The server's poll interval is clamped to 1..60 s; 500 becomes 1000 and
                    // 120000 becomes 60000.
                    pollMs = Math.Max(1000, Math.Min(60000, J.Int(r, "poll_ms", 3000)));
                }
                catch (ApiException e) when (e.NeedsPairing)
                {
                    if (!notPaired) Log.Error("server toto zariadenie nepozná (" + e.Code + "): treba ho znova spárovať (TlacomatEngine.exe pair <url> <kód>)");
                    // An unknown device only rechecks once a minute.
                    notPaired = true; pollMs = 60000;
                }
                catch (ApiException e) when (e.Offline)
                {
                    fail = fail == 0 ? 2 : Math.Min(30, fail * 2);
                    // The offline message is logged only on the first failure of a streak, when
                    // fail has just become 2.
                    if (fail == 2) Log.Warn(e.Message);
                    pollMs = fail * 1000;
                }
                catch (ApiException e)
                {
                    Log.Warn("server odpovedal chybou " + e.Status + " " + e.Code + ": " + e.Message);
                    // Other server errors and unexpected local exceptions wait a flat 10 s.
                    pollMs = 10000;
                }
                catch (Exception e)
                {
                    Log.Error("chyba v slučke: " + e.Message);
                    pollMs = 10000;
                }
                // The cache is swept at most every 10 minutes, on the main thread, after the poll.
                if ((DateTime.UtcNow - sweptAt).TotalMinutes >= 10) SweepCache();
                // A false return means either the time elapsed or engine.json changed; both
                // continue to the next pass, which reloads as needed.
                if (SleepOrReload(pollMs)) break;
            }

            Log.Info("Tlacomat Engine sa zastavuje");
            // Cancelling wakes workers blocked on empty queues. Each worker then gets up to 10 s;
            // they are background threads, so a worker still busy cannot keep the process alive.
            cts.Cancel();
            foreach (var w in workers) w.Join(TimeSpan.FromSeconds(10));
        }

        /// Čaká poll_ms, ale sleduje aj zmenu engine.json (párovanie/premiestnenie) — vtedy vráti false a slučka sa hneď prepojí; true = služba končí.
        bool SleepOrReload(int ms)
        {
            // Sleeps in slices of at most 2 s, so a config edit is noticed within about 2 s.
            // Math.Max keeps a slice of at least 1 ms when the remainder rounds to 0. For ms =
            // 5000 the slices are 2000, 2000 and 1000.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                int slice = (int)Math.Min(2000, Math.Max(1, (end - DateTime.UtcNow).TotalMilliseconds));
                if (Sleep(slice)) return true; // služba končí
                // Only compares the time; cfgMtime is updated by ReloadConfig on the next loop
                // pass.
                if (Config.FileMtime() != cfgMtime) return false;
            }
            return false;
        }

        void ReloadConfig(bool first)
        {
            var mt = Config.FileMtime();
            // Non-first calls skip the reload when the file time is unchanged.
            if (!first && mt == cfgMtime) return;
            cfgMtime = mt;
            try { cfg = Config.Load(); }
            catch (Exception e) { Log.Error("engine.json sa nedá prečítať: " + e.Message); cfg = new Config(); }
            // api is cleared before the old client is disposed, so later reads on other threads
            // find no client. It stays null if any step below fails.
            var old = api; api = null; old?.Dispose();

            Scanner.FromDir = cfg.ScanFromDir ?? "";
            if (Scanner.FromDir != "") Log.Warn("skener: testovací priečinok " + Scanner.FromDir);
            // Forces RefreshScanner to look again on the next poll, since the scan source may have
            // changed.
            scannerAt = DateTime.MinValue;

            if (!cfg.IsPaired)
            {
                Log.Warn("engine nie je spárovaný: TlacomatEngine.exe pair <adresa servera> <párovací kód>");
                return;
            }
            var key = cfg.GetKey();
            // GetKey returns null when decryption fails; api then stays null and Run waits for a
            // config change.
            if (key == null) { Log.Error("kľúč zariadenia sa nedá dešifrovať (iný počítač?): spáruj engine znova"); return; }
            // The Api constructor can throw for an unusable server address; that is logged and api
            // stays null.
            try { api = new Api(cfg.Server, cfg.DeviceId, key); Log.Info("spárovaný ako zariadenie #" + cfg.DeviceId + " so serverom " + Config.CheckServerUrl(cfg.Server)); }
            catch (Exception e) { Log.Error("adresa servera v engine.json: " + e.Message); }
        }

        Dictionary<string, object> PollBody()
        {
            // The printer list is refreshed at most once a minute and converters every 10 minutes;
            // between refreshes the cached values are resent.
            if ((DateTime.UtcNow - printersAt).TotalSeconds > 60)
            {
                printersCache = Spooler.Printers();
                printersAt = DateTime.UtcNow;
            }
            if (convertersCache == null || (DateTime.UtcNow - convertersAt).TotalMinutes > 10)
            {
                convertersCache = Converters.Available();
                convertersAt = DateTime.UtcNow;
            }
            // Only starts a background lookup; this poll sends whatever the previous lookup found.
            RefreshScanner();
            // The volatile field is read once so the null check and ToJson use the same object.
            var sc = scanner;
            return new Dictionary<string, object>
            {
                ["scanner"] = sc == null ? null : sc.ToJson(),
                ["version"] = Config.Version,
                ["printer"] = Spooler.State(printer).ToJson(),
                ["printers"] = printersCache,
                ["converters"] = convertersCache,
                ["busy"] = busy.Keys.OrderBy(x => x).ToList()
            };
        }

        /// <summary>
        /// Last lookup result, written by the lookup thread; null when no scanner was found or the
        /// lookup failed.
        /// </summary>
        volatile ScannerInfo scanner;
        /// <summary>
        /// Set to 1 while a lookup thread runs; changed only with Interlocked.
        /// </summary>
        int scannerLooking;
        /// <summary>
        /// Set to 1 by ScanWorker while a scan job runs, so lookups pause meanwhile.
        /// </summary>
        int scanning;
        /// <summary>
        /// Time the last lookup started; MinValue forces a lookup on the next poll.
        /// </summary>
        DateTime scannerAt = DateTime.MinValue;

        /// Zistenie skenera (WIA) na samostatnom vlákne, najviac raz za minútu, aby dotaz nezdržal slučku.
        /// Počas skenu sa to nepýta.
        void RefreshScanner()
        {
            if ((DateTime.UtcNow - scannerAt).TotalSeconds < 60 || scanning != 0) return;
            // CompareExchange sets 1 only if the value was 0, so at most one lookup thread exists
            // at a time.
            if (Interlocked.CompareExchange(ref scannerLooking, 1, 0) != 0) return; // ešte beží predošlé
            scannerAt = DateTime.UtcNow; // aj neúspech škrtí, inak by sa to pýtalo hneď nabudúce
            var t = new Thread(() =>
            {
                try
                {
                    var s = Scanner.Find();
                    // Logs only when the found name changes; a missing scanner compares as an
                    // empty name.
                    if ((s?.Name ?? "") != (scanner?.Name ?? ""))
                        Log.Info(s == null ? "skener nenájdený" : "skener: " + s.Name + (s.Feeder ? " (s podávačom)" : ""));
                    scanner = s;
                }
                catch (Exception e) { Log.Warn("skener sa nedá zistiť: " + e.Message); scanner = null; }
                finally { Interlocked.Exchange(ref scannerLooking, 0); }
            }) { IsBackground = true, Name = "scanner" };
            // Same apartment state as the scan worker, since this thread also queries the scanner.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        // ---------- spracovanie odpovede servera ----------------------------------------

        void Handle(Dictionary<string, object> resp)
        {
            // Applies the server config on every poll. dpi is clamped to 100..600 (50 becomes
            // 100), maxPages is at least 1, and thumbs is clamped to 0..60.
            var c = J.Obj(resp, "config");
            string prn = J.Str(c, "printer");
            // The printer and guard changes are logged only when the value differs from the
            // current one.
            if (prn != printer) Log.Info(prn == "" ? "server nemá vybratú tlačiareň" : "tlačiareň: " + prn);
            printer = prn;
            bool g = J.Bool(c, "guard");
            if (g != guard) Log.Info(g ? "stráženie fronty zapnuté" : "stráženie fronty vypnuté");
            guard = g;
            dpi = Math.Max(100, Math.Min(600, J.Int(c, "dpi", 300)));
            maxPages = Math.Max(1, J.Int(c, "max_pages", 300));
            thumbs = Math.Max(0, Math.Min(60, J.Int(c, "thumbs", 24)));

            string latest = J.Str(resp, "latest_version");
            // An empty value means nothing is offered. A differing version is warned about once,
            // then remembered in versionNoted.
            if (latest != "" && latest != Config.Version && latest != versionNoted)
            {
                Log.Warn("na serveri je nová verzia enginu " + latest + " (tu " + Config.Version + ")");
                versionNoted = latest;
            }
            // Server ponúka aj aktualizáciu samotného enginu; na vlastnom vlákne, služba beží ďalej.
            string want = J.Str(J.Obj(resp, "update"), "version");
            // Updater.Start receives a callback that posts update state to the server, a check
            // that is true when no job is in busy, and the stop handle.
            if (want != "")
                Updater.Start(want, (state, detail) => PostUpdate(want, state, detail),
                    () => busy.IsEmpty, stop);

            foreach (var row in J.Arr(resp, "tasks"))
            {
                var t = row as Dictionary<string, object>;
                if (t == null) continue;
                string problem;
                var task = ParseTask(t, out problem);
                // An invalid task with a positive job number gets a single fail report. TryAdd
                // with "bad" stops later polls from resending it while the report is pending. An
                // unknown extension is reported as unsupported and anything else as internal. The
                // report ends busy and removes the cache.
                if (task == null)
                {
                    int job = J.Int(t, "job");
                    if (job > 0 && busy.TryAdd(job, "bad"))
                        Report("engine/jobs/" + job + "/fail",
                            Fail(problem == "ext" ? "unsupported" : "internal",
                                 problem == "ext" ? "Nepodporovaný typ súboru." : "Neplatná úloha."), job, true, true);
                    continue;
                }
                // TryAdd fails while the job is queued, running, watched or waiting for its
                // report, so a task repeated by later polls is not duplicated.
                if (!busy.TryAdd(task.Job, task.Type)) continue; // už sa o to staráme
                Log.Info("job " + task.Job + ": " + task.Type + " (." + task.Ext + ")");
                if (task.Type == "analyze") analyzeQ.Add(task);
                else if (task.Type == "scan") scanQ.Add(task);
                else printQ.Add(task);
            }
            // Cancellation only marks jobs this engine knows; TryAdd keeps it to one log line per
            // job.
            foreach (int job in J.Ints(resp, "cancel"))
                if (busy.ContainsKey(job) && cancelled.TryAdd(job, true))
                    Log.Info("job " + job + ": zrušený zo servera");
        }

        void PostUpdate(string version, string state, string detail)
        {
            // Nothing is sent while api is null; failures are only logged.
            try { api?.Post("engine/update", new Dictionary<string, object> { ["version"] = version, ["state"] = state, ["detail"] = detail ?? "" }); }
            catch (Exception e) { Log.Warn("stav aktualizácie sa nedal poslať: " + e.Message); }
        }

        // ok → task; nie → null a v problem "ext" (nepodporovaný typ, hlásime fail) alebo "task" (neplatné).
        static EngineTask ParseTask(Dictionary<string, object> t, out string problem)
        {
            // problem starts as "task", so every null return means invalid unless it is set to
            // "ext" first. For a print file with an unknown extension the result is "ext"; a
            // 63-character hash gives "task".
            problem = "task";
            var task = new EngineTask { Type = J.Str(t, "type"), Job = J.Int(t, "job") };
            // The job number must be positive and the type one of analyze, print or scan.
            if (task.Job <= 0 || (task.Type != "analyze" && task.Type != "print" && task.Type != "scan")) return null;
            var f = J.Obj(t, "file");
            if (task.Type == "scan")
            {
                // Sken: režim skenovania a voliteľné napojenie na existujúce PDF (pridať strany).
                var o = J.Obj(t, "options");
                // Accepted scans need dpi 100..600 and 1..300 pages. MaxBytes is capped at
                // Api.MaxFile, and a value of 0 or less rejects the task.
                task.Scan = new ScanOptions
                {
                    Feeder = J.Bool(o, "feeder"),
                    Color = J.Bool(o, "color"),
                    Dpi = J.Int(o, "dpi", 300),
                    MaxPages = J.Int(o, "max_pages", 100),
                    MaxBytes = Math.Min(Api.MaxFile, J.Long(o, "max_bytes", 0))
                };
                task.Append = J.Bool(o, "append");
                // Scan output is always a PDF, which EnsureSource relies on for the base file name
                // when appending.
                task.Ext = "pdf";
                if (task.Scan.Dpi < 100 || task.Scan.Dpi > 600 || task.Scan.MaxPages < 1 ||
                    task.Scan.MaxPages > 300 || task.Scan.MaxBytes <= 0) return null;
                if (!task.Append) { problem = ""; return task; }
                // Existujúca časť, na ktorú sa ide napojiť, je súbor na serveri.
                task.Size = J.Long(f, "size");
                task.Sha = J.Str(f, "sha256").ToLowerInvariant();
                if (J.Str(f, "ext") != "pdf" || task.Size <= 0 || task.Size > Api.MaxFile ||
                    !Regex.IsMatch(task.Sha, "^[0-9a-f]{64}$")) return null;
                problem = ""; return task;
            }
            task.Ext = J.Str(f, "ext").ToLowerInvariant();
            task.Size = J.Long(f, "size");
            task.Sha = J.Str(f, "sha256").ToLowerInvariant();
            // The extension is checked before size and hash, so an unsupported type is reported as
            // such even if other fields are also bad.
            if (!Docs.Known(task.Ext)) { problem = "ext"; return null; }
            if (task.Size <= 0 || task.Size > Api.MaxFile || !Regex.IsMatch(task.Sha, "^[0-9a-f]{64}$")) return null;
            if (task.Type == "print")
            {
                // Názov dokumentu aj rozsah stránok sa overujú tu.
                task.Doc = J.Str(t, "doc");
                // The doc name must match DocName and start with this job's number, so the name
                // identifies this job in the print queue.
                if (!DocName.IsMatch(task.Doc) || !task.Doc.StartsWith("Tlac-" + task.Job + "-", StringComparison.Ordinal))
                    return null;
                var o = J.Obj(t, "options");
                task.Pages = J.Ints(o, "pages");
                task.Copies = J.Int(o, "copies", 1);
                task.Color = J.Bool(o, "color");
                task.Duplex = J.Str(o, "duplex", "none");
                // Pages must be non-empty and each at least 1; the upper bound is checked in
                // PrintJob against the real page count. Copies must be 1..999.
                if (task.Pages.Count == 0 || task.Pages.Any(x => x < 1) || task.Copies < 1 || task.Copies > 999) return null;
                if (task.Duplex != "none" && task.Duplex != "long" && task.Duplex != "short") return null;
            }
            problem = "";
            return task;
        }

        /// <summary>
        /// Body of a fail report; a null detail is sent as an empty string.
        /// </summary>
        static Dictionary<string, object> Fail(string reason, string detail)
            => new Dictionary<string, object> { ["reason"] = reason, ["detail"] = detail ?? "" };

        // ---------- spojenie so serverom a hlásenia ---------------------------------------

        void Report(string route, object body, int job, bool endsBusy, bool cleanCache)
        {
            // Tries delivery at once on the caller's thread. Otherwise the report waits in the
            // outbox, and its busy entry and cache directory stay until it is finally delivered or
            // rejected.
            var r = new Report { Route = route, Body = body, Job = job, EndsBusy = endsBusy, CleanCache = cleanCache };
            if (!TrySend(r)) lock (outbox) outbox.Add(r); // doručí sa neskôr
        }

        /// true = doručené alebo server hlásenie odmietol (4xx); false = opakovať neskôr.
        bool TrySend(Report r)
        {
            // The client is read once. With no client the result is "retry later".
            var a = api;
            if (a == null) return false;
            try
            {
                a.Post(r.Route, r.Body);
                Finish(r);
                return true;
            }
            catch (ApiException e) when (e.Status >= 400 && e.Status < 500 && !e.NeedsPairing
                                         && e.Status != 429 /* dočasné — doručiť neskôr */)
            {
                Log.Warn("job " + r.Job + ": server odmietol hlásenie (" + e.Status + " " + e.Code + ")");
                // A 4xx other than 429 or a pairing error counts as final, so job state is
                // released as if the report had been delivered.
                Finish(r); // server hlásenie nechce, neskúšame donekonečna
                return true;
            }
            catch (Exception) { return false; }
        }

        void Finish(Report r)
        {
            // endsBusy releases the job from busy, cancelled and lastProgress; CleanCache also
            // deletes its cache directory.
            if (r.EndsBusy)
            {
                busy.TryRemove(r.Job, out _);
                cancelled.TryRemove(r.Job, out _);
                lastProgress.TryRemove(r.Job, out _);
            }
            if (r.CleanCache) DeleteJobDir(r.Job);
        }

        /// Pri každom živom spojení pošli doručiteľné hlásenia; nedoručiteľné nechaj pre nabudúce.
        void FlushOutbox()
        {
            List<Report> all;
            // The list is copied and cleared under the lock and sent without holding it, so
            // workers can add reports meanwhile. Failed reports are appended after any new ones.
            lock (outbox) { all = new List<Report>(outbox); outbox.Clear(); }
            foreach (var r in all)
                if (!TrySend(r)) lock (outbox) outbox.Add(r);
        }

        /// Priebeh sa posiela každému jobu len pri zmene a najviac raz za 2 s.
        void Progress(int job, string stage, string detail)
        {
            string sig = stage + "|" + detail;
            Tuple<string, DateTime> prev;
            // Skipped if the signature is unchanged, or if the last one was under 2 s ago. For
            // example, "page 3" is sent at 0 s, "page 4" at 1 s is dropped, and "page 5" at 2.5 s
            // is sent.
            if (lastProgress.TryGetValue(job, out prev) && (prev.Item1 == sig || (DateTime.UtcNow - prev.Item2).TotalSeconds < 2))
                return;
            // Recorded before sending, so a failed post still counts toward throttling. Progress
            // never goes to the outbox.
            lastProgress[job] = Tuple.Create(sig, DateTime.UtcNow);
            var a = api;
            if (a == null) return;
            try { a.Post("engine/jobs/" + job + "/progress", new Dictionary<string, object> { ["stage"] = stage, ["detail"] = detail ?? "" }); }
            catch { }
        }

        // ---------- vyrovnávacia pamäť ----------------------------------------------------

        static string JobDir(int job) { return Path.Combine(Config.CacheDir, job.ToString()); }

        /// Stiahne alebo nájde zdrojový súbor; ak už je v pamäti s rovnakým hashom, znova sa nesťahuje.
        string EnsureSource(EngineTask t)
        {
            // The cache lives in CacheDir/<job number>. An existing source is reused only when
            // both it and the hash marker exist and the marker equals the task's hash, as with an
            // analyzed job later printed.
            var dir = JobDir(t.Job);
            Directory.CreateDirectory(dir);
            string src = Path.Combine(dir, "src." + t.Ext);
            string marker = Path.Combine(dir, "src.sha256");
            if (File.Exists(src) && File.Exists(marker) && File.ReadAllText(marker).Trim() == t.Sha)
                return src;

            // Only files are deleted, including a stale doc.pdf, so Openable converts again;
            // subdirectories such as scan are left.
            foreach (var f in Directory.GetFiles(dir)) File.Delete(f); // iný súbor = staré zvyšky, zmazať
            // Unpaired is raised as an ApiException with status 0, which workers report as a
            // failed download.
            var a = api ?? throw new ApiException(0, "offline", "Engine nie je spárovaný.");
            Exception last = null;
            // Up to three attempts, waiting 2, 4 and 6 s after each failure. A 4xx is rethrown at
            // once, and a stop breaks out and throws the last error.
            for (int k = 0; k < 3; k++)
            {
                try
                {
                    a.Download("engine/jobs/" + t.Job + "/file", src, t.Size, t.Sha);
                    // The marker is written only after Download returns, so an interrupted
                    // download is never reused.
                    File.WriteAllText(marker, t.Sha);
                    return src;
                }
                catch (ApiException e) when (e.Status >= 400 && e.Status < 500) { throw; }
                catch (Exception e)
                {
                    last = e;
                    if (Sleep(2000 * (k + 1))) break;
                }
            }
            throw last ?? new ApiException(0, "offline", "Súbor sa nepodarilo stiahnuť.");
        }

        /// Akú cestu otvoríme a akým typom: dokumenty, ktoré to potrebujú, sa predtým prevedú do PDF.
        Tuple<string, string> Openable(EngineTask t, string src)
        {
            // Returns the path and type to open. A converted doc.pdf is reused if it is non-empty,
            // and EnsureSource deletes it when the source changes.
            if (!Docs.NeedsConversion(t.Ext)) return Tuple.Create(src, t.Ext);
            var pdf = Path.Combine(JobDir(t.Job), "doc.pdf");
            if (!File.Exists(pdf) || new FileInfo(pdf).Length == 0)
            {
                Progress(t.Job, "converting", "Prevádzam dokument");
                Converters.ToPdf(src, t.Ext, pdf);
            }
            return Tuple.Create(pdf, "pdf");
        }

        static void DeleteJobDir(int job)
        {
            // Errors are ignored so that finishing a report never fails on cleanup.
            try { var d = JobDir(job); if (Directory.Exists(d)) Directory.Delete(d, true); }
            catch { }
        }

        /// Zvyšky jobov, ktoré už nebežia, po dvoch hodinách zmazať.
        void SweepCache()
        {
            // Set first, so even a failing sweep waits another 10 minutes.
            sweptAt = DateTime.UtcNow;
            try
            {
                foreach (var d in Directory.GetDirectories(Config.CacheDir))
                {
                    int job;
                    // Skips directories whose name is not a job number and jobs still in busy.
                    // Others are deleted when the directory's own last write time is over 2 hours
                    // old.
                    if (!int.TryParse(Path.GetFileName(d), out job) || busy.ContainsKey(job)) continue;
                    if (Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow.AddHours(-2)) DeleteJobDir(job);
                }
            }
            catch { }
        }

        // ---------- vlákno analýzy --------------------------------------------------------

        void AnalyzeWorker()
        {
            // Each failure becomes a fail report that ends busy and deletes the cache. A
            // DocException passes its reason through, while download and other errors are reported
            // as internal. OperationCanceledException from the enumeration ends the thread.
            try
            {
                foreach (var t in analyzeQ.GetConsumingEnumerable(cts.Token))
                {
                    try { Analyze(t); }
                    catch (DocException e)
                    {
                        Log.Warn("job " + t.Job + ": analýza zlyhala (" + e.Reason + ")");
                        Report("engine/jobs/" + t.Job + "/fail", Fail(e.Reason, e.Message), t.Job, true, true);
                    }
                    catch (ApiException e)
                    {
                        Log.Warn("job " + t.Job + ": súbor sa nedá získať (" + e.Code + ")");
                        Report("engine/jobs/" + t.Job + "/fail", Fail("internal", "Súbor sa nepodarilo stiahnuť."), t.Job, true, true);
                    }
                    catch (Exception e)
                    {
                        Log.Error("job " + t.Job + ": analýza spadla: " + e.Message);
                        Report("engine/jobs/" + t.Job + "/fail", Fail("internal", "Chyba pri spracovaní dokumentu."), t.Job, true, true);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        void Analyze(EngineTask t)
        {
            // Cancellation is checked before download, after conversion and before each thumbnail.
            if (cancelled.ContainsKey(t.Job)) throw new DocException("cancelled", "Zrušené.");
            string src = EnsureSource(t);
            var open = Openable(t, src);
            if (cancelled.ContainsKey(t.Job)) throw new DocException("cancelled", "Zrušené.");
            using (var pages = Docs.Open(open.Item1, open.Item2))
            {
                int count = pages.Count;
                // The page count must be 1..maxPages; 350 pages with maxPages 300 fails as
                // too_many_pages.
                if (count <= 0) throw new DocException("damaged", "Dokument nemá žiadne strany.");
                if (count > maxPages)
                    throw new DocException("too_many_pages", "Dokument má " + count + " strán, najviac sa dá " + maxPages + ".");

                Progress(t.Job, "rendering", "Pripravujem náhľad");
                var thumbList = new List<string>();
                // Thumbnails cover the first min(count, thumbs) pages: 40 pages with thumbs 24
                // gives 24, and thumbs 0 gives none.
                int nth = Math.Min(count, thumbs);
                for (int p = 0; p < nth; p++)
                {
                    if (cancelled.ContainsKey(t.Job)) throw new DocException("cancelled", "Zrušené.");
                    thumbList.Add(Convert.ToBase64String(Docs.Thumbnail(pages, p, 200, 81920)));
                }
                // The report ends busy but keeps the cache, so a later task for the same job and
                // hash reuses the source and the converted PDF.
                Report("engine/jobs/" + t.Job + "/analysis",
                    new Dictionary<string, object> { ["pages"] = count, ["thumbs"] = thumbList }, t.Job, true, false);
                Log.Info("job " + t.Job + ": pripravený, " + count + " str.");
            }
        }

        // ---------- vlákno skenovania -----------------------------------------------------

        void ScanWorker()
        {
            // The scanning flag is set for each job so RefreshScanner skips lookups while a scan
            // runs.
            try
            {
                foreach (var t in scanQ.GetConsumingEnumerable(cts.Token))
                {
                    Interlocked.Exchange(ref scanning, 1);
                    try
                    {
                        ScanJob(t);
                    }
                    catch (ScanException e)
                    {
                        Log.Warn("job " + t.Job + ": skenovanie zlyhalo (" + e.Reason + "): " + e.Message);
                        // Append jobs keep their cache on failure (cleanCache is !t.Append), so
                        // saved pages survive for a retry.
                        Report("engine/jobs/" + t.Job + "/fail", Fail(e.Reason, e.Message), t.Job, true, !t.Append);
                    }
                    catch (Exception e)
                    {
                        Log.Error("job " + t.Job + ": skenovanie spadlo: " + e.Message);
                        Report("engine/jobs/" + t.Job + "/fail", Fail("scanner_error", "Chyba pri skenovaní."), t.Job, true, !t.Append);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref scanning, 0);
                        scannerAt = DateTime.MinValue; // po skene skener znova zistiť
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// Naskenuje strany (pri doplnení ich pripojí k existujúcemu PDF), zloží z nich PDF a odošle ho serveru.
        void ScanJob(EngineTask t)
        {
            // Builds the page list in three ways: resumed from saved JPEGs, re-rendered from the
            // server's existing PDF, or empty for a new scan. Newly scanned pages are appended to
            // it.
            var dir = JobDir(t.Job);
            var sdir = Path.Combine(dir, "scan");
            var all = new List<JpegPage>();
            if (t.Append)
            {
                Directory.CreateDirectory(sdir);
                // Ordinal sorting puts pages in order because the names are zero-padded to four
                // digits when written below.
                var saved = Directory.GetFiles(sdir, "p*.jpg").OrderBy(x => x, StringComparer.Ordinal).ToList();
                var marker = Path.Combine(dir, "src.sha256");
                // Saved pages are reused only when the stored marker equals the base hash the
                // server sent.
                bool baseOk = File.Exists(marker) && File.ReadAllText(marker).Trim() == t.Sha;
                // Opakovaný pokus o doplnenie pokračuje tam, kde sa minulý raz prerušil (odoslanie padlo
                // až po uložení) — inak by sa strany skenovali omylom dvakrát.
                if (saved.Count > 0 && baseOk)
                {
                    foreach (var f in saved)
                        all.Add(PdfWriter.ReadJpeg(File.ReadAllBytes(f))
                            ?? throw new ScanException("scanner_error", "Uložená strana sa nedá prečítať."));
                    // dpi.txt holds one comma-separated value per page. Unparseable entries become
                    // 0, and pages beyond the list keep the dpi ReadJpeg gave them.
                    var dpis = File.Exists(Path.Combine(sdir, "dpi.txt"))
                        ? File.ReadAllText(Path.Combine(sdir, "dpi.txt")).Split(',')
                            .Select(x => { int n; return int.TryParse(x, out n) ? n : 0; }).ToArray()
                        : new int[0];
                    for (int p = 0; p < all.Count && p < dpis.Length; p++) all[p].Dpi = dpis[p];
                }
                else
                {
                    foreach (var f in Directory.GetFiles(sdir)) File.Delete(f); // cudzie, nedokončené
                    string basePdf;
                    // Downloads the base PDF as src.pdf, using the "pdf" extension ParseTask set.
                    try { basePdf = EnsureSource(t); }
                    // Jednoznačná hláška; neskenujeme potichu „od začiatku“.
                    catch (ApiException) { throw new ScanException("scanner_error", "Doterajšie strany sa nedajú získať."); }
                    using (var pages = Docs.Open(basePdf, "pdf"))
                        for (int p = 0; p < pages.Count; p++)
                        {
                            var sz = pages.Size(p);
                            // Each page is rendered at the scan dpi: a width of 850 at 300 dpi
                            // gives round(8.5 × 300) = 2550 pixels. The minimum is 1 pixel.
                            int pw = Math.Max(1, (int)Math.Round(sz.Width / 100.0 * t.Scan.Dpi));
                            int ph = Math.Max(1, (int)Math.Round(sz.Height / 100.0 * t.Scan.Dpi));
                            using (var bmp = pages.Render(p, pw, ph))
                            {
                                var jpg = PdfWriter.Encode(bmp, false, 85);
                                // The dpi is recorded so dpi.txt below stores it for this page.
                                jpg.Dpi = t.Scan.Dpi;
                                all.Add(jpg);
                            }
                        }
                }
            }
            else DeleteJobDir(t.Job); // opakovanie = od začiatku, zvyšky preč

            Directory.CreateDirectory(sdir);
            // Cancellation is checked before the scanner starts.
            if (cancelled.ContainsKey(t.Job)) throw new ScanException("cancelled", "Zrušené.");
            Progress(t.Job, "scanning", "Skenujem…");

            int before = all.Count;
            var opts = t.Scan;
            // Scanner.Scan gets a callback per scanned page and an abort check that turns true on
            // stop or cancel.
            var fresh = Scanner.Scan(opts, n => Progress(t.Job, "scanning", "Naskenovaná strana " + n),
                () => Stopping || cancelled.ContainsKey(t.Job));
            if (cancelled.ContainsKey(t.Job)) throw new ScanException("cancelled", "Zrušené.");
            if (Stopping && opts.Feeder) throw new ScanException("scanner_error", "Engine sa zastavuje."); // podávač zastavený uprostred
            // Zero new pages fails as scanner_empty even when the job appends to existing pages.
            if (fresh.Count == 0) throw new ScanException("scanner_empty", "Skener nič nenaskenoval.");
            all.AddRange(fresh);
            Log.Info("job " + t.Job + ": naskenované " + fresh.Count + " str." +
                (before > 0 ? " (spolu " + all.Count + ")" : ""));

            // All pages, base pages included, are saved so a later append can resume without
            // rendering the base again.
            for (int p = 0; p < all.Count; p++)
                File.WriteAllBytes(Path.Combine(sdir, "p" + (p + 1).ToString("0000") + ".jpg"), all[p].Data);
            // Pages without their own dpi are recorded with the task's dpi.
            File.WriteAllText(Path.Combine(sdir, "dpi.txt"),
                string.Join(",", all.Select(p => p.Dpi > 0 ? p.Dpi : opts.Dpi)));

            var pdfPath = Path.Combine(dir, "src.pdf");
            PdfWriter.Write(pdfPath, all, opts.Dpi);
            var pdf = File.ReadAllBytes(pdfPath);
            // The size is checked after writing the PDF. The message uses whole megabytes, so 1.5
            // MB shows as 1.
            if (pdf.Length > opts.MaxBytes)
                throw new ScanException("scan_too_large", "Sken je príliš veľký (" + pdf.Length / 1048576 + " MB).");
            string sha;
            using (var h = SHA256.Create()) sha = Api.Hex(h.ComputeHash(pdf));
            // The marker now holds the hash of the PDF just built, so a later append whose base
            // has this hash resumes from the pages saved above.
            File.WriteAllText(Path.Combine(dir, "src.sha256"), sha);

            Progress(t.Job, "scanning", "Odosielam sken");
            // Upload retries: a 4xx other than 429 or pairing drops the job without a fail report.
            // Other ApiExceptions are retried four times, after waits of 3, 6, 9 and 12 s; the
            // fifth failure propagates to ScanWorker. Other exception types propagate at once.
            int tries = 0;
            while (true)
            {
                var a = api ?? throw new ScanException("scanner_error", "Engine nie je spárovaný.");
                try { a.Upload("engine/jobs/" + t.Job + "/scan", pdf, "application/pdf"); break; }
                catch (ApiException e) when (e.Status >= 400 && e.Status < 500 && e.Status != 429 && !e.NeedsPairing)
                {
                    Log.Warn("job " + t.Job + ": server sken odmietol (" + e.Status + " " + e.Code + ")");
                    // The job is released directly, since no Report is sent in this case.
                    busy.TryRemove(t.Job, out _); DeleteJobDir(t.Job);
                    return;
                }
                catch (ApiException) when (tries < 4)
                {
                    // Výpadok počas odosielania nestráca naskenované strany.
                    if (Sleep(3000 * (tries + 1))) throw new ScanException("scanner_error", "Engine sa zastavuje.");
                    tries++;
                }
            }
            // On success no report is sent; the job leaves busy and lastProgress directly, and the
            // cache directory is kept.
            busy.TryRemove(t.Job, out _);
            lastProgress.TryRemove(t.Job, out _);
            Log.Info("job " + t.Job + ": sken odoslaný (" + all.Count + " str., " + pdf.Length / 1024 + " kB)");
        }

        // ---------- vlákno tlače ----------------------------------------------------------

        void PrintWorker()
        {
            // Handles both print and watch tasks. Any exception that escapes removes the journal
            // entry and reports an internal failure.
            try
            {
                foreach (var t in printQ.GetConsumingEnumerable(cts.Token))
                {
                    try
                    {
                        if (t.Type == "watch") Watch(t);
                        else PrintJob(t);
                    }
                    catch (Exception e)
                    {
                        Log.Error("job " + t.Job + ": tlač spadla: " + e.Message);
                        Journal.Remove(t.Job);
                        Report("engine/jobs/" + t.Job + "/fail", Fail("internal", "Chyba pri tlači."), t.Job, true, true);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        void PrintJob(EngineTask t)
        {
            // A job cancelled before it starts is reported without touching the printer.
            if (cancelled.ContainsKey(t.Job))
            {
                Report("engine/jobs/" + t.Job + "/fail", Fail("cancelled", "Zrušené pred tlačou."), t.Job, true, true);
                return;
            }
            // The printer is read once, so a config change during the job does not switch
            // printers.
            string pr = printer;
            if (pr == "" || !Spooler.Exists(pr))
            {
                Report("engine/jobs/" + t.Job + "/fail",
                    Fail("printer_missing", pr == "" ? "Nie je vybratá tlačiareň." : "Tlačiareň nie je nainštalovaná."), t.Job, true, true);
                return;
            }

            int sent;
            try
            {
                string src = EnsureSource(t);
                var open = Openable(t, src);
                using (var pages = Docs.Open(open.Item1, open.Item2))
                {
                    // Page numbers above the document's page count fail; the lower bound was
                    // checked in ParseTask.
                    if (t.Pages.Any(x => x > pages.Count))
                        throw new DocException("internal", "Strana mimo dokumentu.");
                    var spec = new PrintSpec
                    {
                        Printer = pr, Doc = t.Doc, Pages = t.Pages, Copies = t.Copies, Color = t.Color,
                        Duplex = t.Duplex, Dpi = dpi,
                        ToFile = string.IsNullOrEmpty(cfg.PrintToFileDir) ? "" : Path.Combine(cfg.PrintToFileDir, t.Doc + ".pdf")
                    };
                    if (spec.ToFile != "") Directory.CreateDirectory(cfg.PrintToFileDir);

                    // The journal first records pages × copies (3 pages × 2 copies = 6), replaced
                    // by the count actually sent.
                    var entry = new JournalEntry { Id = t.Job, Doc = t.Doc, Printer = pr, Submitted = false, Pages = t.Pages.Count * t.Copies, At = DateTime.UtcNow };
                    Journal.Put(entry); // pred odoslaním: aj ak proces spadne uprostred
                    Progress(t.Job, "spooling", "Posielam do tlačiarne");
                    // Printing gets an abort check that turns true on cancel or stop.
                    sent = Printing.Print(pages, spec, () => cancelled.ContainsKey(t.Job) || Stopping);
                    entry.Submitted = true; entry.Pages = sent;
                    Journal.Put(entry); // po odoslaní: vedieť hlásiť aj po reštarte počas sledovania
                }
            }
            catch (DocException e)
            {
                Journal.Remove(t.Job);
                // After a cancel, partly spooled entries with this doc name are deleted.
                if (e.Reason == "cancelled") DeleteOurs(pr, t.Doc);
                Log.Warn("job " + t.Job + ": tlač zlyhala (" + e.Reason + ")");
                Report("engine/jobs/" + t.Job + "/fail", Fail(e.Reason, e.Message), t.Job, true, true);
                return;
            }
            catch (ApiException e)
            {
                Journal.Remove(t.Job);
                Log.Warn("job " + t.Job + ": súbor sa nedá získať (" + e.Code + ")");
                Report("engine/jobs/" + t.Job + "/fail", Fail("internal", "Súbor sa nepodarilo stiahnuť."), t.Job, true, true);
                return;
            }
            catch (Exception e)
            {
                Journal.Remove(t.Job);
                // A driver failure may leave partial entries, so those are deleted too.
                DeleteOurs(pr, t.Doc);
                Log.Error("job " + t.Job + ": ovládač tlačiarne zlyhal: " + e.Message);
                Report("engine/jobs/" + t.Job + "/fail", Fail("printer_error", "Tlačiareň úlohu neprijala."), t.Job, true, true);
                return;
            }

            Log.Info("job " + t.Job + ": odoslané do fronty (" + sent + " str.)");
            Progress(t.Job, "printing", "Tlačím");
            // Watch reads Printer and Printed, the same fields Recover fills for watch tasks.
            t.Printer = pr; t.Printed = sent;
            Watch(t);
        }

        /// Zmaže z fronty naše úlohy daného dokumentu — po zrušení mohli zostať napoly odoslané.
        void DeleteOurs(string pr, string doc)
        {
            // Matches by document name, which includes the job number.
            foreach (var j in Spooler.Jobs(pr).Where(x => x.Doc == doc)) Spooler.Delete(j);
        }

        /// Sleduje úlohu vo fronte: keď z nej zmizne, je vytlačená.
        void Watch(EngineTask t)
        {
            // Polls the queue every second. A job whose entries are gone counts as printed, but
            // only after 2 s from the start of watching.
            var appeared = DateTime.UtcNow;
            var active = DateTime.UtcNow;
            string lastSig = null;
            while (!Stopping)
            {
                var mine = Spooler.Jobs(t.Printer).Where(x => x.Doc == t.Doc).ToList();
                // Once the grace period has passed, an empty match means done. pages_printed is
                // sent as null when the count is 0.
                if (mine.Count == 0)
                {
                    // Krátka tolerancia: úloha sa môže vo fronte objaviť s oneskorením.
                    if ((DateTime.UtcNow - appeared).TotalSeconds < 2) { if (Sleep(500)) return; continue; }
                    Journal.Remove(t.Job);
                    Log.Info("job " + t.Job + ": vytlačené");
                    Report("engine/jobs/" + t.Job + "/done", new Dictionary<string, object> { ["pages_printed"] = t.Printed > 0 ? (object)t.Printed : null }, t.Job, true, true);
                    return;
                }
                // On cancel, every matching entry is deleted before the fail report.
                if (cancelled.ContainsKey(t.Job))
                {
                    foreach (var j in mine) Spooler.Delete(j);
                    Journal.Remove(t.Job);
                    Log.Info("job " + t.Job + ": zrušené počas tlače");
                    Report("engine/jobs/" + t.Job + "/fail", Fail("cancelled", "Zrušené počas tlače."), t.Job, true, true);
                    return;
                }
                var j0 = mine[0];
                // Activity is judged by the first matching entry; any change to its mask, pages
                // printed or status text restarts the stall timer.
                string sig = j0.Mask + "|" + j0.PagesPrinted + "|" + j0.StatusText;
                if (sig != lastSig) { lastSig = sig; active = DateTime.UtcNow; }

                // A reported problem shows as "waiting" with the driver's detail.
                if (j0.Problem) Progress(t.Job, "waiting", j0.Detail);
                else Progress(t.Job, "printing", "Tlačím");

                if ((DateTime.UtcNow - active).TotalMinutes >= StuckMinutes)
                {
                    // 10 min bez pohybu = zasekol sa vo fronte; netvárime sa, že tlačí.
                    string detail = j0.Problem && j0.Detail != "" ? j0.Detail : "Tlačiareň neodpovedá.";
                    foreach (var j in mine) Spooler.Delete(j);
                    Journal.Remove(t.Job);
                    Log.Warn("job " + t.Job + ": zaseknuté vo fronte " + StuckMinutes + " min, zmazané");
                    Report("engine/jobs/" + t.Job + "/fail", Fail("printer_error", detail), t.Job, true, true);
                    return;
                }
                // On stop, Watch returns without a report and the journal entry remains, so
                // Recover handles the job on the next start.
                if (Sleep(1000)) return;
            }
        }

        // ---------- obnova po reštarte ----------------------------------------------------

        /// Joby, ktoré bežali pri páde/reštarte: podľa fronty a denníka ich sledovať ďalej,
        /// hlásiť ako vytlačené alebo ako stratené.
        void Recover()
        {
            // Each journal entry is marked busy as print. A job still in the queue is watched
            // again. A submitted job that is gone is reported done. A job never submitted is
            // reported lost. Reports made before pairing wait in the outbox.
            foreach (var e in Journal.Load())
            {
                busy[e.Id] = "print"; // job je rozpracovaný, druhýkrát sa neprevezme
                bool inQueue = Spooler.Jobs(e.Printer).Any(x => x.Doc == e.Doc);
                if (inQueue)
                {
                    Log.Info("job " + e.Id + ": po reštarte stále vo fronte, sledujem ďalej");
                    printQ.Add(new EngineTask { Type = "watch", Job = e.Id, Doc = e.Doc, Printer = e.Printer, Printed = e.Pages });
                }
                else if (e.Submitted)
                {
                    Journal.Remove(e.Id);
                    Log.Info("job " + e.Id + ": po reštarte už nie je vo fronte, hlásim vytlačené");
                    Report("engine/jobs/" + e.Id + "/done", new Dictionary<string, object> { ["pages_printed"] = e.Pages > 0 ? (object)e.Pages : null }, e.Id, true, true);
                }
                else
                {
                    Journal.Remove(e.Id);
                    Log.Warn("job " + e.Id + ": tlač prerušená reštartom pred odoslaním do fronty");
                    Report("engine/jobs/" + e.Id + "/fail", Fail("lost", "Engine sa reštartoval počas prípravy tlače."), e.Id, true, true);
                }
            }
        }

        // ---------- stráž fronty ----------------------------------------------------------

        void GuardLoop()
        {
            // Runs every 1.5 s. While guarding is on, a printer is set and a client exists, it
            // deletes every queue entry whose doc name is not journaled.
            while (!Sleep(1500))
            {
                try
                {
                    string pr = printer;
                    if (!guard || pr == "" || api == null) continue;
                    var journaled = Journal.Docs(); // naše vlastné úlohy, čokoľvek iné je zvonku
                    foreach (var j in Spooler.Jobs(pr))
                    {
                        // Journal entries are written before spooling, so this engine's own jobs
                        // are kept even while they are being sent.
                        if (journaled.Contains(j.Doc)) continue; // necháme na slučku
                        if (Spooler.Delete(j))
                        {
                            Log.Info("stráž: cudzia úloha zmazaná z fronty");
                            lock (guardRemoved)
                            {
                                // The submitted time is formatted as UTC with a trailing Z, or
                                // sent empty when unknown.
                                guardRemoved.Add(new Dictionary<string, object>
                                {
                                    ["document"] = Cut(j.Doc, 200), ["owner"] = Cut(j.Owner, 100),
                                    ["pages"] = j.TotalPages,
                                    ["submitted"] = j.Submitted == null ? "" : j.Submitted.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")
                                });
                                while (guardRemoved.Count > 50) guardRemoved.RemoveAt(0);
                            }
                        }
                    }
                    List<Dictionary<string, object>> gr;
                    // A snapshot is sent. On success or a final 4xx exactly that many entries are
                    // removed from the front, so entries added meanwhile stay queued.
                    lock (guardRemoved) gr = new List<Dictionary<string, object>>(guardRemoved);
                    if (gr.Count == 0) continue;
                    try
                    {
                        api?.Post("engine/guard", new Dictionary<string, object> { ["removed"] = gr });
                        lock (guardRemoved) guardRemoved.RemoveRange(0, Math.Min(gr.Count, guardRemoved.Count));
                    }
                    catch (ApiException e) when (e.Status >= 400 && e.Status < 500 && e.Status != 429 && !e.NeedsPairing)
                    {
                        lock (guardRemoved) guardRemoved.RemoveRange(0, Math.Min(gr.Count, guardRemoved.Count));
                    }
                    catch { } // dočasný výpadok: pri ďalšom pokuse pôjde spolu s ďalšími
                }
                catch (Exception e) { Log.Warn("stráž fronty: " + e.Message); }
            }
        }

        /// <summary>
        /// Returns the first n characters, or an empty string for null or empty input; a
        /// 250-character name becomes 200.
        /// </summary>
        static string Cut(string s, int n) { return string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n)); }
    }
}

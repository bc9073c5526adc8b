/*
 * Runs the engine executable: it first pulls the global options --data, --root, --php and --port
 * out of the argument list, then either hands control to Windows service hosting when started
 * non-interactively, or runs one console subcommand. The subcommands pair with a server, prepare a
 * local install, register or remove services through sc.exe, list printers and scanners, and
 * analyze, scan or print test documents. Each command returns the process exit code: 0 on success,
 * 2 on bad usage, 1 on failure. Exceptions that escape a command are turned into messages by Main.
 * Prepare creates a temporary work folder that the caller must hand back to Cleanup after
 * disposing the pages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Linq;
using System.Text;
using System.Threading;

namespace TlacomatEngine
{
    internal static class Program
    {
        /// <summary>
        /// Defaults to 8807 and is replaced by a valid --port value. Setup uses it to build the
        /// local server URL, and InstallServer writes it into the TlacomatServer service command
        /// line.
        /// </summary>
        internal static int Port = 8807;

        /// <summary>
        /// Global options are removed from the list before dispatch so that args[0] is the command
        /// and positional indexes stay right: "--data D:\x pair url code" becomes
        /// ["pair","url","code"].
        /// </summary>
        static int Main(string[] argv)
        {
            // Copied into a List so that options can be found with IndexOf and removed with
            // RemoveRange.
            var args = new List<string>(argv);

            // --data <priečinok> – iný priečinok s dátami
            int i = args.IndexOf("--data");
            // The flag needs a value after it; a trailing "--data" stays in the list and is later
            // treated as an unknown command.
            if (i >= 0 && i + 1 < args.Count)
            {
                Config.DataOverride = args[i + 1];
                args.RemoveRange(i, 2);
            }
            else if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TLAC_ENGINE_DATA")))
                Config.DataOverride = Environment.GetEnvironmentVariable("TLAC_ENGINE_DATA");

            i = args.IndexOf("--root");
            if (i >= 0 && i + 1 < args.Count) { LocalServer.RootOverride = args[i + 1]; args.RemoveRange(i, 2); }
            i = args.IndexOf("--php");
            if (i >= 0 && i + 1 < args.Count) { LocalServer.PhpOverride = args[i + 1]; args.RemoveRange(i, 2); }
            i = args.IndexOf("--port");
            int port;
            // The option is removed only when its value parses as an int; otherwise both tokens
            // stay in the list.
            if (i >= 0 && i + 1 < args.Count && int.TryParse(args[i + 1], out port)) { Port = port; args.RemoveRange(i, 2); }

            // Matches the command line that InstallServer registers, "server-service --port N",
            // once --port has been stripped above.
            if (args.Count == 1 && args[0] == "server-service" && !Environment.UserInteractive)
            {
                ServiceBase.Run(new ServerService());
                return 0;
            }

            // Služba spúšťaná bez parametrov
            if (args.Count == 0 && !Environment.UserInteractive)
            {
                ServiceBase.Run(new Service());
                return 0;
            }

            // UTF-8 without a BOM so Slovak diacritics print correctly; if setting it fails,
            // output continues with the default encoding.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            Log.ToConsole = true;

            // Lower-cased so commands are case-insensitive; empty when an interactive run has no
            // arguments.
            string cmd = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                switch (cmd)
                {
                    case "console": return RunConsole();
                    case "serve": return RunServer();
                    case "setup": return Setup(args);
                    case "pair": return Pair(args);
                    case "unpair": return Unpair();
                    case "status": return Status();
                    case "printers": return Printers();
                    case "scanners": return Scanners();
                    case "scan-test": return ScanTest(args);
                    case "analyze": return Analyze(args);
                    case "print-test": return PrintTest(args);
                    case "install": return Install();
                    case "uninstall": return Uninstall();
                    case "sign": return Sign(args);
                    case "update-download": return UpdateDownload(args);
                    case "version":
                        Console.WriteLine("Tlacomat Engine " + Config.Version);
                        return 0;
                    default:
                        Usage();
                        // Empty or "help" is a normal request for help (0); anything unknown is a
                        // usage error (2).
                        return cmd == "" || cmd == "help" ? 0 : 2;
                }
            }
            catch (DocException e)
            {
                // Specific exception types are caught before the general one so that each gets its
                // own message; DocException also carries a Reason.
                Console.Error.WriteLine("Chyba (" + e.Reason + "): " + e.Message);
                return 1;
            }
            catch (ApiException e)
            {
                // The code in parentheses is added only when it is non-empty.
                Console.Error.WriteLine("Server: " + e.Message + (e.Code != "" ? " (" + e.Code + ")" : ""));
                return 1;
            }
            catch (UnauthorizedAccessException)
            {
                // Typically raised when the data folder needs administrator rights.
                Console.Error.WriteLine("Nemám prístup k " + Config.DataDir + ": spusti príkaz ako správca.");
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Chyba: " + e.Message);
                return 1;
            }
        }

        // Stiahne a overí inštalátor novšej verzie (nespustí ho).
        static int UpdateDownload(List<string> args)
        {
            if (args.Count < 2)
            {
                Usage();
                return 2;
            }
            if (!Updater.IsNewer(args[1]))
            {
                Console.Error.WriteLine("Verzia " + args[1] + " nie je novšia ako " + Config.Version + ".");
                return 1;
            }
            Console.WriteLine("Overený inštalátor: " + Updater.Fetch(args[1]));
            return 0;
        }

        static void Usage()
        {
            Console.WriteLine("Tlacomat Engine " + Config.Version + " - tlačový engine pre školskú tlačiareň");
            Console.WriteLine();
            Console.WriteLine("  TlacomatEngine.exe pair <adresa servera> <párovací kód> [názov]   spárovať (ako správca)");
            Console.WriteLine("  TlacomatEngine.exe status | printers | unpair | version");
            Console.WriteLine("  TlacomatEngine.exe console                                   spustiť v okne (Ctrl+C zastaví)");
            Console.WriteLine("  TlacomatEngine.exe analyze <súbor> [priečinok]               počet strán + náhľady");
            Console.WriteLine("  TlacomatEngine.exe print-test <súbor> <tlačiareň> [--pages 1-3,5] [--copies N] [--gray] [--duplex long|short] [--to-file out.pdf]");
            Console.WriteLine("  TlacomatEngine.exe scanners                                  skenery, ktoré Windows pozná (WIA)");
            Console.WriteLine("  TlacomatEngine.exe scan-test [--feeder] [--gray] [--dpi N] [--out kopia.pdf]   naskenovať do PDF");
            Console.WriteLine("  TlacomatEngine.exe install | uninstall                       služby Windows (ako správca)");
            Console.WriteLine("  TlacomatEngine.exe setup | serve                             lokálna inštalácia, webserver v okne");
            Console.WriteLine("  TlacomatEngine.exe update-download <verzia>                  stiahnuť a overiť inštalátor z GitHubu (nespustí ho)");
            Console.WriteLine();
            Console.WriteLine("  --data <priečinok>  iný priečinok s dátami (predvolený " + Config.DefaultDataDir + ")");
        }

        /// <summary>
        /// Ctrl+C sets e.Cancel, so the process is not killed; it only signals the stop event given
        /// to Engine, which lets the engine stop through its own handling.
        /// </summary>
        static int RunConsole()
        {
            Log.Init(Config.DataDir);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Engine(stop).Run();
            return 0;
        }

        static int RunServer()
        {
            // Logs go under LocalServer.DataDir, not Config.DataDir as in RunConsole.
            Log.Init(LocalServer.DataDir);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new LocalServer(stop, Port).Run();
            return 0;
        }

        // Lokálna inštalácia: pripraví dáta a databázu (cli/install.php local-init), uloží kľúč a nainštaluje služby.
        static int Setup(List<string> args)
        {
            LocalServer.PrepareData();

            Config config;
            try { config = Config.Load(); } catch { config = new Config(); }

            string url = LocalServer.Url(Port);
            bool rekey = !config.IsPaired || config.Server != url || config.GetKey() == null;

            string outp;
            // The script path is wrapped in quotes so that a root folder with spaces stays one
            // argument.
            int code = LocalServer.RunCli("\"" + Path.Combine(LocalServer.Root, "app", "cli", "install.php") + "\"" +
                " local-init " + url + (rekey ? " --rekey" : ""), out outp);
            if (code != 0)
                throw new InvalidOperationException("Databázu sa nepodarilo pripraviť: " + outp);
            var info = J.Read(outp.Trim());
            string key = J.Str(info, "key", "");
            // An empty key leaves the loaded config unsaved, so a run without --rekey keeps the
            // existing pairing.
            if (key != "")
            {
                config.Server = url;
                config.DeviceId = J.Int(info, "device_id", 0);
                config.SetKey(Api.DecodeKey(key));
                config.Name = Environment.MachineName;
                config.Save();
            }
            int li = args.IndexOf("--link-file");
            // Writes the returned open_url to the given file for the caller to pick up.
            if (li >= 0 && li + 1 < args.Count)
                File.WriteAllText(args[li + 1], J.Str(info, "open_url", ""), new UTF8Encoding(false));

            // With --no-services only the data and config are prepared.
            if (!args.Contains("--no-services"))
            {
                InstallServer();
                Install();
            }
            Console.WriteLine("Pripravené: " + url);
            return 0;
        }

        // Služba lokálneho webservera: beží mimo interaktívneho okna, štartuje sama pri zapnutí.
        static void InstallServer()
        {
            string binPath = Process.GetCurrentProcess().MainModule.FileName;
            // sc.exe needs the exe path quoted inside the quoted binPath value: binPath=
            // "\"C:\dir\TlacomatEngine.exe\" server-service --port 8807".
            string bin = "binPath= \"\\\"" + binPath + "\\\" server-service --port " + Port + "\"";
            if (Sc("create TlacomatServer " + bin + " obj= \"NT AUTHORITY\\LocalService\" start= auto DisplayName= \"Tlacomat Server\"") != 0)
            {
                Sc("stop TlacomatServer");
                Thread.Sleep(1500);
                Sc("config TlacomatServer " + bin + " obj= \"NT AUTHORITY\\LocalService\" start= auto");
            }
            Sc("description TlacomatServer \"Lokálny webserver Tlačomat: kiosk a správa na tomto počítači, len cez 127.0.0.1.\"");
            Sc("failure TlacomatServer reset= 86400 actions= restart/5000/restart/5000/restart/30000");
            Sc("start TlacomatServer");
        }

        /// <summary>
        /// args[1] is the server URL, checked by Config.CheckServerUrl; args[2] is the pairing
        /// code; any further words form the device name.
        /// </summary>
        static int Pair(List<string> args)
        {
            if (args.Count < 3)
            {
                Console.Error.WriteLine("Použitie: TlacomatEngine.exe pair <adresa servera> <párovací kód> [názov]");
                return 2;
            }
            string server = Config.CheckServerUrl(args[1]);
            string name = args.Count > 3 ? string.Join(" ", args.Skip(3)) : Environment.MachineName;

            Config.EnsureDataDir();
            var r = Api.Pair(server, args[2], name);
            int id = J.Int(r, "device_id", 0);
            byte[] key = Api.DecodeKey(J.Str(r, "key", ""));
            // A missing or non-positive id counts as a server error even when a key arrived.
            if (id <= 0)
                throw new ApiException(0, "pair", "Server neposlal číslo zariadenia.");

            Config c;
            // A missing or unreadable config is replaced by a fresh one, so pairing works on the
            // first run.
            try { c = Config.Load(); } catch { c = new Config(); }
            c.Server = server;
            c.DeviceId = id;
            c.SetKey(key);
            // The name returned by the server takes precedence over the requested one.
            c.Name = J.Str(r, "name", name);
            c.Save();

            Console.WriteLine("Spárované: zariadenie #" + id + " (" + c.Name + ") so serverom " + server);
            Console.WriteLine("Bežiaca služba si nové nastavenie načíta sama.");
            return 0;
        }

        /// <summary>
        /// Load is not guarded here, so a missing config ends in Main's error handling. Only the id
        /// and key are cleared; the server URL and name remain.
        /// </summary>
        static int Unpair()
        {
            Config c = Config.Load();
            c.DeviceId = 0;
            c.SetKey(null);
            c.Save();
            Console.WriteLine("Engine je odpárovaný. Zariadenie zmaž aj v administrácii tlače.");
            return 0;
        }

        static int Status()
		{
			// Bez správcu nevidí ani len zoznam priečinka s dátami
			if (!Config.IsDevData && !File.Exists(Config.FilePath) && Directory.Exists(Config.DataDir))
			{
				try { Directory.GetFiles(Config.DataDir); }
				catch (UnauthorizedAccessException) { Console.Error.WriteLine("Stav vidí len správca: spusti príkaz ako správca."); return 1; }
			}
			Config c = Config.Load();
			Console.WriteLine("Tlacomat Engine " + Config.Version);
            Console.WriteLine("Dáta:        " + Config.DataDir);
            Console.WriteLine("Server:      " + (c.Server == "" ? "-" : c.Server));
            Console.WriteLine("Zariadenie:  " + (c.DeviceId > 0 ? "#" + c.DeviceId + " (" + c.Name + ")" : "nespárované"));
            if (c.DeviceId > 0)
                Console.WriteLine("Kľúč:        " + (c.GetKey() != null ? "v poriadku" : "nedá sa dešifrovať - spáruj znova"));
            if (c.PrintToFileDir != "")
                Console.WriteLine("Tlač do súborov (vývoj): " + c.PrintToFileDir);

            try
            {
                // Any failure to query the service is reported as not installed.
                using (var sc = new ServiceController(Config.ServiceName))
                    Console.WriteLine("Služba:      " + sc.Status.ToString());
            }
            catch { Console.WriteLine("Služba:      nie je nainštalovaná"); }

            int queued = 0;
            // An unreadable journal is shown as 0 rather than aborting the status output.
            try { queued = Journal.Load().Count; } catch { }
            Console.WriteLine("Rozpracované tlače: " + queued);

            var conv = Converters.Available();
            // Lists only converters whose value is true; DefaultIfEmpty supplies the fallback text
            // when there are none.
            Console.WriteLine("Prevod dokumentov: " + string.Join(", ",
		        conv.Where(kv => (bool)kv.Value).Select(kv => kv.Key).DefaultIfEmpty("žiadny (iba PDF a obrázky)")));
            return 0;
        }

        /// <summary>
        /// Prints one line per spooler printer with its state, an optional detail, colour and
        /// duplex support and queue length.
        /// </summary>
        static int Printers()
        {
            foreach (string name in Spooler.Printers())
            {
                PrinterState st = Spooler.State(name);
                Console.WriteLine(name + "  [" + st.State + (st.Detail != "" ? ": " + st.Detail : "") + "]" +
                    "  farba " + (st.Color ? "áno" : "nie") + ", obojstranne " + (st.Duplex ? "áno" : "nie") +
                    ", vo fronte " + st.Queue);
            }
            return 0;
        }

        // ---------- Sken ----------

        // Testovací skener: stránky z priečinka ScanFromDir v nastavení.
        static void UseScanDir()
        {
            // A config load failure is ignored and FromDir keeps its current value; a null setting
            // becomes empty.
            try { Scanner.FromDir = Config.Load().ScanFromDir ?? ""; } catch { }
            if (Scanner.FromDir != "")
                Console.WriteLine("(testovací skener: " + Scanner.FromDir + ")");
        }

        static int Scanners()
        {
            UseScanDir();
            // Runs the listing through RunSta with a 30000 ms limit; a null result is reported as
            // WIA not answering.
            var list = Scanner.RunSta(Scanner.List, 30000);
            if (list == null) { Console.Error.WriteLine("WIA neodpovedá do 30 s."); return 1; }
            if (list.Count == 0)
                Console.WriteLine("Windows nepozná žiadny skener (WIA). Je zapnutý, pripojený a má ovládač?");
            foreach (var s in list)
                Console.WriteLine(s.Name + "  [sklo " + (s.Flatbed ? "áno" : "nie") + ", podávač " + (s.Feeder ? "áno" : "nie") + "]");
            return 0;
        }

        static int ScanTest(List<string> args)
        {
            // Returns the token after the given flag, or null when the flag is absent or last.
            string O(string name)
            {
                int k = args.IndexOf(name);
                return k >= 0 && k + 1 < args.Count ? args[k + 1] : null;
            }
            UseScanDir();
            var options = new ScanOptions
            {
                Feeder = args.Contains("--feeder"),
                Color = !args.Contains("--gray"),
                Dpi = int.TryParse(O("--dpi"), out int dpi) ? dpi : 300
            };
            // Defaults to kopia.pdf in the current directory; relative paths are made absolute so
            // that the final message shows the full path.
            string output = Path.GetFullPath(O("--out") ?? Path.Combine(Environment.CurrentDirectory, "kopia.pdf"));

            var sw = Stopwatch.StartNew();
            List<JpegPage> pages;
            try
            {
                // The limit is 600000 ms, ten minutes; the callback prints each page number as it
                // arrives.
                pages = Scanner.RunSta<List<JpegPage>>(
                    () => Scanner.Scan(options, n => Console.WriteLine("  strana " + n)), 600000);
            }
            catch (ScanException e)
            {
                Console.Error.WriteLine("Skenovanie zlyhalo (" + e.Reason + "): " + e.Message);
                return 1;
            }

            if (pages == null) { Console.Error.WriteLine("Skener neodpovedá do 10 minút."); return 1; }
            PdfWriter.Write(output, pages, options.Dpi);
            Console.WriteLine("Hotovo za " + sw.ElapsedMilliseconds + " ms: " + pages.Count + " str., " +
                (new FileInfo(output).Length / 1024) + " kB -> " + output);
            return 0;
        }

        // ---------- Súbor ----------

        static Tuple<IPages, string> Prepare(string file)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("Súbor neexistuje.");
            // "Report.DOCX" gives "docx".
            string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            if (!Docs.Known(ext))
                throw new DocException("unsupported", "Typ ." + ext + " sa netlačí.");

            string work = Path.Combine(Path.GetTempPath(), "tlac-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(work);
            try
            {
                string stored = Path.Combine(work, "src." + ext);
                File.Copy(file, stored);

                if (Docs.NeedsConversion(ext))
                {
                    var sw = Stopwatch.StartNew();
                    string pdfPath = Path.Combine(work, "doc.pdf");
                    Converters.ToPdf(stored, ext, pdfPath);
                    Console.WriteLine("Prevedené do PDF za " + sw.ElapsedMilliseconds + " ms");
                    return Tuple.Create(Docs.Open(pdfPath, "pdf"), work);
                }
                return Tuple.Create(Docs.Open(stored, ext), work);
            }
            catch
            {
                Cleanup(work);
                throw;
            }
        }

        /// <summary>
        /// Deletes recursively and swallows errors, so cleanup never hides the original exception
        /// or the command's result.
        /// </summary>
        static void Cleanup(string work)
        {
            try { Directory.Delete(work, true); } catch { }
        }

        static int Analyze(List<string> args)
        {
            if (args.Count < 2)
            {
                Console.Error.WriteLine("Použitie: TlacomatEngine.exe analyze <súbor> [priečinok pre náhľady]");
                return 2;
            }
            string thumbs = args.Count > 2 ? args[2] : Path.Combine(Environment.CurrentDirectory, "thumbs");
            Directory.CreateDirectory(thumbs);

            var sw = Stopwatch.StartNew();
            var prepared = Prepare(args[1]);
            try
            {
                using (IPages pages = prepared.Item1)
                {
                    Console.WriteLine("Strán: " + pages.Count);
                    // At most the first 24 pages get thumbnails; n is zero-based while file names
                    // count from one: page-001.png.
                    for (int n = 0; n < Math.Min(pages.Count, 24); n++)
                    {
                        byte[] png = Docs.Thumbnail(pages, n, 200, 80 * 1024);
                        File.WriteAllBytes(Path.Combine(thumbs, "page-" + (n + 1).ToString("000") + ".png"), png);
                        SizeF s = pages.Size(n);
                        // Multiplying by 0.254 gives millimetres when sizes are in hundredths of
                        // an inch: an A4 width of 827 prints as 210.
                        Console.WriteLine("  strana " + (n + 1) + ": " + (s.Width * 0.254).ToString("0") + " x " +
                            (s.Height * 0.254).ToString("0") + " mm, náhľad " + (png.Length / 1024) + " kB");
                    }
                }
            }
            finally
            {
                Cleanup(prepared.Item2);
            }
            Console.WriteLine("Hotovo za " + sw.ElapsedMilliseconds + " ms, náhľady v " + thumbs);
            return 0;
        }

        // ---------- Tlač ----------

        static int PrintTest(List<string> args)
        {
            if (args.Count < 3)
            {
                Console.Error.WriteLine("Použitie: TlacomatEngine.exe print-test <súbor> <tlačiareň> [--pages 1-3,5] [--copies N] [--gray] [--duplex long|short] [--to-file out.pdf]");
                return 2;
            }
            var prepared = Prepare(args[1]);
            string doc = "Tlac-0-test" + Guid.NewGuid().ToString("N").Substring(0, 6);
            PrintSpec spec;

            try
            {
                using (IPages pages = prepared.Item1)
                {
                    spec = new PrintSpec
                    {
                        Printer = args[2],
                        Doc = doc,
                        Color = !args.Contains("--gray"),
                        Duplex = O("--duplex") ?? "none"
                    };
                    spec.Pages = O("--pages") != null
                        ? Printing.ParsePages(O("--pages"), pages.Count)
                        : Enumerable.Range(1, pages.Count).ToList();
                    // A null page list means the --pages text was rejected; returning inside the
                    // try still runs the finally block and deletes the work folder.
                    if (spec.Pages == null)
                    {
                        Console.Error.WriteLine("Neplatné strany (dokument má " + pages.Count + ").");
                        return 2;
                    }
                    int copies;
                    // A missing, unparsable, zero or negative --copies value becomes 1.
                    spec.Copies = int.TryParse(O("--copies"), out copies) && copies > 0 ? copies : 1;
                    if (O("--to-file") != null)
                        spec.ToFile = Path.GetFullPath(O("--to-file"));

                    var sw = Stopwatch.StartNew();
                    // Returns the number of pages queued, which is printed with the elapsed time.
                    int queued = Printing.Print(pages, spec, null);
                    Console.WriteLine("Odoslané do fronty: " + queued + " str. za " + sw.ElapsedMilliseconds + " ms (" + doc + ")");
                }
            }
            finally
            {
                Cleanup(prepared.Item2);
            }

            // Do 2 minút počká, kým úloha opustí frontu Windows
            DateTime deadline = DateTime.UtcNow.AddMinutes(2);
            // Polls once a second for up to two minutes. A job that no longer appears in the queue
            // counts as printed; only the first matching job's problem detail is shown.
            while (DateTime.UtcNow < deadline)
            {
                var mine = Spooler.Jobs(spec.Printer).Where(j => j.Doc == doc).ToList();
                if (mine.Count == 0)
                {
                    Console.WriteLine("Úloha opustila frontu Windows (vytlačené).");
                    return 0;
                }
                if (mine[0].Problem)
                    Console.WriteLine("Vo fronte: " + mine[0].Detail);
                Thread.Sleep(1000);
            }
            Console.WriteLine("Úloha je vo fronte ešte po 2 minútach.");
            return 1;

            // A local function may be declared after the return and still be called above.
            string O(string name)
            {
                int i = args.IndexOf(name);
                return i >= 0 && i + 1 < args.Count ? args[i + 1] : null;
            }
        }

        // Pomocný nástroj: podpis požiadavky vyrobený ako v klientoch, na ručnú kontrolu
        static int Sign(List<string> args)
        {
            if (args.Count < 6) return 2;
            byte[] key = Api.DecodeKey(args[1]);
            byte[] body = Encoding.UTF8.GetBytes(args.Count > 6 ? args[6] : "");
            Console.WriteLine(Api.Signature(key, args[2], args[3], args[4], args[5], body));
            return 0;
        }

        /// <summary>
        /// Creates the engine service, or reconfigures its binPath when create fails. It returns 0
        /// even when start fails and only reports the start code.
        /// </summary>
        static int Install()
        {
            string binPath = Process.GetCurrentProcess().MainModule.FileName;
            Config.EnsureDataDir();
            if (Sc("create TlacomatEngine binPath= \"\\\"" + binPath + "\\\"\" start= auto DisplayName= \"Tlacomat Engine\"") != 0)
                Sc("config TlacomatEngine binPath= \"\\\"" + binPath + "\\\"\" start= auto");
            Sc("description TlacomatEngine \"Tlačový engine Tlačomat: tlač zo školského kiosku a stráženie tlačovej fronty.\"");
            Sc("failure TlacomatEngine reset= 86400 actions= restart/5000/restart/5000/restart/30000");

            int code = Sc("start TlacomatEngine");
            Console.WriteLine(code == 0 ? "Služba TlacomatEngine je nainštalovaná a beží." :
                "Služba je zaregistrovaná, štart vrátil kód " + code + ".");
            return 0;
        }

        /// <summary>
        /// The server service is removed first. The pause gives the engine time to stop before
        /// deletion; the exit code depends only on deleting the engine.
        /// </summary>
        static int Uninstall()
        {
            // Najprv lokálny webserver, potom engine
            Sc("stop TlacomatServer");
            Sc("delete TlacomatServer");
            Sc("stop TlacomatEngine");
            Thread.Sleep(1500);
            int code = Sc("delete TlacomatEngine");
            Console.WriteLine(code == 0 ? "Služba TlacomatEngine je odstránená." : "sc delete vrátil kód " + code + ".");
            return code == 0 ? 0 : 1;
        }

        /// <summary>
        /// Runs sc.exe from the system directory without a shell. Output is read to the end before
        /// waiting, so a full pipe cannot block the child; the wait is limited to 30 s.
        /// </summary>
        static int Sc(string arguments)
        {
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit(30000);
                return p.ExitCode;
            }
        }
    }

    /// <summary>
    /// Scanner description returned by Scanner.List; ToJson exposes name, feeder and flatbed but
    /// not Id.
    /// </summary>
    internal sealed class ScannerInfo
    {
        public string Name = "";
        public string Id = "";
        public bool Flatbed;
        public bool Feeder;

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "name", Name }, { "feeder", Feeder }, { "flatbed", Flatbed }
            };
        }
    }

    /// <summary>
    /// Scan settings passed to Scanner.Scan; defaults are 300 dpi, 100 pages and a 60 MiB byte
    /// limit.
    /// </summary>
    internal sealed class ScanOptions
    {
        public bool Feeder;
        public bool Color;
        public int Dpi = 300;
        public int MaxPages = 100;
        public long MaxBytes = 60L * 1024 * 1024;
    }

    /// <summary>
    /// Scan failure whose Reason ScanTest prints next to the message.
    /// </summary>
    internal sealed class ScanException : Exception
    {
        public readonly string Reason;
        public ScanException(string reason, string message) : base(message) { Reason = reason; }
    }
}

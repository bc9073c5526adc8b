/*
 * Enumerates WIA scanners and acquires pages from the first one, turning each transfer into a JPEG
 * page with a resolution attached. When FromDir is non-empty, both List and Scan skip WIA entirely
 * and serve the image files in that folder instead. Scan calls Find, which calls List, to choose
 * the device, then walks the WIA device list again to connect to the matching id. It writes
 * settings to the device root and to its first child item, transfers pages one by one, and maps
 * WIA error codes to ScanException reason keys and messages through Translate and Reason. Every
 * COM object it obtains is passed to Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace TlacomatEngine
{
    internal static class Scanner
    {
        /// <summary>
        /// Scan passes the format GUIDs below to Transfer; List and Scan create the device manager
        /// from the ProgID.
        /// </summary>
        private const string DeviceManager = "WIA.DeviceManager";
        private const string FormatJpeg    = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        private const string FormatBmp     = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>
        /// WIA property ids and values, matched by Prop against each property's PropertyID.
        /// </summary>
        private const int TypeScanner      = 1;
        private const int HandlingCaps     = 3086;
        private const int HandlingSelect   = 3088;
        private const int Pages            = 3096;
        private const int CapFeeder        = 1;
        private const int CapFlatbed       = 2;
        private const int SelectFeeder     = 1;
        private const int SelectFlatbed    = 2;
        private const int Intent           = 6146;
        private const int XRes             = 6147;
        private const int YRes             = 6148;
        private const int XPos             = 6149;
        private const int YPos             = 6150;
        private const int XExtent          = 6151;
        private const int YExtent          = 6152;
        private const int IntentColor      = 1;
        private const int IntentGray       = 2;

        /// <summary>
        /// Device HRESULTs compared as unsigned values by Translate and Reason.
        /// </summary>
        private const uint PaperJam        = 0x80210002u;
        private const uint PaperEmpty      = 0x80210003u;
        private const uint PaperProblem    = 0x80210004u;
        private const uint Offline         = 0x80210005u;
        private const uint Busy            = 0x80210006u;
        private const uint WarmingUp       = 0x80210007u;
        private const uint UserIntervention= 0x80210008u;
        private const uint NoDevice        = 0x80210015u;
        private const uint CoverOpen       = 0x80210016u;
        private const uint LampOff         = 0x80210017u;

        /// <summary>
        /// A4 size in inches: multiplied by DPI it gives the scan extent in pixels, and a test
        /// image's pixel width divided by A4W gives its DPI.
        /// </summary>
        private const double A4W = 8.27, A4H = 11.69;

        // Volanie WIA na vlákne STA s časovým limitom.
        public static T RunSta<T>(Func<T> f, int timeoutMs, T timedOut = default)
        {
            // Set before the thread starts, so a call that finishes without assigning still yields
            // timedOut.
            var result = timedOut;
            Exception error = null;
            var t = new Thread(() => { try { result = f(); } catch (Exception e) { error = e; } })
                        { IsBackground = true, Name = "wia" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // On timeout Join returns false and timedOut is returned while the background thread
            // keeps running, and its later result is discarded. An exception caught on the worker
            // thread is rethrown here, on the caller's thread.
            return t.Join(timeoutMs) ? (error != null ? throw error : result) : timedOut;
        }

        // Testovací režim: obrázky z FromDir sa odovzdajú, akoby ich naskenoval skener.
        public static string FromDir = "";

        /// <summary>
        /// In test mode it returns a single fake device with id "dir" that reports both a feeder
        /// and a flatbed.
        /// </summary>
        public static List<ScannerInfo> List()
        {
            var list = new List<ScannerInfo>();
            if (FromDir != "")
            {
                list.Add(new ScannerInfo { Name = "Testovací skener (" + FromDir + ")", Id = "dir", Feeder = true, Flatbed = true });
                return list;
            }
            var type = Type.GetTypeFromProgID(DeviceManager);
            if (type == null) return list;
            dynamic dm = Activator.CreateInstance(type);
            try
            {
                foreach (dynamic info in dm.DeviceInfos)
                {
                    // Entries that are not scanners are released and skipped, so they never appear
                    // in the list.
                    if ((int)info.Type != TypeScanner) { Release(info); continue; }
                    var s = new ScannerInfo { Id = (string)info.DeviceID, Name = Str(PropByName(info.Properties, "Name")) };
                    // Flatbed defaults to true and Feeder to false, so a device that reports no
                    // capabilities or fails to connect is listed as flatbed-only.
                    s.Flatbed = true;

                    try
                    {
                        dynamic probe = info.Connect();
                        var caps = Int(Prop(probe.Properties, HandlingCaps), 0);
                        // A capability value of 0 keeps the defaults. For example, caps 3 sets
                        // both flags, while caps 1 sets Feeder true and Flatbed false.
                        if (caps != 0) { s.Feeder = (caps & CapFeeder) != 0; s.Flatbed = (caps & CapFlatbed) != 0; }
                        Release(probe);
                    }
                    catch (COMException) { }

                    list.Add(s);
                    Release(info);
                }
            }
            finally
            {
                Release(dm);
            }
            return list;
        }

        /// <summary>
        /// Returns the first scanner in enumeration order, or null when there are none.
        /// </summary>
        public static ScannerInfo Find() => List().FirstOrDefault();

        // =====================================================================
        // Po jednej strane: nastavenie, ktoré WIA naozaj prijalo, sa prečíta späť a použije sa jeho DPI.
        //
        // Testovací režim odovzdá obrázky z FromDir, akoby ich naskenoval skener.
        // =====================================================================
        public static List<JpegPage> Scan(ScanOptions o, Action<int> page, Func<bool> stop = null)
        {
            // In test mode the stop callback is not consulted.
            if (FromDir != "") return ScanDir(o, page);

            var type = Type.GetTypeFromProgID(DeviceManager);
            if (type == null)
                throw new ScanException("scanner_missing", "Windows nemá WIA (Windows Image Acquisition).");

            var pages = new List<JpegPage>();
            long bytes = 0;

            dynamic dm = Activator.CreateInstance(type);
            dynamic item = null;
            try
            {
                // Find enumerates and probe-connects through its own device manager, and here only
                // its Id is used to pick the device from dm.
                var selected = Find() ?? throw new ScanException("scanner_missing", "Skener nie je pripojený.");
                foreach (dynamic info in dm.DeviceInfos)
                {
                    if ((string)info.DeviceID == selected.Id)
                        item = Wia(() => info.Connect());
                    Release(info);
                    if (item != null) break;
                }
                if (item == null) throw new ScanException("scanner_missing", "Skener nie je pripojený.");

                // The feeder check uses the capabilities List read during its probe.
                if (o.Feeder && !selected.Feeder)
                    throw new ScanException("scanner_error", "Skener nemá podávač.");

                // --- zariadenie: nastavenia idú na koreň položky ---
                Set(item.Properties, HandlingSelect, o.Feeder ? SelectFeeder : SelectFlatbed);
                // The page-count property is written only in feeder mode.
                if (o.Feeder)
                    Set(item.Properties, Pages, 1);

                dynamic src = null;
                // Only the first child item is used as the scan source.
                foreach (dynamic it in item.Items) { src = it; break; }
                if (src == null) throw new ScanException("scanner_error", "Skener neponúka nič na skenovanie.");

                Set(src.Properties, Intent, o.Color ? IntentColor : IntentGray);
                Set(src.Properties, XRes, o.Dpi);
                Set(src.Properties, YRes, o.Dpi);
                // The resolution is read back after setting it, because the device may round or
                // reject the request. If the property is missing, the requested o.Dpi is used.
                int xDpi = Int(Prop(src.Properties, XRes), o.Dpi);
                int yDpi = Int(Prop(src.Properties, YRes), o.Dpi);
                Set(src.Properties, XPos, 0);
                Set(src.Properties, YPos, 0);
                // At 300 DPI this requests 2481 × 3507 pixels, and SetMax lowers each value to the
                // device's range maximum when it has one.
                SetMax(src.Properties, XExtent, (int)Math.Round(A4W * xDpi));
                SetMax(src.Properties, YExtent, (int)Math.Round(A4H * yDpi));

                // Najprv sa pýta JPEG; ak ho zariadenie pri prvej strane odmietne, skúsi sa BMP.
                var format = FormatJpeg;

                // The loop ends in one of four ways: MaxPages is reached, a flatbed scan completes
                // one page, the stop callback returns true, or the feeder reports that it is
                // empty.
                while (pages.Count < o.MaxPages)
                {
                    dynamic data;
                    try
                    {
                        data = src.Transfer(format);
                    }
                    catch (COMException e) when (e.HResult == unchecked((int)PaperEmpty) && o.Feeder)
                    {
                        // An empty feeder before any page is an error, but once at least one page
                        // exists it means the stack is finished, and the pages collected so far
                        // are returned.
                        if (pages.Count == 0) throw new ScanException("scanner_empty", "V podávači nie je papier.");
                        break;
                    }
                    catch (COMException e)
                    when (format == FormatJpeg && pages.Count == 0 && Reason((uint)e.HResult) == "scanner_error")
                    {
                        // Only on the first page, and only for an HRESULT that Reason does not
                        // recognise, the loop retries with BMP. continue does not add a page, so
                        // the retry scans the same sheet again, and a second failure with BMP
                        // falls through to Translate.
                        format = FormatBmp;
                        continue;
                    }
                    catch (COMException e)
                    {
                        // Any other device failure aborts the scan, and pages already collected
                        // are dropped.
                        throw Translate(e);
                    }

                    var raw = (byte[])data.FileData.BinaryData;

                    // Nech je zdroj čokoľvek, tu sa zmení na JPEG.
                    var jpg = PdfWriter.ToJpeg(raw, !o.Color, 85);

                    // Dbl returns 0 when the property is unreadable, so that case also falls back
                    // to the read-back xDpi on the next line.
                    double res = Dbl(() => data.HorizontalResolution);
                    jpg.Dpi = res >= 50 ? (int)Math.Round(res) : xDpi;   // niektoré zariadenia vracajú rozlíšenie 0

                    Release(data);
                    // The size limit applies to the running total of encoded JPEG bytes, not per
                    // page. Exceeding it throws and discards every page.
                    bytes += jpg.Data.Length;
                    if (bytes > o.MaxBytes)
                        throw new ScanException("scan_too_large", "Sken je príliš veľký.");

                    pages.Add(jpg);
                    // The callback receives the one-based count of pages collected so far.
                    page?.Invoke(pages.Count);

                    // Pokračuje, kým skener neusúdi, že je koniec (hárky z podávača došli) — dokument s premenlivým počtom strán
                    if (!o.Feeder || stop?.Invoke() == true) break;
                }

                // On exceptions src is not released here, but item and dm are still released in
                // finally.
                Release(src);
                return pages;
            }
            finally
            {
                if (item != null) Release(item);
                Release(dm);
            }
        }

        // ================================================= test
        private static List<JpegPage> ScanDir(ScanOptions o, Action<int> page)
        {
            // A missing folder is treated like an empty one. Files are filtered by extension
            // case-insensitively and ordered by name ignoring case, so the order is stable from
            // run to run.
            var files = Directory.Exists(FromDir)
                ? Directory.GetFiles(FromDir).Where(f => new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" }
                    .Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
            if (files.Count == 0)
                throw new ScanException(o.Feeder ? "scanner_empty" : "scanner_error", "V priečinku testovacieho skenera nie sú obrázky.");

            var pages = new List<JpegPage>();
            long bytes = 0;
            // Flatbed mode takes only the first file, matching a real flatbed scan that yields a
            // single page.
            foreach (var f in files.Take(o.Feeder ? o.MaxPages : 1))
            {
                Thread.Sleep(400);   // ako keby skener bežal
                var raw = File.ReadAllBytes(f);
                JpegPage jpg;
                using (var img = System.Drawing.Image.FromStream(new MemoryStream(raw)))
                {
                    // Colour pages re-encode the raw bytes, and grey pages are encoded from the
                    // decoded image with the grey flag set.
                    jpg = o.Color ? PdfWriter.ToJpeg(raw, false, 85) : PdfWriter.Encode(img, true, 85);
                    // The DPI assumes the image spans the A4 width, for example 2480 px / 8.27 ≈
                    // 300. It is clamped to at least 30.
                    jpg.Dpi = Math.Max(30, (int)Math.Round(img.Width / A4W));
                }
                bytes += jpg.Data.Length;
                if (bytes > o.MaxBytes) throw new ScanException("scan_too_large", "Sken je príliš veľký.");
                pages.Add(jpg);
                page?.Invoke(pages.Count);
            }
            return pages;
        }

        // ================================================= chyby WIA
        private static ScanException Translate(COMException e)
        {
            // The reason key comes from Reason, while the message is chosen here, so the two
            // switches must agree on the codes they list.
            var reason = Reason((uint)e.HResult);
            string text;
            switch ((uint)e.HResult)
            {
                case PaperJam:        text = "Papier sa zasekol v podávači."; break;
                case PaperEmpty:      text = "Na skle ani v podávači nie je papier."; break;
                case PaperProblem:    text = "Problém s papierom v podávači."; break;
                case Offline:         text = "Skener nie je pripojený."; break;
                case Busy:
                case WarmingUp:       text = "Skener je zaneprázdnený alebo sa zahrieva."; break;
                case UserIntervention:text = "Skener čaká na obsluhu."; break;
                case NoDevice:        text = "Skener nie je pripojený."; break;
                case CoverOpen:       text = "Veko skenera je otvorené."; break;
                case LampOff:         text = "Lampa skenera je vypnutá."; break;
                // Unknown codes are shown as eight uppercase hex digits of the unsigned HRESULT.
                default:              text = "Skener hlási chybu 0x" + ((uint)e.HResult).ToString("X8") + "."; break;
            }
            return new ScanException(reason, text);
        }

        /// <summary>
        /// Any code not listed returns scanner_error, which is the only reason that lets Scan fall
        /// back from JPEG to BMP.
        /// </summary>
        private static string Reason(uint hr)
        {
            switch (hr)
            {
                case PaperJam: case PaperProblem: return "scanner_jam";
                case PaperEmpty:                  return "scanner_empty";
                case Offline: case NoDevice:      return "scanner_missing";
                case CoverOpen: case Busy: case WarmingUp: case UserIntervention: return "scanner_busy";
                default:                          return "scanner_error";
            }
        }

        /// <summary>
        /// Wraps a single COM call so that its COMException surfaces as a translated ScanException.
        /// </summary>
        private static object Wia(Func<object> f)
        {
            try { return f(); }
            catch (COMException e) { throw Translate(e); }
        }

        // ================================================= pomôcky WIA
        private static object Prop(dynamic props, int id)
        {
            // Linear search. The first property with a matching id wins, and null means the device
            // does not expose it.
            foreach (dynamic p in props)
                if ((int)p.PropertyID == id) return p;
            return null;
        }

        private static object PropByName(dynamic props, string name)
        {
            foreach (dynamic p in props)
                if ((string)p.Name == name) return p;
            return null;
        }

        /// <summary>
        /// Missing properties, read-only properties and rejected values are ignored without error,
        /// so callers must read the value back when they depend on it.
        /// </summary>
        private static void Set(dynamic props, int id, int value)
        {
            var item = Prop(props, id);
            if (item == null) return;
            try
            {
                if (!(bool)item.IsReadOnly) item.Value = value;
            }
            catch (COMException) { }            // zariadenie túto hodnotu nepodporuje
            catch (ArgumentException) { }
        }

        private static void SetMax(dynamic props, int id, int value)
        {
            var item = Prop(props, id);
            if (item == null) return;
            try
            {
                // Clamping applies only when SubType is 1 and its maximum is read. A binder
                // failure here leaves the property unchanged.
                if ((int)item.SubType == 1) value = Math.Min(value, (int)item.SubTypeMax);
                if (!(bool)item.IsReadOnly) item.Value = value;
            }
            catch (COMException) { }
            catch (ArgumentException) { }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        }

        private static int Int(dynamic p, int fallback)
        {
            if (p == null) return fallback;
            // Any conversion failure, including a null or non-numeric value, yields the fallback.
            try { return Convert.ToInt32(p.Value); } catch { return fallback; }
        }

        private static string Str(dynamic p)
        {
            if (p == null) return "";
            try { return Convert.ToString(p.Value) ?? ""; } catch { return ""; }
        }

        private static double Dbl(Func<object> f)
        {
            // Any failure in the getter or in the conversion yields 0.
            try { return Convert.ToDouble(f()); } catch { return 0; }
        }

        private static void Release(object o)
        {
            try
            {
                // Non-COM objects and null are skipped, and failures during release are swallowed,
                // so cleanup in finally blocks cannot throw.
                if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
            }
            catch { }
        }
    }
}

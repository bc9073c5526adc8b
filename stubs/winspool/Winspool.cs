// Náhrada za winspool.drv (tlačový spooler Windows, src/Engine/Winspool.cs): tie isté členy nad CUPS,
// spoolerom, ktorý beží tu (libcups.so.2). Stavy CUPS prekladá na bity winspool: úloha held → JOB_STATUS_PAUSED,
// stopped → JOB_STATUS_ERROR, processing → JOB_STATUS_PRINTING; zastavená fronta → PRINTER_STATUS_PAUSED,
// printer-state-reasons s offline → PRINTER_STATUS_OFFLINE, s media-empty → PRINTER_STATUS_PAPER_OUT.
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;

namespace TlacomatEngine
{
    internal static class Winspool
    {
        const string Cups = "libcups.so.2";

        [StructLayout(LayoutKind.Sequential)]
        struct CupsJob { public int Id; public IntPtr Dest, Title, User, Format; public int State, Size, Priority; public long Completed, Created, Processing; }

        [StructLayout(LayoutKind.Sequential)]
        struct CupsDest { public IntPtr Name, Instance; public int IsDefault, NumOptions; public IntPtr Options; }

        [DllImport(Cups)] static extern int cupsGetJobs2(IntPtr http, out IntPtr jobs, string name, int myJobs, int whichJobs);
        [DllImport(Cups)] static extern void cupsFreeJobs(int count, IntPtr jobs);
        [DllImport(Cups)] static extern int cupsCancelJob2(IntPtr http, string name, int id, int purge);
        [DllImport(Cups)] static extern IntPtr cupsGetNamedDest(IntPtr http, string name, string instance);
        [DllImport(Cups)] static extern IntPtr cupsGetOption(string name, int count, IntPtr options);
        [DllImport(Cups)] static extern void cupsFreeDests(int count, IntPtr dests);
        [DllImport(Cups)] static extern int cupsGetDests(out IntPtr dests);

        static readonly object Gate = new object();
        static List<string> known;

        /// Fronty CUPS. PrinterSettings.InstalledPrinters pod Mono pri každom volaní nanovo plní zdieľanú tabuľku
        /// tlačiarní bez zámku a tlač na inom vlákne potom zlyhá („No printers are installed.“); preto sa volá,
        /// len keď CUPS hlási iné fronty ako naposledy (inak by Mono novú frontu nepoznalo).
        public static List<string> Printers()
        {
            var list = new List<string>();
            int n = cupsGetDests(out IntPtr arr);
            for (int i = 0; i < n; i++)
            {
                var d = Marshal.PtrToStructure<CupsDest>(arr + i * Marshal.SizeOf<CupsDest>());
                if (d.Instance == IntPtr.Zero) list.Add(Marshal.PtrToStringAnsi(d.Name));
            }
            if (n > 0) cupsFreeDests(n, arr);
            lock (Gate)
                if (known == null || !list.SequenceEqual(known))
                {
                    known = list;
                    GC.KeepAlive(PrinterSettings.InstalledPrinters);
                }
            return list;
        }

        /// Stav tlačiarne ako PRINTER_INFO_2.Status a počet úloh vo fronte; false, ak CUPS tlačiareň nepozná.
        public static bool Printer(string name, out int status, out int jobs)
        {
            status = 0; jobs = 0;
            IntPtr p = cupsGetNamedDest(IntPtr.Zero, name, null);
            if (p == IntPtr.Zero) return false;
            var d = Marshal.PtrToStructure<CupsDest>(p);
            string state = Marshal.PtrToStringAnsi(cupsGetOption("printer-state", d.NumOptions, d.Options)) ?? "";
            string reasons = Marshal.PtrToStringAnsi(cupsGetOption("printer-state-reasons", d.NumOptions, d.Options)) ?? "";
            cupsFreeDests(1, p);
            if (state == "5") status |= 0x1;            // stopped → PRINTER_STATUS_PAUSED
            else if (state == "4") status |= 0x400;     // processing → PRINTER_STATUS_PRINTING
            if (reasons.Contains("offline")) status |= 0x80;
            if (reasons.Contains("media-empty")) status |= 0x10;
            jobs = Jobs(name).Count;
            return true;
        }

        /// Aktívne úlohy vo fronte (ako EnumJobs úrovne 2). CUPS nehlási strany ani text stavu úlohy.
        public static List<QueueJob> Jobs(string name)
        {
            var list = new List<QueueJob>();
            int n = cupsGetJobs2(IntPtr.Zero, out IntPtr arr, name, 0, 0);
            for (int i = 0; i < n; i++)
            {
                var j = Marshal.PtrToStructure<CupsJob>(arr + i * Marshal.SizeOf<CupsJob>());
                list.Add(new QueueJob
                {
                    Printer = name, Id = j.Id,
                    Doc = Marshal.PtrToStringAnsi(j.Title) ?? "", Owner = Marshal.PtrToStringAnsi(j.User) ?? "",
                    Submitted = DateTimeOffset.FromUnixTimeSeconds(j.Created).UtcDateTime,
                    Mask = j.State == 4 ? 0x1 : j.State == 6 ? 0x2 : j.State == 5 ? 0x10 : 0   // held, stopped, processing
                });
            }
            if (n > 0) cupsFreeJobs(n, arr);
            return list;
        }

        /// Zmaže úlohu z fronty (SetJob JOB_CONTROL_DELETE).
        public static bool Delete(string printer, int id)
        {
            return cupsCancelJob2(IntPtr.Zero, printer, id, 0) < 0x100;   // IPP successful-ok*
        }
    }
}

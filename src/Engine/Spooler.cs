/*
 * Reports printers and their queues to the rest of the engine. Names, status bits, job counts, job
 * lists and deletion go through Winspool, while colour and duplex come from PrinterSettings. State
 * reduces the spooler's status word to one PrinterState by taking the first matching row of
 * Statuses, falling back to printing or ready by queue length. QueueJob does the same for a job's
 * status bits: it gives the first matching problem text, or else the driver's own text.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace TlacomatEngine
{
    /// Stav tlačiarne pre server (poll) a príkaz printers.
    internal sealed class PrinterState
    {
        /// <summary>
        /// Remains missing whenever Spooler.State has no name or cannot find or open the printer.
        /// </summary>
        public string State = "missing";    // ready | printing | paused | offline | error | missing
        public string Detail = "";          // veta pre človeka, ak je problém
        public bool Color;
        public bool Duplex;
        public int Queue;                   // počet úloh vo fronte

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "state", State }, { "detail", Detail }, { "color", Color }, { "duplex", Duplex }, { "queue", Queue }
            };
        }
    }

    /// Úloha vo fronte tlačiarne (JOB_INFO_2).
    internal sealed class QueueJob
    {
        public string Printer = "";
        public int Id;
        public string Doc = "";
        public string Owner = "";
        public int TotalPages;
        public int PagesPrinted;
        public DateTime? Submitted;
        public int Mask;                    // bity JOB_STATUS_*
        public string StatusText = "";      // text stavu od ovládača

        // JOB_STATUS_*: pozastavená, chyba, offline, bez papiera, blokovaná, čaká na obsluhu
        static readonly (int Bit, string Text)[] Problems =
        {
            (0x40, "V tlačiarni došiel papier."), (0x20, "Tlačiareň je vypnutá alebo odpojená."),
            (0x400, "Tlačiareň čaká na obsluhu."), (0x2, "Tlačiareň hlási chybu."),
            (0x200, "Úloha je zablokovaná vo fronte."), (0x1, "Úloha je pozastavená."),
        };

        /// <summary>
        /// True when any listed bit is set; status bits outside the Problems table never count.
        /// </summary>
        public bool Problem { get { return Problems.Any(p => (Mask & p.Bit) != 0); } }

        public string Detail
        {
            // Table order decides which text wins: with paper out (0x40) and error (0x2) both set,
            // the paper message is returned. With no listed bit, the driver's StatusText, possibly
            // empty, is used.
            get { return Problems.Where(p => (Mask & p.Bit) != 0).Select(p => p.Text).FirstOrDefault() ?? StatusText; }
        }
    }

    /// <summary>
    /// Tlačiarne a ich fronty. Schopnosti cez System.Drawing.Printing, zoznam, stav, úlohy a mazanie
    /// cez Winspool (winspool.drv na Windowse, náhrada nad CUPS inde).
    /// </summary>
    internal static class Spooler
    {
        // PRINTER_STATUS_*: prvý zhodný určí stav
        static readonly (int Bits, string State, string Detail)[] Statuses =
        {
            (0x1, "paused", "Tlač je pozastavená."),
            (0x80 | 0x1000 | 0x800000, "offline", "Tlačiareň je vypnutá alebo odpojená."),
            (0x10, "error", "V tlačiarni došiel papier."),
            (0x8, "error", "V tlačiarni sa zasekol papier."),
            (0x40000, "error", "V tlačiarni došiel toner."),
            (0x400000, "error", "Tlačiareň má otvorený kryt."),
            (0x100000 | 0x800 | 0x40 | 0x20, "error", "Tlačiareň čaká na obsluhu."),
            (0x2, "error", "Tlačiareň hlási chybu."),
            (0x400 | 0x4000, "printing", ""),
        };

        public static List<string> Printers()
        {
            return Winspool.Printers();
        }

        public static bool Exists(string name)
        {
            // The name match ignores case, and an empty name is never found; each call enumerates
            // the installed printers anew.
            return !string.IsNullOrEmpty(name) && Printers().Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        /// (farba, obojstranná tlač)
        public static Tuple<bool, bool> Caps(string name)
        {
            // Nothing here checks the name; State calls Caps only after Exists and
            // Winspool.Printer have succeeded.
            var ps = new PrinterSettings { PrinterName = name };
            return Tuple.Create(ps.SupportsColor, ps.CanDuplex);
        }

        public static PrinterState State(string name)
        {
            if (string.IsNullOrEmpty(name)) return new PrinterState { Detail = "Nie je vybratá tlačiareň." };
            // A printer that is listed but cannot be opened is also reported as not installed.
            if (!Exists(name) || !Winspool.Printer(name, out int status, out int jobs))
                return new PrinterState { Detail = "Tlačiareň nie je nainštalovaná." };
            var caps = Caps(name);
            // The default comes from queue length: 2 jobs and no status bits gives printing, 0
            // jobs gives ready.
            var st = new PrinterState { State = jobs > 0 ? "printing" : "ready", Color = caps.Item1, Duplex = caps.Item2, Queue = jobs };
            // The first matching row wins: status 0x1|0x10 (paused and paper out) reports paused,
            // since that row comes first; the printing row is last, so any problem bit overrides
            // it.
            foreach (var s in Statuses)
                if ((status & s.Bits) != 0) { st.State = s.State; st.Detail = s.Detail; break; }
            return st;
        }

        public static List<QueueJob> Jobs(string name)
        {
            // An empty name yields an empty list without touching the spooler.
            return string.IsNullOrEmpty(name) ? new List<QueueJob>() : Winspool.Jobs(name);
        }

        public static bool Delete(QueueJob job)
        {
            // Uses the printer and id stored in the job itself, so a QueueJob returned by Jobs can
            // be passed straight back.
            return Winspool.Delete(job.Printer, job.Id);
        }
    }
}

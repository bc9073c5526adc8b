/*
 * Wraps the Win32 print spooler calls for printer status, queued jobs and job deletion. Each
 * public method opens the printer through Open, which returns IntPtr.Zero on failure, and closes
 * the handle in finally. Variable-sized results come from Read, which calls a GetPrinter or
 * EnumJobs callback with a growing unmanaged buffer; the caller reads fields from that buffer and
 * then frees it. Printer names come from System.Drawing instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;

namespace TlacomatEngine
{
    /// Tlačový spooler Windows (winspool.drv): stav tlačiarne, úlohy vo fronte a ich mazanie.
    internal static class Winspool
    {
        /// <summary>
        /// Status and job reads open the printer with use access; only Delete asks for full access.
        /// </summary>
        const int AccessUse = 0x8, AccessAll = 0xF000C;                 // PRINTER_ACCESS_USE, PRINTER_ALL_ACCESS
        const int JobControlDelete = 5, WorkOffline = 0x400, StatusOffline = 0x80, InsufficientBuffer = 122;

        /// <summary>
        /// Must match PRINTER_DEFAULTS field for field; a null Datatype and zero DevMode leave the
        /// printer's own defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PrinterDefaults { public string Datatype; public IntPtr DevMode; public int DesiredAccess; }

        /// <summary>
        /// Field order and types must match JOB_INFO_2W exactly, because PtrToStructure lays this
        /// struct over raw buffer bytes; string fields are read from pointers into that buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JobInfo2
        {
            public int JobId;
            public string PrinterName, MachineName, UserName, Document, NotifyName, Datatype, PrintProcessor, Parameters, DriverName;
            public IntPtr DevMode;
            public string StatusText;
            public IntPtr SecurityDescriptor;
            public int Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
            public short Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;   // SYSTEMTIME Submitted (UTC)
            public int Time, PagesPrinted;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr printer, ref PrinterDefaults defaults);
        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
        static extern bool GetPrinter(IntPtr printer, int level, IntPtr buffer, int size, out int needed);
        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
        static extern bool EnumJobs(IntPtr printer, int firstJob, int count, int level, IntPtr buffer, int size, out int needed, out int returned);
        [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
        static extern bool SetJob(IntPtr printer, int jobId, int level, IntPtr job, int command);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr printer);

        /// Nainštalované tlačiarne (System.Drawing ich číta cez EnumPrinters).
        public static List<string> Printers()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }

        /// <summary>
        /// Lets Read drive either GetPrinter or EnumJobs with the same query-size-then-fill
        /// pattern.
        /// </summary>
        delegate bool Fill(IntPtr buffer, int size, out int needed);

        /// Stav tlačiarne (PRINTER_INFO_2.Status, „pracovať offline“ pridané ako PRINTER_STATUS_OFFLINE)
        /// a počet úloh vo fronte; false, ak sa tlačiareň nedá otvoriť.
        public static bool Printer(string name, out int status, out int jobs)
        {
            status = 0; jobs = 0;
            // buf starts at zero so the finally can free it even when Read throws; FreeHGlobal
            // does nothing with IntPtr.Zero.
            IntPtr h = Open(name, AccessUse), buf = IntPtr.Zero;
            if (h == IntPtr.Zero) return false;
            try
            {
                buf = Read((IntPtr b, int s, out int need) => GetPrinter(h, 2, b, s, out need));
                int at = 13 * IntPtr.Size;              // za 13 ukazovateľmi: Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs
                // Each field after the pointers is 4 bytes, so Status sits at +20 and cJobs at
                // +24; in a 64-bit process at is 104, giving offsets 124 and 128.
                status = Marshal.ReadInt32(buf, at + 20);
                // The work-offline attribute is folded in as the offline status bit, which
                // Spooler's table reports as offline.
                if ((Marshal.ReadInt32(buf, at) & WorkOffline) != 0) status |= StatusOffline;
                jobs = Marshal.ReadInt32(buf, at + 24);
                return true;
            }
            finally { Marshal.FreeHGlobal(buf); ClosePrinter(h); }
        }

        /// Úlohy vo fronte (EnumJobs úrovne 2); prázdny zoznam, ak sa tlačiareň nedá otvoriť.
        public static List<QueueJob> Jobs(string name)
        {
            var list = new List<QueueJob>();
            IntPtr h = Open(name, AccessUse), buf = IntPtr.Zero;
            if (h == IntPtr.Zero) return list;
            try
            {
                // Entries sit back to back at the start of the buffer, each SizeOf(JobInfo2)
                // bytes, and their strings lie later in the same buffer, so it must stay allocated
                // until the loop ends.
                int n = 0, size = Marshal.SizeOf(typeof(JobInfo2));
                // Asks for up to 10000 jobs starting from the first; n is captured by the lambda
                // and holds the count from the last, successful call.
                buf = Read((IntPtr b, int s, out int need) => EnumJobs(h, 0, 10000, 2, b, s, out need, out n));
                for (int i = 0; i < n; i++)
                {
                    var j = (JobInfo2)Marshal.PtrToStructure(buf + i * size, typeof(JobInfo2));
                    // A zero Year means no submit time and gives null; otherwise the SYSTEMTIME
                    // fields become a UTC DateTime.
                    list.Add(new QueueJob
                    {
                        Printer = name, Id = j.JobId, Doc = j.Document ?? "", Owner = j.UserName ?? "",
                        TotalPages = j.TotalPages, PagesPrinted = j.PagesPrinted, Mask = j.Status, StatusText = j.StatusText ?? "",
                        Submitted = j.Year == 0 ? (DateTime?)null
                            : new DateTime(j.Year, j.Month, j.Day, j.Hour, j.Minute, j.Second, j.Milliseconds, DateTimeKind.Utc)
                    });
                }
            }
            finally { Marshal.FreeHGlobal(buf); ClosePrinter(h); }
            return list;
        }

        /// Zmaže úlohu z fronty (SetJob JOB_CONTROL_DELETE); cudzie úlohy smie mazať len správca (služba).
        public static bool Delete(string printer, int id)
        {
            IntPtr h = Open(printer, AccessAll);
            if (h == IntPtr.Zero) return false;
            // Level 0 with no structure makes SetJob carry out only the delete command.
            try { return SetJob(h, id, 0, IntPtr.Zero, JobControlDelete); }
            finally { ClosePrinter(h); }
        }

        static IntPtr Open(string name, int access)
        {
            var d = new PrinterDefaults { DesiredAccess = access };
            // On failure only IntPtr.Zero comes back; the Win32 error is not kept.
            return OpenPrinter(name, out IntPtr h, ref d) ? h : IntPtr.Zero;
        }

        /// Dvojité volanie winspool: najprv veľkosť, potom údaje; ak medzitým narástli, znova.
        static IntPtr Read(Fill fill)
        {
            IntPtr buf = IntPtr.Zero;
            int size = 0;
            // The first call passes a zero buffer of size 0, which fails with insufficient buffer
            // and reports the size needed; if needed is 1200, 1200 bytes are allocated and the
            // call is repeated. If the data grew in between, that call fails the same way and the
            // buffer grows again.
            while (!fill(buf, size, out int needed))
            {
                int err = Marshal.GetLastWin32Error();
                // The old buffer is freed before either a throw or a reallocation, so neither path
                // leaks; on the first pass it is zero.
                Marshal.FreeHGlobal(buf);
                // Any other error, such as access denied, reaches the caller as a Win32Exception.
                if (err != InsufficientBuffer) throw new Win32Exception(err);
                buf = Marshal.AllocHGlobal(size = needed);
            }
            return buf;
        }
    }
}

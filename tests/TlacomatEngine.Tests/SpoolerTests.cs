/*
 * Exercises printing to the CUPS test queue tlacotest. The print-test CLI writes PostScript, which
 * Ghostscript renders back so the tests can check page count and pixel content. Other facts check
 * error exits, State queries made from a second thread while Printing.Print runs, and listing and
 * deleting a foreign job in a held queue. Each test instance gets its own temp folder, deleted in
 * Dispose.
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
    public class SpoolerTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "spool-" + Guid.NewGuid().ToString("N"));

        public SpoolerTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Fails the test on a non-zero exit and returns stdout followed by stderr.
        /// </summary>
        static string Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, exe + " " + args + ": " + o);
                return o;
            }
        }

        /// <summary>
        /// Page 1 is 413×585 px with the left 206 px black. The bitmap is then rotated 90°
        /// clockwise to 585×413, which is landscape with the black half on top. Both pages are
        /// written at 50 dpi.
        /// </summary>
        string Pdf()
        {
            var pdf = Path.Combine(dir, "x.pdf");
            using (var bmp = new Bitmap(413, 585))   // A4 pri 50 dpi, ľavá polovica čierna; 2. strana na šírku
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 0, 0, 206, 585);
                var page = PdfWriter.Encode(bmp, false);
                bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);   // čierna hore
                PdfWriter.Write(pdf, new[] { page, PdfWriter.Encode(bmp, false) }, 50);
            }
            return pdf;
        }

        [Fact]
        public void PrintTestSpoolsPagesTimesCopiesWithTheirContent()
        {
            var ps = Path.Combine(dir, "out.ps");

            // 2 pages × 2 copies must reach the spool as 4 pages.
            var r = Cli.Run("print-test", Pdf(), "tlacotest", "--pages", "1-2", "--copies", "2", "--to-file", ps, "--data", dir);

            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("Odoslané do fronty: 4 str.", r.Out);
            Assert.EndsWith("Úloha opustila frontu Windows (vytlačené).", r.Out.Trim());
            // Ghostscript renders each PostScript page to p1.png, p2.png and so on at 20 dpi in
            // grayscale.
            Run("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=pnggray -r20 -sOutputFile=" + dir + "/p%d.png " + ps);
            Assert.Equal(4, Directory.GetFiles(dir, "p*.png").Length);
            // p3 is page 1 of the second copy. Dark at 2/5 of the width and light at 3/5 means the
            // black half spans the full left half.
            using (var png = new Bitmap(Path.Combine(dir, "p3.png")))   // strana celá, nie orezaná ani prázdna
            {
                Assert.True(png.GetPixel(png.Width * 2 / 5, png.Height / 2).GetBrightness() < 0.3f);
                Assert.True(png.GetPixel(png.Width * 3 / 5, png.Height / 2).GetBrightness() > 0.7f);
            }
            // The landscape page is turned to portrait, so its black top half now sits on the
            // right.
            using (var png = new Bitmap(Path.Combine(dir, "p4.png")))   // strana na šírku otočená na výšku: čierna vpravo
            {
                Assert.True(png.Height > png.Width);
                Assert.True(png.GetPixel(png.Width * 2 / 5, png.Height * 2 / 5).GetBrightness() > 0.7f);
                Assert.True(png.GetPixel(png.Width * 3 / 5, png.Height * 2 / 5).GetBrightness() < 0.3f);
            }
        }

        [Fact]
        public void PrintTestRefusesPagesOutsideAndUnknownPrinter()
        {
            var pdf = Pdf();

            // Page 9 of a 2-page document is rejected with exit code 2.
            var r = Cli.Run("print-test", pdf, "tlacotest", "--pages", "9", "--data", dir);
            Assert.Equal(2, r.Code);
            Assert.Contains("Neplatné strany (dokument má 2).", r.Out);

            var tmp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
            // TMPDIR points at an empty folder, and the printer name is random. The run must exit
            // with 1 and leave that folder empty.
            r = Cli.Run(new Dictionary<string, string> { ["TMPDIR"] = tmp }, "print-test", pdf, "nieje-" + Guid.NewGuid().ToString("N"), "--data", dir);
            Assert.Equal(1, r.Code);
            Assert.Contains("Tlačiareň nie je nainštalovaná.", r.Out);
            Assert.Empty(Directory.GetFileSystemEntries(tmp));   // ani po chybe tlače nezostane pracovný priečinok
        }

        [Fact]
        public void PrinterStateAskedDuringPrintBreaksNeither()
        {
            // Engine sa na stav tlačiarne pýta v slučke, kým vlákno tlače tlačí.
            Exception error = null;
            bool done = false;
            // Calls State in a tight loop until done is set, and keeps the first exception it
            // sees.
            var poll = new Thread(() => { try { while (!done) Spooler.State("tlacotest"); } catch (Exception e) { error = e; } });
            poll.Start();
            try
            {
                using (var pages = Docs.Open(Pdf(), "pdf"))
                    for (int i = 0; i < 20 && error == null; i++)
                        Assert.Equal(1, Printing.Print(pages, new PrintSpec { Printer = "tlacotest", Doc = "z" + i, Pages = { 1 }, Dpi = 100, ToFile = Path.Combine(dir, "z.ps") }, null));
            }
            finally { done = true; poll.Join(); }
            Assert.Null(error);
        }

        [Fact]
        public void HeldQueueShowsPausedAndForeignJobIsFoundAndDeleted()
        {
            // Mono si pamätá prvú tlačiareň ako predvolenú: dočasná fronta by ju po zmazaní pokazila.
            const string q = "tlacotest";
            try
            {
                // Disabling the queue holds the lp job so it can be observed and deleted.
                Run("cupsdisable", q);
                var doc = "Cudzí " + Guid.NewGuid().ToString("N").Substring(0, 8);
                File.WriteAllText(Path.Combine(dir, "f.txt"), "cudzie");
                Run("lp", "-d " + q + " -t \"" + doc + "\" " + Path.Combine(dir, "f.txt"));

                var st = Spooler.State(q);
                // A disabled queue with one job reads as paused with a queue length of 1.
                Assert.Equal(("paused", 1), (st.State, st.Queue));
                Assert.Contains(q + "  [paused: Tlač je pozastavená.]  farba nie, obojstranne nie, vo fronte 1", Cli.Run("printers", "--data", dir).Out);

                var job = Spooler.Jobs(q).Single(j => j.Doc == doc);
                // The job was submitted by this process, so its owner is the current user.
                Assert.Equal(Environment.UserName, job.Owner);
                Assert.True(Spooler.Delete(job));
                Assert.Empty(Spooler.Jobs(q));
            }
            finally { Run("cupsenable", q); }
        }
    }
}

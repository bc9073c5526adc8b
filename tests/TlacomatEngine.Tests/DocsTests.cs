/*
 * Tests PDF handling. PdfWriter builds two-page documents from generated half-black pages, and
 * analyze must report the page count, sizes in millimetres and thumbnails 200 pixels wide. Damaged
 * and encrypted files must be refused by Docs.Open with a DocException carrying the reason, and a
 * failed analyze must leave nothing in the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace TlacomatEngine.Tests
{
    public class DocsTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "docs-" + Guid.NewGuid().ToString("N"));

        public DocsTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        static JpegPage Page(int w, int h)
        {
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // The black left half lets the thumbnail check sample one point on each side.
                g.FillRectangle(Brushes.Black, 0, 0, w / 2, h);   // ľavá polovica čierna
                return PdfWriter.Encode(bmp, false);
            }
        }

        [Fact]
        public void AnalyzePdfCountsPagesSizesAndWritesThumbnails()
        {
            var pdf = Path.Combine(dir, "x.pdf");
            var thumbs = Path.Combine(dir, "out");
            // The asserted sizes match 413 and 585 pixels at 50 per inch: 413/50 × 25.4 ≈ 209.8 →
            // 210 mm and 585/50 × 25.4 ≈ 297.2 → 297 mm.
            PdfWriter.Write(pdf, new[] { Page(413, 585), Page(585, 413) }, 50);   // A4 na výšku a na šírku

            var r = Cli.Run("analyze", pdf, thumbs);

            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("Strán: 2", r.Out);
            Assert.Contains("strana 1: 210 x 297 mm", r.Out);
            Assert.Contains("strana 2: 297 x 210 mm", r.Out);
            // Thumbnail heights keep the page ratio at width 200: 200 × 297/210 ≈ 282.9 → 283 and
            // 200 × 210/297 ≈ 141.4 → 141.
            foreach (var (name, h) in new[] { ("page-001.png", 283), ("page-002.png", 141) })
                using (var png = new Bitmap(Path.Combine(thumbs, name)))
                {
                    Assert.Equal(new Size(200, h), png.Size);
                    // x 50 lies in the black left half and x 150 in the white right half.
                    Assert.True(png.GetPixel(50, h / 2).GetBrightness() < 0.2f, name);
                    Assert.True(png.GetPixel(150, h / 2).GetBrightness() > 0.8f, name);
                }
        }

        [Fact]
        public void BrokenPdfsAreRefusedWithReason()
        {
            var zeros = new string('0', 64);
            var cases = new[]
            {
                ("damaged", "%PDF-1.4\nnot really a pdf\n"),
                // šifrovanie so /U, ktoré prázdnemu heslu nezodpovedá: čítačka pýta heslo
                ("encrypted", "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[]/Count 0>>endobj\n" +
                    "3 0 obj<</Filter/Standard/V 1/R 2/O<" + zeros + ">/U<" + zeros + ">/P -4>>endobj\n" +
                    "trailer<</Size 4/Root 1 0 R/Encrypt 3 0 R/ID[<00><00>]>>\n%%EOF\n"),
            };
            foreach (var (reason, text) in cases)
            {
                var path = Path.Combine(dir, reason + ".pdf");
                File.WriteAllText(path, text);
                // Dispose is called inside the lambda, so a document that opens after all is still
                // closed.
                var e = Assert.Throws<DocException>(() => Docs.Open(path, "pdf").Dispose());
                Assert.Equal(reason, e.Reason);
            }

            // analyze po chybe nenechá v TEMP pracovný priečinok
            var tmp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
            // TMPDIR points the child's temporary path at an empty folder, so any work folder left
            // behind would show up there.
            var r = Cli.Run(new Dictionary<string, string> { ["TMPDIR"] = tmp }, "analyze", Path.Combine(dir, "damaged.pdf"), Path.Combine(dir, "out"));
            Assert.Equal(1, r.Code);
            Assert.Contains("Chyba (damaged)", r.Out);
            Assert.Empty(Directory.GetFileSystemEntries(tmp));
        }
    }
}

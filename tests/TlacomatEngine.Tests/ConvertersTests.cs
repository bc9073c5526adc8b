/*
 * Checks office document conversion through the CLI. A three-page RTF file is analysed once with
 * LibreOffice available and once with PATH hiding it. Each test gets its own temporary folder from
 * the constructor, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace TlacomatEngine.Tests
{
    public class ConvertersTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "conv-" + Guid.NewGuid().ToString("N"));

        public ConvertersTests()
        {
            Directory.CreateDirectory(dir);
            // RTF je text: tri strany oddelené \page, LibreOffice ho otvorí ako .docx či .odt
            File.WriteAllText(Path.Combine(dir, "list.rtf"),
                @"{\rtf1\ansi\fs96 Prva strana\page Druha strana\page Tretia strana\par}");
        }

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void OfficeDocumentIsConvertedAndAnalyzed()
        {
            var thumbs = Path.Combine(dir, "out");
            var r = Cli.Run("analyze", Path.Combine(dir, "list.rtf"), thumbs, "--data", Path.Combine(dir, "data"));

            Assert.True(r.Code == 0, r.Out);
            Assert.Contains("Prevedené do PDF", r.Out);
            Assert.Contains("Strán: 3", r.Out);
            using (var png = new Bitmap(Path.Combine(thumbs, "page-001.png")))
            {
                int dark = 0;   // text na náhľade: tmavé body v hornej časti strany
                // Only the top quarter of the thumbnail is scanned, where the first line lands;
                // more than 50 pixels below half brightness counts as text.
                for (int y = 0; y < png.Height / 4; y++)
                    for (int x = 0; x < png.Width; x++)
                        if (png.GetPixel(x, y).GetBrightness() < 0.5f) dark++;
                Assert.True(dark > 50, "náhľad bez textu: " + dark);
            }
        }

        [Fact]
        public void WithoutLibreOfficeOnlyPdfAndImages()
        {
            // Replacing PATH outright also drops the stub folder that Cli puts first.
            var env = new Dictionary<string, string> { ["PATH"] = dir };   // soffice na PATH nie je
            var data = Path.Combine(dir, "data");

            var status = Cli.Run(env, "status", "--data", data);
            Assert.Contains("Prevod dokumentov: žiadny", status.Out);
            var r = Cli.Run(env, "analyze", Path.Combine(dir, "list.rtf"), Path.Combine(dir, "out"), "--data", data);
            Assert.Equal(1, r.Code);
            Assert.Contains("Chyba (unsupported)", r.Out);
        }
    }
}

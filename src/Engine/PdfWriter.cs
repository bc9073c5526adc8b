/*
 * Turns page images into either a PDF file or a print job. PdfWriter reads a JPEG's frame header
 * to learn its size and channel count, and transcodes other formats into JPEG through GDI+. It
 * then writes a PDF in which each page is three objects: the page, its image as a DCTDecode
 * stream, and a content stream that paints the image over the whole media box. Printing takes a
 * PrintSpec and expands its page numbers and copies into a flat sequence, with blank fillers for
 * duplex. That sequence is fed to a PrintDocument one entry per PrintPage event, where DrawPage
 * fits, rotates and optionally grays each rendered page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace TlacomatEngine
{
    /// <summary>
    /// Minimal single-stream-per-page PDF, one DCTDecode (JPEG) image per page.
    ///
    /// We do not re-encode: if the input is already JPEG, the bytes are embedded verbatim.
    /// </summary>
    internal static class PdfWriter
    {
        /// <summary>Baseline/progressive/sequential JPEG header info, or null if not a JPEG.</summary>
        public static JpegPage ReadJpeg(byte[] data)
        {
            // Anything not starting with the SOI marker FF D8 is rejected; after it, the scan
            // walks marker segments from offset 2.
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return null;
            int i = 2;
            // Four bytes are needed to read a marker and its two-byte big-endian length, so the
            // loop stops before a truncated header.
            while (i + 4 <= data.Length)
            {
                if (data[i] != 0xFF) return null;
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }              // fill byte
                // SOI, TEM and RST0–RST7 carry no length field, so only their two marker bytes are
                // skipped.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                int segLen = (data[i + 2] << 8) | data[i + 3];
                // The length counts itself but not the marker; a value below 2 or one reaching
                // past the buffer rejects the data.
                if (segLen < 2 || i + 2 + segLen > data.Length) return null;
                // SOF0–SOF15 frame headers, leaving out C4 (Huffman tables), C8 (reserved) and CC
                // (arithmetic conditioning), which share the range but are not frames.
                if ((marker >= 0xC0 && marker <= 0xCF) && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    // After the length come precision, height, width and component count; a length
                    // of at least 8 plus the bounds check above keeps data[i + 9] inside the
                    // array.
                    if (segLen < 8) return null;
                    var p = new JpegPage
                    {
                        Data = data,
                        Height = (data[i + 5] << 8) | data[i + 6],
                        Width = (data[i + 7] << 8) | data[i + 8],
                        Components = data[i + 9],
                    };
                    // Only 1 or 3 components map to a colour space in Write, so other counts and
                    // zero-size frames are refused.
                    if (p.Width <= 0 || p.Height <= 0 || (p.Components != 1 && p.Components != 3)) return null;
                    return p;
                }
                // SOS or EOI before any frame header means the size cannot be known.
                if (marker == 0xDA || marker == 0xD9) return null;  // reached entropy data without an SOF
                i += 2 + segLen;
            }
            return null;
        }

        /// <summary>Data as JPEG. Passes JPEG through; only non-JPEG input is transcoded.</summary>
        public static JpegPage ToJpeg(byte[] image, bool gray, long quality = 85)
        {
            var existing = ReadJpeg(image);
            // Gray and quality are ignored on this path, so a colour JPEG stays in colour.
            if (existing != null) return existing;                  // verbatim — the common path
            using (var src = Image.FromStream(new MemoryStream(image)))
                return Encode(src, gray, quality);
        }

        public static JpegPage Encode(Image src, bool gray, long quality = 85)
        {
            // Drawing into a fresh 24-bit bitmap flattens palettes, alpha and other pixel formats
            // into plain RGB; resolution falls back to 300 dpi when the source reports 1 or less.
            using (var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb))
            {
                bmp.SetResolution(src.HorizontalResolution > 1 ? src.HorizontalResolution : 300,
                                  src.VerticalResolution > 1 ? src.VerticalResolution : 300);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);                           // formats with alpha sources
                    if (gray)
                    {
                        // Each of the first three rows feeds one input channel into all three
                        // outputs, so every output channel gets 0.299 R + 0.587 G + 0.114 B, while
                        // alpha passes unchanged.
                        var m = new ColorMatrix(new[]
                        {
                            new[] { .299f, .299f, .299f, 0f, 0f }, new[] { .587f, .587f, .587f, 0f, 0f },
                            new[] { .114f, .114f, .114f, 0f, 0f }, new[] { 0f, 0, 0, 1f, 0f }, new[] { 0f, 0, 0, 0f, 1f },
                        });
                        using (var attr = new ImageAttributes())
                        {
                            attr.SetColorMatrix(m);
                            g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height),
                                        0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attr);
                        }
                    }
                    else g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
                }
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var ps = new EncoderParameters(1))
                using (var ms = new MemoryStream())
                {
                    ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    bmp.Save(ms, codec, ps);
                    // The encoder's output is parsed again so width, height and components are
                    // filled in the same way as for a passed-through file.
                    return ReadJpeg(ms.ToArray()) ?? throw new InvalidOperationException("JPEG encoder output unreadable");
                }
            }
        }

        public static void Write(string path, IList<JpegPage> pages, int dpi)
        {
            // At most two decimals with invariant culture, so 595.2 is written with a point
            // whatever the locale.
            string F(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            if (pages.Count == 0) throw new ArgumentException("no pages");
            var offsets = new List<long>();
            // Writing to a .part file and renaming at the end leaves an existing file at path in
            // place until the new one is complete.
            string tmp = path + ".part";
            using (var fs = File.Create(tmp))
            {
                void Raw(byte[] b) => fs.Write(b, 0, b.Length);
                void Text(string s) => Raw(Encoding.ASCII.GetBytes(s));
                // Records object obj's byte offset for the xref table; the list is padded with
                // zeros first, so objects may be begun in any order.
                void Begin(int obj)
                {
                    while (offsets.Count < obj) offsets.Add(0);
                    offsets[obj - 1] = fs.Position;
                    Text(obj + " 0 obj\n");
                }

                Raw(new byte[] { 37, 80, 68, 70, 45, 49, 46, 52, 10, 37, 0xE2, 0xE3, 0xCF, 0xD3, 10 }); // %PDF-1.4 + binary marker
                var kids = new StringBuilder();
                // Page n uses objects 3n+3, 3n+4 and 3n+5 for page, image and content, so two
                // pages give Kids "3 0 R 6 0 R".
                for (int n = 0; n < pages.Count; n++) kids.Append(3 + n * 3).Append(" 0 R ");

                Begin(1); Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                Begin(2); Text("<< /Type /Pages /Kids [" + kids.ToString().TrimEnd() + "] /Count " + pages.Count + " >>\nendobj\n");

                for (int n = 0; n < pages.Count; n++)
                {
                    var p = pages[n];
                    int pageObj = 3 + n * 3, imgObj = pageObj + 1, conObj = pageObj + 2;
                    // A page's own positive Dpi wins over the document value.
                    int pageDpi = p.Dpi > 0 ? p.Dpi : dpi;
                    // Pixels to points: a 2480 px wide image at 300 dpi gives 2480 × 72 / 300 =
                    // 595.2 pt.
                    double w = p.Width * 72.0 / pageDpi, h = p.Height * 72.0 / pageDpi;

                    Begin(pageObj);
                    Text("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(w) + " " + F(h) +
                         "] /Resources << /XObject << /Im0 " + imgObj + " 0 R >> >> /Contents " + conObj + " 0 R >>\nendobj\n");

                    Begin(imgObj);
                    Text("<< /Type /XObject /Subtype /Image /Width " + p.Width + " /Height " + p.Height +
                         " /ColorSpace /" + (p.Components == 1 ? "DeviceGray" : "DeviceRGB") +
                         " /BitsPerComponent 8 /Filter /DCTDecode /Length " + p.Data.Length + " >>\nstream\n");
                    Raw(p.Data);
                    Text("\nendstream\nendobj\n");

                    // The cm matrix scales the unit square that images are drawn into up to w × h
                    // points, so the image fills the media box.
                    string content = "q " + F(w) + " 0 0 " + F(h) + " 0 0 cm /Im0 Do Q\n";
                    Begin(conObj);
                    // content is pure ASCII, so its character count equals its byte length.
                    Text("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
                }

                long xref = fs.Position;
                // Entry 0 is the free list head, and every entry is a fixed 20-byte line (10-digit
                // offset, 5-digit generation, type) as the xref format requires.
                var x = new StringBuilder("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long o in offsets) x.Append(o.ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture)).Append(" 00000 n \n");
                x.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                Text(x.ToString());
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }

    /// <summary>
    /// Options for one print job, consumed by Printing.Print; Duplex is only compared with "none"
    /// and "short".
    /// </summary>
    internal sealed class PrintSpec
    {
        public string Printer = "";
        public string Doc = "";
        public List<int> Pages = new List<int>();   // 1-based, in print order
        public int Copies = 1;
        public string Duplex = "none";              // none | long | short
        public bool Color;
        public int Dpi = 300;
        public string ToFile = "";                  // PrintToFile target; empty = real printer
    }

    internal static class Printing
    {
        /// <summary>
        /// The order pages go to the driver. With duplex, an odd-length copy gets a blank back page
        /// pushed in before the next copy — otherwise copy 2 starts on the back of copy 1's last page.
        /// </summary>
        public static List<int> Sequence(IList<int> pages, int copies, bool duplex)
        {
            // Page numbers become 0-based indexes. Pages 1,2,3 with two copies and duplex give
            // 0,1,2,-1,0,1,2; no blank follows the last copy, and an even page count never gets
            // one.
            var seq = new List<int>();
            for (int c = 0; c < copies; c++)
            {
                foreach (int p in pages) seq.Add(p - 1);
                if (duplex && pages.Count % 2 == 1 && c < copies - 1) seq.Add(-1);   // -1 = blank
            }
            return seq;
        }

        /// <summary>Returns pages actually printed.</summary>
        public static int Print(IPages pages, PrintSpec spec, Func<bool> cancelled)
        {
            if (!Spooler.Exists(spec.Printer)) throw new DocException("printer_missing", "Tlačiareň nie je nainštalovaná.");
            foreach (int p in spec.Pages) if (p < 1 || p > pages.Count) throw new DocException("internal", "Strana mimo dokumentu.");
            if (spec.Pages.Count == 0 || spec.Copies < 1) throw new DocException("internal", "Nič na tlač.");

            // Item1 of the capability pair gates colour and Item2 gates duplex, so a request the
            // printer cannot honour falls back to gray or simplex.
            var caps = Spooler.Caps(spec.Printer);
            bool color = spec.Color && caps.Item1;                  // mono printer silently gets gray
            bool duplex = spec.Duplex != "none" && caps.Item2;
            var seq = Sequence(spec.Pages, spec.Copies, duplex);
            // Render resolution is clamped to 100–600 dpi: 1200 becomes 600, 72 becomes 100.
            int dpi = Math.Min(600, Math.Max(100, spec.Dpi));

            // idx and printed are shared with the PrintPage handler, which advances idx once per
            // event through seq.
            int idx = 0, printed = 0;
            using (var doc = new System.Drawing.Printing.PrintDocument())
            {
                doc.PrinterSettings.PrinterName = spec.Printer;
                if (!doc.PrinterSettings.IsValid) throw new DocException("printer_missing", "Tlačiareň nie je dostupná.");
                doc.DocumentName = spec.Doc;
                doc.PrintController = new System.Drawing.Printing.StandardPrintController();   // no UI anywhere
                doc.OriginAtMargins = false;
                // We handle copies ourselves (Sequence) — letting the driver do it too multiplies.
                doc.PrinterSettings.Copies = 1;
                doc.PrinterSettings.Collate = false;
                // "short" maps to Horizontal (short-edge flip); any other value except "none" maps
                // to Vertical (long-edge).
                doc.PrinterSettings.Duplex = !duplex ? System.Drawing.Printing.Duplex.Simplex
                    : (spec.Duplex == "short" ? System.Drawing.Printing.Duplex.Horizontal : System.Drawing.Printing.Duplex.Vertical);
                doc.DefaultPageSettings.Color = color;
                doc.DefaultPageSettings.Landscape = false;          // geometry is ours; never leave this to the driver
                if (!string.IsNullOrEmpty(spec.ToFile))
                {
                    doc.PrinterSettings.PrintToFile = true;
                    doc.PrinterSettings.PrintFileName = spec.ToFile;
                }

                doc.PrintPage += (s, e) =>
                {
                    // Setting Cancel stops the job at this page; the check after Print turns it
                    // into a cancelled error.
                    if (cancelled != null && cancelled()) { e.Cancel = true; return; }
                    // A -1 entry still emits a sheet side but draws nothing, which is how the
                    // duplex filler becomes a blank back.
                    int src = seq[idx++];
                    if (src >= 0)
                    {
                        // Full page bounds are used when the driver reports an empty printable
                        // area.
                        DrawPage(e.Graphics, e.PageSettings.PrintableArea.IsEmpty ? e.PageBounds : e.PageSettings.PrintableArea, pages, src, dpi, color);
                        printed++;
                    }
                    e.HasMorePages = idx < seq.Count;
                };
                doc.Print();
            }
            // Cancellation is reported by exception even if some pages already went out, so the
            // count is returned only for a finished job.
            if (cancelled != null && cancelled()) throw new DocException("cancelled", "Tlač bola zrušená.");
            return printed;
        }

        private static void DrawPage(Graphics g, RectangleF area, IPages pages, int idx, int dpi, bool color)
        {
            // On a printer, Display units are hundredths of an inch, the same unit as the area
            // passed in.
            g.PageUnit = GraphicsUnit.Display;
            float aw = area.Width, ah = area.Height;

            // Rotation decision is made once, by the source's shape alone: a landscape page on a
            // portrait printable area is turned by 90°.
            var sizeP = pages.Size(idx);
            // A portrait source, or a landscape area, is never rotated.
            bool rot = sizeP.Width > sizeP.Height && ah > aw;
            float sw = rot ? sizeP.Height : sizeP.Width, sh = rot ? sizeP.Width : sizeP.Height;

            // The page is scaled to fit the printable area and centred on it.
            // Units here are 1/100 inch (Display).
            float scale = Math.Min(aw / Math.Max(1, sw), ah / Math.Max(1, sh));
            // Example: a 3508 × 2480 source on an 800 × 1050 area rotates; sw = 2480, sh = 3508,
            // scale = min(800/2480, 1050/3508) ≈ 0.299, so dw ≈ 742, dh = 1050, centred at x ≈ 29.
            float dw = sw * scale, dh = sh * scale;
            var dest = new Rectangle((int)Math.Round((aw - dw) / 2), (int)Math.Round((ah - dh) / 2),
                                     (int)Math.Round(dw), (int)Math.Round(dh));

            // Hundredths of an inch times dpi gives device pixels: the 742 × 1050 example at 300
            // dpi renders 2227 × 3150.
            int rw = Math.Max(1, (int)Math.Round(dw / 100.0 * dpi));
            int rh = Math.Max(1, (int)Math.Round(dh / 100.0 * dpi));
            // When rotating, the source is rendered in its own landscape shape, width rh and
            // height rw (3150 × 2227 in the example), and turned 90° afterwards to match dest.
            using (var page = pages.Render(idx, rot ? rh : rw, rot ? rw : rh))
            // Mono: RotateFlip na 24-bitovej bitmape, na ktorú už kreslil Graphics, padá v libgdiplus; otáča sa 32-bitová kópia
            using (var bmp = rot ? new Bitmap(page) : page)
            {
                if (rot) bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                if (color) g.DrawImage(bmp, dest);
                else
                {
                    using (var attr = new ImageAttributes())
                    using (var gray = new Bitmap(bmp.Width, bmp.Height))
                    {
                        // Gray uses the same luma matrix as Encode, applied into a separate bitmap
                        // that is then scaled into dest.
                        attr.SetColorMatrix(new ColorMatrix(new[]
                        {
                            new[] { .299f, .299f, .299f, 0f, 0f }, new[] { .587f, .587f, .587f, 0f, 0f },
                            new[] { .114f, .114f, .114f, 0f, 0f }, new[] { 0f, 0, 0, 1f, 0f }, new[] { 0f, 0, 0, 0f, 1f },
                        }));
                        // Mono: DrawImage so zdrojovým obdĺžnikom na tlačiarni nedbá na PageUnit, sivá sa robí bokom
                        using (var gg = Graphics.FromImage(gray))
                            gg.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attr);
                        g.DrawImage(gray, dest);
                    }
                }
            }
        }

        /// <summary>
        /// Parses 1-based page numbers and ranges such as "1-3,5". Returns null if the text is bad.
        /// </summary>
        public static List<int> ParsePages(string text, int count)
        {
            // Empty parts are skipped, so "1,,3" gives 1 and 3; order and duplicates are kept, so
            // "2,1,2" yields 2,1,2.
            var pages = new List<int>();
            foreach (var part in (text ?? "").Split(','))
            {
                string t = part.Trim();
                if (t == "") continue;
                int dash = t.IndexOf('-');
                // A leading dash, as in "-2", falls through to the single-number branch, where -2
                // fails the a < 1 test.
                if (dash > 0)
                {
                    // A reversed range such as "3-1", or an end past count, rejects the whole
                    // text.
                    if (!int.TryParse(t.Substring(0, dash), out int a) || !int.TryParse(t.Substring(dash + 1), out int b) ||
                        a < 1 || b < a || b > count) return null;
                    for (int p = a; p <= b; p++) pages.Add(p);
                }
                else
                {
                    if (!int.TryParse(t, out int a) || a < 1 || a > count) return null;
                    pages.Add(a);
                }
            }
            // Null, blank or comma-only text yields null, not an empty list.
            return pages.Count > 0 ? pages : null;
        }
    }
}

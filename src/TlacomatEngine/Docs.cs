/*
 * Turns PDF and image files into one kind of page source: Docs.Open picks PdfPages or ImagePages
 * by extension, and each exposes a page count, page sizes in hundredths of an inch and a Render
 * that returns a 24-bit bitmap on white. Open failures surface as DocException with a short reason
 * code. Thumbnail works on any IPages, rendering a page at shrinking widths until the PNG fits a
 * byte limit. Image pages share one active frame, so Size and Render reselect it on each call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace TlacomatEngine
{
    sealed class DocException : Exception
    {
        /// <summary>
        /// Short code such as "unsupported", "encrypted" or "damaged", kept apart from the
        /// localized message text.
        /// </summary>
        public readonly string Reason;
        public DocException(string reason, string message) : base(message) { Reason = reason; }
    }

    static class Docs
    {
        /// <summary>
        /// Extensions are listed lowercase without a dot, and Is compares them exactly, so "PDF" or
        /// ".pdf" matches no set.
        /// </summary>
        public static readonly string[] PdfExt = { "pdf" };
        public static readonly string[] ImageExt = { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff" };
        public static readonly string[] WordExt = { "doc", "docx", "rtf", "odt" };
        public static readonly string[] SlidesExt = { "ppt", "pptx", "odp" };
        public static readonly string[] SheetExt = { "xls", "xlsx", "ods" };

        public static bool Is(string ext, string[] set) { return Array.IndexOf(set, ext) >= 0; }
        public static bool Known(string ext) { return Is(ext, PdfExt) || Is(ext, ImageExt) || Is(ext, WordExt) || Is(ext, SlidesExt) || Is(ext, SheetExt); }
        /// <summary>
        /// True for the Word, slides and sheet sets, which Open itself rejects as unsupported.
        /// </summary>
        public static bool NeedsConversion(string ext) { return Is(ext, WordExt) || Is(ext, SlidesExt) || Is(ext, SheetExt); }

        public static IPages Open(string path, string ext)
        {
            if (Is(ext, PdfExt)) return new PdfPages(path);
            if (Is(ext, ImageExt)) return new ImagePages(path);
            throw new DocException("unsupported", "Tento typ súboru sa nedá otvoriť.");
        }

        /// Najskôr v šírke width; ak je miniatúra väčšia než maxBytes, postupne zmenší.
        public static byte[] Thumbnail(IPages pages, int index, int width, int maxBytes)
        {
            // The page aspect ratio drives every attempt; a zero width is clamped to 1 to avoid
            // dividing by zero.
            var size = pages.Size(index);
            byte[] bytes = null;
            // Widths step down by 40 and stop before dropping under 80; for width 300 the tries
            // are 300, 260, 220, 180, 140, 100. A width under 80 skips the loop and returns null.
            for (var w = width; w >= 80; w -= 40)
            {
                // Example: an 850 x 1100 page at w = 300 gives round(300 × 1100 / 850) =
                // round(388.2) = 388.
                var h = Math.Max(1, (int)Math.Round(w * size.Height / Math.Max(1f, size.Width)));
                // Very tall pages are capped at four times the width, which distorts the aspect
                // but bounds the bitmap.
                if (h > w * 4) h = w * 4;
                using (var bmp = pages.Render(index, w, h))
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    bytes = ms.ToArray();
                }
                if (bytes.Length <= maxBytes) return bytes;
            }
            // If no width fit maxBytes, the smallest rendering is returned anyway.
            return bytes;
        }
    }

    /// WinRT PDF renderer (Windows.Data.Pdf — v Windowse vstavaný, bez balíkov).
    sealed class PdfPages : IPages
    {
        readonly PdfDocument doc;
        /// <summary>
        /// Lazy cache filled by Size; an empty entry means the page has not been measured yet.
        /// </summary>
        readonly SizeF[] sizes;

        public PdfPages(string path)
        {
            try
            {
                var file = StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask().GetAwaiter().GetResult();
                doc = PdfDocument.LoadFromFileAsync(file).AsTask().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                // Certain HRESULTs or a message mentioning a password are reported as encrypted;
                // any other load failure becomes damaged with the original message.
                if (e.HResult == unchecked((int)0x8007052B) || e.HResult == unchecked((int)0x8007056B) ||
                    (e.Message ?? "").IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new DocException("encrypted", "PDF je chránený heslom.");
                throw new DocException("damaged", "PDF sa nedá otvoriť: " + e.Message);
            }
            // A document that loads can still report password protection, so this is checked
            // separately from the load failures.
            if (doc.IsPasswordProtected) throw new DocException("encrypted", "PDF je chránený heslom.");
            sizes = new SizeF[doc.PageCount];
        }

        public int Count { get { return (int)doc.PageCount; } }

        public SizeF Size(int index)
        {
            // Example: a page of 816 x 1056 becomes 850 x 1100 in engine units.
            if (sizes[index].IsEmpty)
                using (var p = doc.GetPage((uint)index))
                {
                    // WinRT PdfPage dáva body (1/96"), zvyšok enginu pracuje v 1/100".
                    sizes[index] = new SizeF((float)(p.Size.Width * 100.0 / 96.0), (float)(p.Size.Height * 100.0 / 96.0));
                }
            return sizes[index];
        }

        public Bitmap Render(int index, int w, int h)
        {
            using (var p = doc.GetPage((uint)index))
            using (var ms = new InMemoryRandomAccessStream())
            {
                var opts = new PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Max(1, w),
                    DestinationHeight = (uint)Math.Max(1, h),
                    BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
                };
                p.RenderToStreamAsync(ms, opts).AsTask().GetAwaiter().GetResult();
                ms.Seek(0); // po zápise je prúd na konci
                using (var s = ms.AsStream())
                using (var img = Image.FromStream(s))
                {
                    // BMP má alfa vždy 0 — dolep na bielu, inak sa biele strany nevykreslia.
                    var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    return bmp;
                }
            }
        }

        /// <summary>
        /// Releases the COM wrapper of the WinRT document; any failure during release is ignored.
        /// </summary>
        public void Dispose() { try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(doc); } catch { } }
    }

    /// System.Drawing readers, vrátane viacstranných TIFF.
    sealed class ImagePages : IPages
    {
        readonly Image img;
        readonly int frames;
        readonly FrameDimension dim;

        public ImagePages(string path)
        {
            try
            {
                // FromFile drží otvorený handle; načítame cez stream.
                var bytes = File.ReadAllBytes(path);
                img = Image.FromStream(new MemoryStream(bytes), true, true);
            }
            catch (Exception e)
            {
                throw new DocException("damaged", "Obrázok sa nedá otvoriť: " + e.Message);
            }
            // The first frame dimension the image reports is used, falling back to the page
            // dimension when none is listed.
            dim = new FrameDimension(img.FrameDimensionsList.Length > 0 ? img.FrameDimensionsList[0] : FrameDimension.Page.Guid);
            frames = 1;
            // Images that cannot report a frame count stay at one frame.
            try { frames = Math.Max(1, img.GetFrameCount(dim)); } catch { }
            if (dim.Guid == FrameDimension.Time.Guid) frames = 1; // GIF/animácie — len prvý rám
            ApplyExifOrientation(img);
        }

        public int Count { get { return frames; } }

        /// <summary>
        /// Single-frame images never call SelectActiveFrame; multi-frame TIFFs switch the shared
        /// Image, so Size and Render each reselect before reading.
        /// </summary>
        void Select(int index) { if (frames > 1) img.SelectActiveFrame(dim, index); }

        public SizeF Size(int index)
        {
            Select(index);
            // A resolution of 1 dpi or less is treated as 96 dpi. Example: 960 px at 96 dpi gives
            // 960 × 100 / 96 = 1000, i.e. ten inches.
            var hr = img.HorizontalResolution > 1f ? img.HorizontalResolution : 96f;
            var vr = img.VerticalResolution > 1f ? img.VerticalResolution : 96f;
            return new SizeF(img.Width * 100f / hr, img.Height * 100f / vr);
        }

        public Bitmap Render(int index, int w, int h)
        {
            Select(index);
            // Sizes under 1 are clamped for the canvas, and the whole frame is stretched to w × h
            // without keeping its aspect ratio.
            var bmp = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White); // priesvitné PNG/GIF pozadie -> biela
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(img, new Rectangle(0, 0, w, h));
            }
            return bmp;
        }

        static void ApplyExifOrientation(Image img)
        {
            // 0x0112 Orientation: inak sa fotky z mobilu tlačia na boku.
            if (Array.IndexOf(img.PropertyIdList, 0x0112) < 0) return;
            var v = img.GetPropertyItem(0x0112).Value[0];
            RotateFlipType t;
            // Values 2 to 8 map to a rotate/flip; 1 or anything else leaves the image unchanged.
            switch (v)
            {
                case 2: t = RotateFlipType.RotateNoneFlipX; break;
                case 3: t = RotateFlipType.Rotate180FlipNone; break;
                case 4: t = RotateFlipType.Rotate180FlipX; break;
                case 5: t = RotateFlipType.Rotate90FlipX; break;
                case 6: t = RotateFlipType.Rotate90FlipNone; break;
                case 7: t = RotateFlipType.Rotate270FlipX; break;
                case 8: t = RotateFlipType.Rotate270FlipNone; break;
                default: return;
            }
            img.RotateFlip(t);
            // The tag is dropped after rotating so it no longer describes the already-turned
            // pixels; failure to remove it is ignored.
            try { img.RemovePropertyItem(0x0112); } catch { }
        }

        public void Dispose() { img.Dispose(); }
    }
}

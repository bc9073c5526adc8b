// Náhrada za WinRT Windows.Data.Pdf (PDF renderer vstavaný vo Windowse): počet a veľkosti strán
// dáva pdfinfo, stranu vykreslí pdftoppm (Debian poppler-utils).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    sealed class PdfDocument
    {
        readonly string path;
        readonly Size[] sizes;   // 1/96", už po otočení strany
        readonly bool[] turned;  // /Rotate 90 alebo 270

        PdfDocument(string path)
        {
            this.path = path;
            // Chránený PDF: pdfinfo skončí "Incorrect password"; poškodený: vlastnou chybou.
            var info = Encoding.UTF8.GetString(Run("pdfinfo", "-f 1 -l " + int.MaxValue + " " + Quote(path)));
            sizes = new Size[int.Parse(Regex.Match(info, @"^Pages:\s*(\d+)", RegexOptions.Multiline).Groups[1].Value)];
            turned = new bool[sizes.Length];
            foreach (Match m in Regex.Matches(info, @"^Page\s+(\d+) (size|rot):\s+([\d.]+)(?: x ([\d.]+))?", RegexOptions.Multiline))
            {
                int i = int.Parse(m.Groups[1].Value) - 1;
                if (m.Groups[2].Value == "size")
                    sizes[i] = new Size(Pt(m.Groups[3].Value), Pt(m.Groups[4].Value));
                else if (int.Parse(m.Groups[3].Value) % 180 != 0)
                {
                    turned[i] = true;
                    sizes[i] = new Size(sizes[i].Height, sizes[i].Width);
                }
            }
        }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return new Done<PdfDocument>(() => new PdfDocument(file.Path));
        }

        public uint PageCount { get { return (uint)sizes.Length; } }

        // Bez hesla sa otvorí len PDF bez používateľského hesla; iný zlyhá už v LoadFromFileAsync.
        public bool IsPasswordProtected { get { return false; } }

        public PdfPage GetPage(uint index) { return new PdfPage(path, index + 1, sizes[index], turned[index]); }

        static double Pt(string v) { return double.Parse(v, CultureInfo.InvariantCulture) * 96.0 / 72.0; }

        internal static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        /// Spustí nástroj a vráti jeho stdout; pri chybe výnimka s posledným riadkom jeho stderr.
        internal static byte[] Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            using (var ms = new MemoryStream())
            {
                var err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.BaseStream.CopyTo(ms);
                p.WaitForExit();
                if (p.ExitCode == 0) return ms.ToArray();
                var lines = err.Result.Trim().Split('\n');
                throw new IOException(exe + ": " + lines[lines.Length - 1].Trim());
            }
        }
    }

    sealed class PdfPage : IDisposable
    {
        readonly string path;
        readonly uint number;
        readonly bool turned;

        internal PdfPage(string path, uint number, Size size, bool turned)
        {
            this.path = path;
            this.number = number;
            this.turned = turned;
            Size = size;
        }

        public Size Size { get; }

        /// <summary>
        /// Only DestinationWidth and DestinationHeight are used, and pdftoppm always writes PNG;
        /// options such as SourceRect, BackgroundColor and BitmapEncoderId are ignored in this
        /// stub, whereas Windows honours them.
        /// </summary>
        public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options)
        {
            return new Done<bool>(() =>
            {
                uint w = options.DestinationWidth, h = options.DestinationHeight;
                if (turned) { var t = w; w = h; h = t; } // pdftoppm mieri rozmery pred otočením strany
                var png = PdfDocument.Run("pdftoppm", "-f " + number + " -l " + number + " -scale-to-x " + w +
                    " -scale-to-y " + h + " -png " + PdfDocument.Quote(path));
                output.Data.Write(png, 0, png.Length);
                return true;
            });
        }

        /// <summary>
        /// Does nothing in this stub, whereas the Windows PdfPage releases its page resources when
        /// disposed.
        /// </summary>
        public void Dispose() { }
    }

    sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        // pdftoppm píše vždy PNG; Docs ho číta cez Image.FromStream, ktorý formát rozpozná sám.
        public Guid BitmapEncoderId { get; set; }
    }
}

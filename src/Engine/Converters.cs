/*
 * Converts office documents to PDF by running soffice headless. Soffice finds the executable in
 * the Program Files folders on Windows and on PATH elsewhere, and Available reports only whether
 * it was found. ToPdf runs soffice with a profile under Config.CacheDir, inside one lock, so
 * conversions sharing that profile never overlap. It then checks the file soffice wrote, which is
 * named after the source, and moves it to the requested path. A missing soffice, a timeout, or an
 * absent or empty result each raise DocException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TlacomatEngine
{
    /// Prevod kancelárskych dokumentov do PDF cez LibreOffice (soffice bez okna).
    internal static class Converters
    {
        /// <summary>
        /// Two minutes; the timeout message divides by 1000, so it reads 120 s.
        /// </summary>
        const int TimeoutMs = 120000;
        static readonly object gate = new object(); // jeden profil = jeden prevod naraz

        /// Ktoré prevodníky tu sú; posiela sa serveru pri každom dopyte.
        public static Dictionary<string, object> Available()
        {
            return new Dictionary<string, object> { ["libreoffice"] = Soffice() != null };
        }

        /// Prevedie src do PDF na pdfPath; inak DocException ("unsupported" alebo "damaged").
        public static void ToPdf(string src, string ext, string pdfPath)
        {
            string exe = Soffice();
            if (exe == null)
                throw new DocException("unsupported", "Na tomto počítači nie je LibreOffice, dokument ." + ext + " sa nedá previesť do PDF.");

            string outDir = Path.GetDirectoryName(Path.GetFullPath(pdfPath));
            // soffice names its output after the source's base name inside outDir, so
            // C:\in\report.docx converted into C:\out gives C:\out\report.pdf, which need not
            // equal pdfPath.
            string made = Path.Combine(outDir, Path.GetFileNameWithoutExtension(src) + ".pdf");
            // Vlastný profil, aby služba nezávisela od LibreOffice prihláseného používateľa.
            string profile = new Uri(Path.Combine(Config.CacheDir, "libreoffice")).AbsoluteUri;
            var psi = new ProcessStartInfo(exe,
                "-env:UserInstallation=" + profile + " --headless --norestore --convert-to pdf --outdir \"" + outDir + "\" \"" + src + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            lock (gate)
            {
                // Without this delete, a leftover file from an earlier conversion would pass the
                // existence and size check below even when this run produced nothing.
                if (File.Exists(made)) File.Delete(made);
                using (Process p = Process.Start(psi))
                {
                    // Both streams are redirected and drained asynchronously with empty handlers,
                    // so the child process cannot stall on a full pipe while WaitForExit is
                    // waiting.
                    p.OutputDataReceived += (s, e) => { };
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    if (!p.WaitForExit(TimeoutMs))
                    {
                        // Kill can throw if the process exited between the wait and the kill; that
                        // is ignored and the timeout is still reported.
                        try { p.Kill(); } catch { }
                        throw new DocException("damaged", "Prevod dokumentu ." + ext + " do PDF trval viac ako " + TimeoutMs / 1000 + " s.");
                    }
                }
            }
            // The exit code is not consulted; success is judged only by a non-empty output file.
            if (!File.Exists(made) || new FileInfo(made).Length == 0)
                throw new DocException("damaged", "Dokument ." + ext + " sa nepodarilo previesť do PDF (poškodený súbor?).");
            // If pdfPath already is the name soffice chose, nothing moves; otherwise an existing
            // file at pdfPath is deleted first, because File.Move does not overwrite.
            if (!string.Equals(made, Path.GetFullPath(pdfPath), StringComparison.Ordinal))
            {
                if (File.Exists(pdfPath)) File.Delete(pdfPath);
                File.Move(made, pdfPath);
            }
        }

        /// Cesta k soffice: na Windows v Program Files\LibreOffice\program, inde na PATH; null, ak nie je.
        static string Soffice()
        {
            // On Windows only the two Program Files locations are searched, never PATH.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                {
                    string p = Path.Combine(Environment.GetFolderPath(pf), "LibreOffice", "program", "soffice.exe");
                    if (File.Exists(p)) return p;
                }
                return null;
            }
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // Empty PATH entries, such as one left by a trailing separator, are skipped;
                // combining an empty directory with soffice would give a bare relative name.
                if (dir == "") continue;
                string p = Path.Combine(dir, "soffice");
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}

/*
 * Runs the built engine executable under mono as a separate process and returns its exit code with
 * standard output and standard error merged into one string. Arguments are quoted one by one, the
 * stub tools folder goes first on PATH, and an optional dictionary sets environment variables
 * last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TlacomatEngine.Tests
{
    /// Spustí TlacomatEngine.exe pod mono ako používateľ z README; stubs/bin je prvé na PATH.
    static class Cli
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TlacomatEngine.exe");

        public static string Repo
        {
            get
            {
                var d = new DirectoryInfo(Path.GetDirectoryName(Exe));
                while (!File.Exists(Path.Combine(d.FullName, "TlacomatEngine.csproj"))) d = d.Parent;
                return d.FullName;
            }
        }

        public static (int Code, string Out) Run(params string[] args) => Run(null, args);

        public static (int Code, string Out) Run(Dictionary<string, string> env, params string[] args)
        {
            // Each argument is wrapped in quotes with any inner quotes escaped, so {"a":1} reaches
            // the program intact.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", System.Linq.Enumerable.Select(args, a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables.Remove("TLAC_ENGINE_DATA");
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + psi.EnvironmentVariables["PATH"];
            // These entries are applied after the PATH prefix is added, so a PATH given here also
            // removes the stub folder.
            foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var output = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // The handlers run on other threads, so the builder is locked; lines from the two
                // streams can interleave in any order.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // After 300000 ms (five minutes) the process is killed. The second wait has no
                // timeout, so reading the output finishes before ExitCode is taken.
                if (!p.WaitForExit(300000)) p.Kill();
                p.WaitForExit();
                return (p.ExitCode, output.ToString());
            }
        }
    }
}

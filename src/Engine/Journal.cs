/*
 * Keeps a JSON record of print jobs in journal.json under Config.DataDir. Put replaces any entry
 * with the same Id, and Remove drops one. Both reload the whole file, edit the list and rewrite it
 * while holding the lock that Load also takes, so concurrent updates do not lose each other's
 * entries. Save writes a .tmp file and swaps it in with File.Replace, or with File.Move on the
 * first save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TlacomatEngine
{
    /// Tlač, ktorú engine rozbehol: zapisuje sa pred odoslaním do fronty a po ňom.
    internal sealed class JournalEntry
    {
        public int Id;
        public string Doc = "";
        public string Printer = "";
        public bool Submitted;
        public int Pages;
        public DateTime At;
    }

    /// <summary>
    /// Denník tlačí (journal.json v priečinku s dátami): po reštarte podľa neho Recover dohlási
    /// rozpracované tlače a stráž fronty podľa neho nezmaže vlastné úlohy.
    /// Zapisuje sa atómovo ako engine.json.
    /// </summary>
    internal static class Journal
    {
        static readonly object Gate = new object();

        static string FilePath
        {
            get { return Path.Combine(Config.DataDir, "journal.json"); }
        }

        public static List<JournalEntry> Load()
        {
            lock (Gate)
            {
                if (!File.Exists(FilePath)) return new List<JournalEntry>();
                var doc = J.Read(File.ReadAllText(FilePath, Encoding.UTF8));
                // Items in jobs that are not objects are skipped, and entries with an Id of zero
                // or less are dropped; an unparsable at becomes DateTime.MinValue.
                return J.Arr(doc, "jobs").OfType<Dictionary<string, object>>().Select(d => new JournalEntry
                {
                    Id = J.Int(d, "id"),
                    Doc = J.Str(d, "doc"),
                    Printer = J.Str(d, "printer"),
                    Submitted = J.Bool(d, "submitted"),
                    Pages = J.Int(d, "pages"),
                    At = DateTime.TryParse(J.Str(d, "at"), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime at) ? at : DateTime.MinValue
                }).Where(e => e.Id > 0).ToList();
            }
        }

        public static void Put(JournalEntry entry)
        {
            lock (Gate)
            {
                // Load takes Gate again; Monitor locks are reentrant on the same thread, so this
                // nests without blocking.
                var all = Load().Where(e => e.Id != entry.Id).ToList();
                all.Add(entry);
                Save(all);
            }
        }

        public static void Remove(int id)
        {
            lock (Gate)
            {
                var all = Load();
                // The file is rewritten only when an entry was actually removed, so removing an
                // unknown id leaves it untouched.
                if (all.RemoveAll(e => e.Id == id) > 0) Save(all);
            }
        }

        /// Názvy dokumentov našich rozpracovaných tlačí.
        public static HashSet<string> Docs()
        {
            // Duplicate document names collapse into one, and the default comparer is
            // case-sensitive.
            return new HashSet<string>(Load().Select(e => e.Doc));
        }

        /// <summary>
        /// Callers hold Gate; Save takes no lock of its own.
        /// </summary>
        static void Save(List<JournalEntry> all)
        {
            Directory.CreateDirectory(Config.DataDir);
            // At is stored as UTC round-trip text (format o), and Load parses it with
            // RoundtripKind, so it comes back as a UTC DateTime.
            var doc = new Dictionary<string, object>
            {
                { "jobs", all.Select(e => new Dictionary<string, object> {
                    { "id", e.Id }, { "doc", e.Doc }, { "printer", e.Printer }, { "submitted", e.Submitted },
                    { "pages", e.Pages }, { "at", e.At.ToUniversalTime().ToString("o") },
                }).ToList() },
            };
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, J.Write(doc), new UTF8Encoding(false));
            // File.Replace needs an existing target, hence the plain Move when the journal does
            // not yet exist.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace TlacomatEngine
{
    /// <summary>
    /// The engine's persisted identity: which server to talk to and the device
    /// key the server issued at pairing.
    ///
    /// The key is the only secret on the machine. It is written encrypted with
    /// DPAPI (machine scope, so the service account can read it after a reboot),
    /// and the data directory's ACL is reset to SYSTEM + Administrators on every save.
    /// </summary>
    sealed class Config
    {
        public const string Version = "3.0.0";
        public const string ServiceName = "TlacomatEngine";
        /// <summary>
        /// Protect and Unprotect must use the same entropy; changing it makes every stored key
        /// unreadable, and GetKey returns null.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Tlacomat.Engine.v1");

        /// <summary>
        /// Where the engine keeps its files. Without an override this is
        /// ProgramData. When set, the data directory is moved elsewhere, so
        /// several engines can run side by side on one development machine
        /// without seeing each other's identity or queue.
        /// </summary>
        public static string DataOverride;

        public static string DefaultDataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tlacomat"); }
        }

        public static string DataDir
        {
            get
            {
                // A relative override is resolved against the current directory on each call.
                if (!string.IsNullOrEmpty(DataOverride)) return Path.GetFullPath(DataOverride);
                return DefaultDataDir;
            }
        }

        /// <summary>True when data lives outside ProgramData, i.e. when
        /// <see cref="DataOverride"/> is set.</summary>
        public static bool IsDevData
        {
            get { return !string.IsNullOrEmpty(DataOverride); }
        }

        public static string FilePath
        {
            get { return Path.Combine(DataDir, "engine.json"); }
        }

        public static string CacheDir
        {
            get { return Path.Combine(DataDir, "cache"); }
        }

        public bool IsPaired
        {
            // Checks only that a key is stored, not that GetKey can decrypt it.
            get { return DeviceId > 0 && !string.IsNullOrEmpty(KeyProtected) && !string.IsNullOrEmpty(Server); }
        }

        public string Server = "";
        public int DeviceId;
        public string KeyProtected = "";
        public string Name = Environment.MachineName;

        /// <summary>
        /// Local-only test settings, normally empty.
        ///
        ///  * <see cref="PrintToFileDir"/>: a folder that printed jobs are
        ///    written to instead of going to the printer.
        ///  * <see cref="ScanFromDir"/>: a folder whose files stand in for a
        ///    scan, so the scan path runs with no device.
        /// </summary>
        public string PrintToFileDir = "";
        public string ScanFromDir = "";

        /// <summary>
        /// UTC write time at load; compare with FileMtime to notice a file changed by someone else.
        /// Stays DateTime.MinValue when no file existed, which matches FileMtime for a missing
        /// file.
        /// </summary>
        public DateTime LoadedMtime;

        public static Config Load()
        {
            var c = new Config();
            // No file yields an unpaired default config; missing keys also fall back to defaults.
            if (!File.Exists(FilePath)) return c;
            c.LoadedMtime = File.GetLastWriteTimeUtc(FilePath);
            Dictionary<string, object> doc = J.Read(File.ReadAllText(FilePath, Encoding.UTF8));
            c.Server = J.Str(doc, "server", "");
            c.DeviceId = J.Int(doc, "device_id", 0);
            c.KeyProtected = J.Str(doc, "key", "");
            c.Name = J.Str(doc, "name", Environment.MachineName);
            c.PrintToFileDir = J.Str(doc, "print_to_file_dir", "");
            c.ScanFromDir = J.Str(doc, "scan_from_dir", "");
            return c;
        }

        public static DateTime FileMtime()
        {
            return File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
        }

        public void Save()
        {
            // ACL is reset before the key is written, so the file is created under the restricted
            // rules.
            EnsureDataDir();
            var doc = new Dictionary<string, object> {
                { "server", Server },
                { "device_id", DeviceId },
                { "key", KeyProtected },
                { "name", Name },
                // Local-only — see the fields' comment.
                { "print_to_file_dir", PrintToFileDir },
                { "scan_from_dir", ScanFromDir },
            };
            string tmp = FilePath + ".tmp";
            // UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, J.Write(doc), new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves instead.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }

        public byte[] GetKey()
        {
            // Returns null on any failure: no key, bad base64, another machine, or other entropy.
            if (string.IsNullOrEmpty(KeyProtected)) return null;
            try
            {
                return ProtectedData.Unprotect(
                    Convert.FromBase64String(KeyProtected), Entropy, DataProtectionScope.LocalMachine);
            }
            catch { return null; }
        }

        public void SetKey(byte[] key)
        {
            // A null key clears the field, which makes IsPaired false.
            KeyProtected = key == null ? "" : Convert.ToBase64String(
                ProtectedData.Protect(key, Entropy, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// The data directory and its children: SYSTEM and the local
        /// Administrators group full control, nothing else, inheritance cut.
        /// Run on every save, so a directory the admin created or looked at
        /// cannot leave the key readable by ordinary users.
        /// </summary>
        public static void EnsureDataDir()
        {
            string dir = DataDir;
            Directory.CreateDirectory(dir);
            // Bez ACL Windowsu (Mono mimo Windowsu): len priečinky
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { Directory.CreateDirectory(Path.Combine(dir, "logs")); Directory.CreateDirectory(Path.Combine(dir, "cache")); return; }
            var ds = new DirectorySecurity();
            // Protected from inheritance, and inherited rules are dropped rather than copied, so
            // only the rules added here apply.
            ds.SetAccessRuleProtection(true, false);
            ds.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            ds.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            // With a relocated data directory the engine runs as the current
            // user; this rule lets it read and write its own files without
            // elevation.
            if (IsDevData)
            {
                var me = WindowsIdentity.GetCurrent().User;
                if (me != null)
                {
                    ds.AddAccessRule(new FileSystemAccessRule(me,
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                }
            }
            // Replaces the directory's access list with exactly these rules.
            Directory.SetAccessControl(dir, ds);
            // Created after the ACL is set, so new subdirectories inherit it.
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            Directory.CreateDirectory(Path.Combine(dir, "cache"));
        }

        /// <summary>
        /// Refuse anything but an absolute https URL without user info, query
        /// or fragment.
        ///
        /// Plain http is allowed ONLY towards the loop-back host (127.0.0.1 or
        /// localhost), which nothing outside the machine can reach. The
        /// signature travels in headers, so the request is exactly as
        /// authenticated as over TLS — but not as confidential, which is why
        /// this is loop-back only, not "any http".
        /// </summary>
        public static string CheckServerUrl(string url)
        {
            url = (url ?? "").Trim().TrimEnd('/');
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u))
                throw new ArgumentException("Adresa servera nie je platná.");
            // Only these two host strings count as loop-back for plain http.
            bool loopback = u.Host == "127.0.0.1" || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            if (u.Scheme != "https" && !(u.Scheme == "http" && loopback))
                throw new ArgumentException("Adresa servera musí začínať https://");
            if (!string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
                throw new ArgumentException("Adresa servera nesmie obsahovať meno, heslo ani parametre.");
            // The result never ends in "/", so appending "/api/" gives a single slash.
            return u.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }
    }
}

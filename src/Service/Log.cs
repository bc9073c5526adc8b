using System;
using System.IO;
using System.Text;

namespace TlacomatEngine
{
    /// <summary>
    /// Denník enginu: riadok s časom a úrovňou do logs\engine-RRRR-MM-DD.log v priečinku z Init,
    /// v okne aj na konzolu. Píše sa z viacerých vlákien naraz, preto zámok.
    /// </summary>
    static class Log
    {
        static readonly object Gate = new object();
        static string dir;

        public static bool ToConsole;

        public static void Init(string dataDir)
        {
            string d = Path.Combine(dataDir, "logs");
            try { Directory.CreateDirectory(d); }
            catch (Exception e) { Console.Error.WriteLine("Denník sa nedá založiť v " + d + ": " + e.Message); return; }
            lock (Gate) dir = d;
        }

        public static void Info(string msg) { Write("INFO ", msg); }
        public static void Warn(string msg) { Write("WARN ", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }

        static void Write(string level, string msg)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + msg;
            lock (Gate)
            {
                // Pred Init (alebo bez neho) ide riadok aspoň na konzolu.
                if (ToConsole || dir == null) Console.WriteLine(line);
                if (dir == null) return;
                try { File.AppendAllText(Path.Combine(dir, "engine-" + now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine, new UTF8Encoding(false)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}

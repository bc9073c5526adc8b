/*
 * Parses and writes JSON with JavaScriptSerializer, then reads typed values out of the resulting
 * dictionaries without throwing on bad input, a missing key or a wrong type. Read turns text into
 * a dictionary. Str, Long, Int, Bool, Obj, Arr and Ints all look up the key through Get, convert
 * numbers through Num, and fall back to a default or an empty container.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace TlacomatEngine
{
    /// <summary>
    /// JSON pre engine.json, denník a komunikáciu so serverom (JavaScriptSerializer).
    /// Čítanie je zhovievavé: chýbajúci kľúč, null alebo iný číselný typ dajú predvolenú hodnotu.
    /// </summary>
    static class J
    {
        // Náhľady v analýze prekročia predvolené 2 MB.
        static JavaScriptSerializer Serializer()
        {
            // A new serializer is built on every call, so no settings or state are shared between
            // threads.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        }

        /// Prázdny alebo neplatný text (napr. HTML chybová stránka) = prázdny slovník.
        public static Dictionary<string, object> Read(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new Dictionary<string, object>();
            // Valid JSON whose top level is an array or a plain value also gives an empty
            // dictionary, because the cast to Dictionary yields null.
            try { return Serializer().DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch (ArgumentException) { return new Dictionary<string, object>(); }
            catch (InvalidOperationException) { return new Dictionary<string, object>(); }
        }

        public static string Write(object value)
        {
            return Serializer().Serialize(value);
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> d, string key, string def = "")
        {
            var v = Get(d, key);
            return v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// Číslo z ľubovoľného číselného typu (aj z textu), inak null.
        static long? Num(object v)
        {
            // Booleans are refused, so true never reads as 1. A fractional value such as 2.0 is
            // rounded by Convert.ToInt64, and a string such as "7" is parsed.
            if (v == null || v is bool) return null;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return null; }
            catch (OverflowException) { return null; }
            catch (InvalidCastException) { return null; }
        }

        public static long Long(Dictionary<string, object> d, string key, long def = 0)
        {
            return Num(Get(d, key)) ?? def;
        }

        public static int Int(Dictionary<string, object> d, string key, int def = 0)
        {
            long? v = Num(Get(d, key));
            // A null from Num makes both lifted comparisons false, so def is returned both for an
            // unreadable value and for one outside int range, such as 5000000000.
            return v >= int.MinValue && v <= int.MaxValue ? (int)v.Value : def;
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool def = false)
        {
            var v = Get(d, key);
            if (v is bool) return (bool)v;
            // Strings never reach Num here: only "1" and "true" in any letter case give true, so
            // "5" or "yes" gives false, not def.
            if (v is string) return (string)v == "1" || ((string)v).Equals("true", StringComparison.OrdinalIgnoreCase);
            long? n = Num(v);
            return n.HasValue ? n != 0 : def;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static IEnumerable<object> Arr(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as object[] ?? new object[0];
        }

        public static List<int> Ints(Dictionary<string, object> d, string key)
        {
            // Elements that are not numbers, or do not fit int, are dropped rather than defaulted:
            // [3,"x",4] gives 3 and 4.
            return Arr(d, key).Select(Num).Where(n => n >= int.MinValue && n <= int.MaxValue).Select(n => (int)n.Value).ToList();
        }
    }
}

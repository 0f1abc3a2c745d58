/*
 * Keeps string preferences in memory, loaded once from settings.dat in the application-data folder
 * and written back later. Each file line is a key, a tab, then the Base64 of the UTF-8 value. Set
 * validates a pair, marks the store dirty and restarts a 500 ms Windows Forms timer whose tick
 * calls Flush. Flush rewrites the whole file through a temporary file. ToJs serialises the store
 * as a JavaScript object literal, and DeviceId keeps its own id file in the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Mankala
{
    // Long-term storage for the page's preferences: a key-value store kept in
    // %APPDATA%\Mankala\settings.dat, NOT under the exe, so it survives refreshes,
    // program restarts AND program updates.
    internal static class Settings
    {
        // Stable install id, generated once into device.id next to settings.dat.
        public static string DeviceId()
        {
            var path = Path.Combine(Dir, "device.id");
            try
            {
                string v;
                if (File.Exists(path))
                {
                    v = File.ReadAllText(path).Trim();
                    // A stored id must be exactly 32 lowercase hex characters; anything else is
                    // replaced by a new one.
                    if (Regex.IsMatch(v, "^[a-f0-9]{32}$")) return v;
                }
                // The "N" format gives 32 lowercase hex digits with no dashes, so the new id
                // passes the check above on later calls.
                v = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Dir);
                File.WriteAllText(path, v);
                return v;
            }
            catch (Exception) { return ""; }
        }

        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mankala");
        private static readonly string FilePath =
            Path.Combine(Dir, "settings.dat");
        private static readonly string MainPath = Path.Combine(Dir, "settings.dat");
        private static readonly Regex KeyRe = new Regex("^[A-Za-z0-9_-]{1,40}$");
        /// <summary>
        /// Static fields initialise in textual order, so Load can use FilePath and KeyRe only
        /// because they are declared above this line.
        /// </summary>
        private static readonly Dictionary<string, string> data = Load();

        private static Dictionary<string, string> Load()
        {
            var d = new Dictionary<string, string>();
            try
            {
                var src = File.Exists(FilePath) ? FilePath : MainPath;
                if (File.Exists(src))
                    foreach (var ln in File.ReadAllLines(src))
                    {
                        var i = ln.IndexOf('\t');
                        // A line with no tab, or with a tab at index 0 (an empty key), is skipped.
                        if (i <= 0) continue;
                        var k = ln.Substring(0, i);
                        if (!KeyRe.IsMatch(k)) continue;
                        // A bad Base64 value skips only that line; if a key appears twice, the
                        // later line wins.
                        try { d[k] = Encoding.UTF8.GetString(Convert.FromBase64String(ln.Substring(i + 1))); }
                        catch (Exception) { }
                    }
            }
            catch (Exception) { }
            return d;
        }

        public static string Get(string k) { string v; return data.TryGetValue(k, out v) ? v : null; }

        private static Timer timer; private static bool dirty;
        public static void Set(string k, string v)
        {
            // Values over 200000 characters and keys failing KeyRe are dropped silently.
            if (!KeyRe.IsMatch(k) || v == null || v.Length > 200000) return;
            // The store never grows past 200 keys; an existing key can always be updated.
            if (data.Count >= 200 && !data.ContainsKey(k)) return;
            data[k] = v; dirty = true;
            // Writes are debounced: a game's achievement burst coalesces into one file write
            if (timer == null)
            {
                timer = new Timer();
                timer.Interval = 500;
                timer.Tick += delegate { timer.Stop(); Flush(); };
            }
            // Restarting on every call pushes the write back, so three Sets 100 ms apart produce
            // one write about 500 ms after the last one.
            timer.Stop(); timer.Start();
        }
        public static void Flush()
        {
            if (!dirty) return;
            // The flag is cleared before writing; the catch sets it again, so a failed write is
            // retried on the next Flush.
            dirty = false;
            try
            {
                Directory.CreateDirectory(Dir);
                var sb = new StringBuilder();
                foreach (var kv in data)
                    sb.Append(kv.Key).Append('\t').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value))).Append('\n');
                var tmp = FilePath + ".tmp";
                // The full text goes to the temporary file first, and the real file is swapped
                // only after that write succeeds.
                File.WriteAllText(tmp, sb.ToString());
                // With no previous file, just move the temporary one into place.
                if (File.Exists(FilePath))
                    File.Replace(tmp, FilePath, null);
                else
                    File.Move(tmp, FilePath);
            }
            catch (Exception) { dirty = true; }
        }

        // Minimal JSON string escape (quotes, backslash, control), valid as a JS literal.
        private static string Js(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c == 0x2028 || c == 0x2029 || c == '<' || c == '>')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
        public static string ToJs()
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in data)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Js(kv.Key)).Append(':').Append(Js(kv.Value));
            }
            return sb.Append('}').ToString();
        }
    }
}

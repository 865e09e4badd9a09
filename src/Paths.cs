/*
 * Locates everything the program keeps under one home directory and caches what was last installed
 * there. Paths derives the game folder, state file and launcher location from Home, so Home must
 * be set before any of them is read. State loads and saves that cache as JSON. It lets a caller
 * skip rehashing a file whose recorded size, timestamp and hash still agree with the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace BombClash
{
    internal static class Paths
    {
        public const string AppName = "Bomb Clash";
        public const string ExeName = "BombClash.exe";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BombClash";
        public static string Home;
        public static bool Custom;

        public static string Game { get { return Path.Combine(Home, "game"); } }
        public static string State { get { return Path.Combine(Home, "state.json"); } }
        public static string Launcher { get { return Path.Combine(Home, ExeName); } }
        public static string Self { get { return System.Windows.Forms.Application.ExecutablePath; } }
        /// <summary>
        /// Compares full paths case-insensitively, so differences in casing or relative segments
        /// still count as running from home.
        /// </summary>
        public static bool RunningFromHome { get { return string.Equals(Path.GetFullPath(Self), Path.GetFullPath(Launcher), StringComparison.OrdinalIgnoreCase); } }
        public static bool Installed { get { return File.Exists(Launcher); } }
    }

    internal class State
    {
        public long Serial;
        public string Version = "";
        /// <summary>
        /// Each value is {length, last-write UTC ticks, sha256 hex}, as captured by Record.
        /// </summary>
        public Dictionary<string, object[]> Files = new Dictionary<string, object[]>();

        public static State Load()
        {
            State s = new State();
            // A missing or unparsable state file yields an empty State, so every file counts as
            // unverified.
            try
            {
                if (!File.Exists(Paths.State)) return s;
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
                Dictionary<string, object> d = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Paths.State, Encoding.UTF8));
                s.Serial = Convert.ToInt64(d["serial"]);
                s.Version = (string)d["version"];
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)d["files"])
                    s.Files[kv.Key] = (object[])kv.Value;
            }
            catch (Exception ex) { Log.Write("state.json unreadable, rechecking everything: " + ex.Message); }
            return s;
        }

        public void Save()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["serial"] = Serial; d["version"] = Version; d["files"] = Files;
            // Writing a sibling temp file and then replacing or moving it means an interrupted
            // write leaves the previous state.json intact.
            string tmp = Paths.State + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.Serialize(d), Encoding.UTF8);
            if (File.Exists(Paths.State)) File.Replace(tmp, Paths.State, null);
            else File.Move(tmp, Paths.State);
        }

        public bool Matches(string rel, FileEntry f, FileInfo fi)
        {
            // An entry that does not have exactly three values counts as a mismatch.
            object[] v; if (!Files.TryGetValue(rel, out v) || v.Length != 3) return false;
            if ((string)v[2] != f.Sha) return false;
            // True only when the recorded hash equals the manifest's and the file still has the
            // manifest size plus the exact recorded length and timestamp. Touching the file or a
            // new manifest hash forces a rehash.
            return fi.Exists && fi.Length == f.Size && Convert.ToInt64(v[0]) == fi.Length && Convert.ToInt64(v[1]) == fi.LastWriteTimeUtc.Ticks;
        }

        public void Record(string rel, string path, string sha)
        {
            FileInfo fi = new FileInfo(path);
            Files[rel] = new object[] { fi.Length, fi.LastWriteTimeUtc.Ticks, sha };
        }
    }
}

/*
 * Counts deaths per player and per death key. Each player's counts are read from disk on first
 * access and cached for the life of the object. The whole file is rewritten on every increment.
 * Read and write errors are swallowed, so counting carries on in memory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FulingHeckler
{
    /// <summary>
    /// Per-player death counts, stored in a folder so they survive restarts.
    /// One small text file per player, "key=count" per line.
    /// </summary>
    public class DeathMemory
    {
        readonly string _folder;
        /// <summary>
        /// Once a player is cached, their file is not read again; Reset replaces the entry instead.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, int>> _cache = new Dictionary<string, Dictionary<string, int>>();

        public DeathMemory(string folder) { _folder = folder; }

        /// <summary>Adds one to the count for this death and returns the new count.</summary>
        public int Increment(string playerName, string key)
        {
            var counts = Load(playerName);
            // A missing key leaves n at 0, so the first death of a kind returns 1.
            counts.TryGetValue(key, out var n);
            counts[key] = ++n;
            Save(playerName, counts);
            return n;
        }

        public int Get(string playerName, string key)
        {
            Load(playerName).TryGetValue(key, out var n);
            return n;
        }

        public void Reset(string playerName)
        {
            _cache[playerName] = new Dictionary<string, int>();
            // A failed delete is ignored; the emptied cache still decides counts for the rest of
            // the session.
            try { File.Delete(PathFor(playerName)); } catch { }
        }

        Dictionary<string, int> Load(string playerName)
        {
            if (_cache.TryGetValue(playerName, out var mem)) return mem;
            mem = new Dictionary<string, int>();
            try
            {
                var p = PathFor(playerName);
                if (File.Exists(p))
                {
                    foreach (var line in File.ReadAllLines(p))
                    {
                        // LastIndexOf keeps keys that contain '=' intact; eq > 0 rejects lines
                        // with an empty key, and lines with a non-numeric count are skipped.
                        var eq = line.LastIndexOf('=');
                        if (eq > 0 && int.TryParse(line.Substring(eq + 1), out var n))
                            mem[line.Substring(0, eq)] = n;
                    }
                }
            }
            catch { /* start fresh if the file is unreadable */ }
            // The map is cached even after a failed read, so the file is not retried and the next
            // save overwrites it.
            _cache[playerName] = mem;
            return mem;
        }

        void Save(string playerName, Dictionary<string, int> mem)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                // Sorting by key keeps the file's line order stable between saves.
                File.WriteAllLines(PathFor(playerName), mem.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value).ToArray());
            }
            catch { /* counting is best-effort */ }
        }

        string PathFor(string playerName)
        {
            // Invalid file-name characters become '_' and a null name becomes "unknown", so "a/b"
            // is stored in a_b.txt and can share a file with a player actually named "a_b".
            var safe = new string((playerName ?? "unknown").Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(_folder, safe + ".txt");
        }
    }
}

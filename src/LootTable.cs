/*
 * Turns the loot file's text into weighted entries and picks one at random by weight. Load is
 * called with the file's lines and rebuilds Entries and Warnings from scratch, skipping bad lines
 * with a warning instead of throwing. Pick then draws from the finished list. ReadDefault supplies
 * the shipped list, both for writing a fresh loot file and when reading fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FulingHeckler
{
    // The loot file, FulingHeckler.loot.txt: `Prefab | weight | amount | tier` lines joined by newlines
    // (see `DefaultLoot.txt`). `amount` is `N` or `min-max`; `weight` is a positive number (relative odds);
    // `tier` is junk, meh, nice or treasure. Bad lines are skipped and reported, never thrown. Default tier junk.
    public class LootEntry
    {
        /// <summary>
        /// The prefab name exactly as written in the first column; it is not checked against the
        /// game here.
        /// </summary>
        public string Item;
        public double Weight;
        /// <summary>
        /// Both start at 1, so a line with no amount column gives exactly one item.
        /// </summary>
        public int Min = 1, Max = 1;
        public LootTier Tier;
    }

    public class LootTable
    {
        public readonly List<LootEntry> Entries = new List<LootEntry>();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Rebuilds the table in place. Entries and Warnings are cleared first, so a reload never
        /// stacks on an earlier load.
        /// </summary>
        public void Load(IEnumerable<string> rawLines)
        {
            Entries.Clear();
            Warnings.Clear();
            // Counts every raw line, blank and # lines included, so a warning's number matches the
            // line in the file.
            int n = 0;
            foreach (var raw in rawLines)
            {
                n++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split('|').Select(p => p.Trim()).ToArray();
                // A line needs at least an item and a weight. "Wood" alone, or "| 2", is reported
                // and dropped.
                if (parts.Length < 2 || parts[0].Length == 0)
                {
                    Warnings.Add($"line {n}: expected 'item | weight | amount | tier', skipped.");
                    continue;
                }
                var e = new LootEntry { Item = parts[0] };
                // Invariant culture, so "0.5" parses the same whatever the system's locale. Zero
                // or negative weights are refused, which keeps the total in Pick above zero.
                if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out e.Weight) || e.Weight <= 0)
                {
                    Warnings.Add($"line {n}: weight '{parts[1]}' must be a positive number, skipped.");
                    continue;
                }
                if (parts.Length >= 3 && parts[2].Length > 0)
                {
                    var amt = parts[2].Split('-');
                    // "1-3" gives Min 1 and Max 3, and "2" gives 2 and 2. A zero amount, or a
                    // range such as "3-1" whose end is below its start, drops the line.
                    if (!int.TryParse(amt[0].Trim(), out e.Min) || e.Min < 1)
                    {
                        Warnings.Add($"line {n}: amount '{parts[2]}' should look like 2 or 1-3, skipped."); continue;
                    }
                    e.Max = e.Min;
                    if (amt.Length > 1 && (!int.TryParse(amt[1].Trim(), out e.Max) || e.Max < e.Min))
                    {
                        Warnings.Add($"line {n}: amount '{parts[2]}' should look like 2 or 1-3, skipped."); continue;
                    }
                }
                // A bad tier does not drop the line. The entry is kept as junk with a warning, and
                // the tier match ignores case.
                if (parts.Length >= 4 && parts[3].Length > 0 && !Enum.TryParse(parts[3], true, out e.Tier))
                {
                    Warnings.Add($"line {n}: tier '{parts[3]}' should be junk, meh, nice or treasure; using junk.");
                    e.Tier = LootTier.Junk;
                }
                Entries.Add(e);
            }
        }

        // Weighted pick; null if the table is empty.
        public LootEntry Pick(System.Random rng)
        {
            // Example with weights 3 and 1: the total is 4. A roll of 3.2 minus 3 leaves 0.2, then
            // minus 1 gives -0.8, so the second entry is picked. It wins a quarter of the time.
            double total = Entries.Sum(e => e.Weight);
            if (total <= 0) return null;
            double r = rng.NextDouble() * total;
            foreach (var e in Entries) { r -= e.Weight; if (r < 0) return e; }
            // Reached only if floating-point rounding leaves r at or above zero after the last
            // subtraction.
            return Entries[Entries.Count - 1];
        }

        // The embedded default list (DefaultLoot.txt, resource FulingHeckler.DefaultLoot.txt).
        public static string ReadDefault()
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream("FulingHeckler.DefaultLoot.txt"))
            {
                // If the resource is absent from the assembly, a one-line list stands in so
                // callers always get something to parse.
                if (s == null) return "Pukeberries | 1 | 1-2 | junk\n";
                using (var r = new System.IO.StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }
    }
}

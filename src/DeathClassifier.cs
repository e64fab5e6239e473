using System.Collections.Generic;
using System.Linq;

namespace FulingHeckler
{
    /// <summary>
    /// Raw information about a death.
    /// </summary>
    public class DeathInfo
    {
        /// <summary>
        /// Compared against the game's hit type names, case-sensitively; null counts as empty.
        /// </summary>
        public string HitType;
        public string KillerPrefab;
        public string KillerName;       // display name, may be empty
        public bool KillerIsPlayer;
        public bool KillerIsSelf;       // killer is the victim
    }

    /// <summary>One cause of death, as far as the quip file is concerned.</summary>
    public class DeathEvent
    {
        public string Key;              // exact match key, e.g. "enemy:eikthyr", "fall"
        public DeathCategory Category;  // which settings category gates it
        public string KillerName;       // for the {killer} placeholder (may be null)
        /// <summary>
        /// Built by Classify, so it is never empty and its last entry is always "generic".
        /// </summary>
        public List<string> Chain;      // fallback lookup chain, most specific first, ended by "generic"
    }

    /// <summary>
    /// Turns raw death info into a lookup chain. Pure logic (no game types); bosses are
    /// recognised by their prefab names.
    /// </summary>
    public static class DeathClassifier
    {
        /// <summary>
        /// Case-insensitive, so a prefab name in any casing still adds the "boss" step to the
        /// chain.
        /// </summary>
        static readonly HashSet<string> Bosses = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader"
        };

        public static DeathEvent Classify(DeathInfo d)
        {
            string key;
            DeathCategory category;

            // A matching hit type wins over the killer, so a creature that knocks the player off a
            // cliff still counts as a fall.
            switch (d.HitType ?? "")
            {
                // environment hit types come first, whoever is nearby
                case "Drowning": key = "drowning"; category = DeathCategory.Environment; break;
                case "Fall": key = "fall"; category = DeathCategory.Falling; break;
                // Two hit types share one key, so quips and death counts for them are pooled.
                case "Burning":
                case "CinderFire": key = "burning"; category = DeathCategory.Environment; break;
                case "Freezing": key = "freezing"; category = DeathCategory.Environment; break;
                case "Poisoned": key = "poison"; category = DeathCategory.Environment; break;
                case "Smoke": key = "smoke"; category = DeathCategory.Environment; break;
                case "EdgeOfWorld": key = "edge"; category = DeathCategory.Environment; break;
                case "Water":
                case "AshlandsOcean": key = "boiled"; category = DeathCategory.Environment; break;
                case "Tree": key = "tree"; category = DeathCategory.Trees; break;
                case "Self": key = "self"; category = DeathCategory.FriendlyFire; break;
                case "Cart": key = "cart"; category = DeathCategory.Other; break;
                case "Boat": key = "boat"; category = DeathCategory.Other; break;
                case "Structural": key = "structural"; category = DeathCategory.Other; break;
                case "Stalagtite": key = "stalactite"; category = DeathCategory.Environment; break;
                case "AshlandsLava": key = "lava"; category = DeathCategory.Environment; break;
                case "Incinerator": key = "incinerator"; category = DeathCategory.Other; break;
                case "Catapult":
                case "Turret": key = "siege"; category = DeathCategory.Other; break;
                default:
                {
                    // Self is checked before player, since a self-kill may also be flagged as
                    // killed by a player.
                    if (d.KillerIsSelf) { key = "self"; category = DeathCategory.FriendlyFire; }
                    else if (d.KillerIsPlayer) { key = "friend"; category = DeathCategory.FriendlyFire; }
                    else
                    {
                        var chain = new List<string>();
                        if (!string.IsNullOrEmpty(d.KillerPrefab))
                        {
                            // Lowercased to match quip events, which Load also lowercases, e.g.
                            // "Eikthyr" becomes "enemy:eikthyr".
                            key = "enemy:" + d.KillerPrefab.ToLowerInvariant();
                            category = DeathCategory.Creatures;
                            chain.Add(key);
                            if (Bosses.Contains(d.KillerPrefab)) chain.Add("boss");
                            chain.Add("enemy");
                        }
                        else
                        {
                            key = "unknown";
                            category = DeathCategory.Other;
                            chain.Add(key);
                        }
                        chain.Add("generic");
                        // Returns early because this branch builds a longer chain than the
                        // two-entry one used below.
                        return new DeathEvent { Key = key, Category = category, KillerName = d.KillerName, Chain = chain };
                    }
                    break;
                }
            }

            // Non-creature deaths get only their own key, then "generic".
            return new DeathEvent { Key = key, Category = category, KillerName = d.KillerName, Chain = new List<string> { key, "generic" } };
        }
    }

    /// <summary>
    /// One line of the quips file.
    /// Format: event | when | text    e.g.  enemy:eikthyr | repeat | {killer} again! Who do you not like?!
    /// 'event' is matched against the death's lookup chain, most specific first, down to generic.
    /// </summary>
    public class QuipLine
    {
        public string Event;
        public When When;
        public string Text;

        public bool UsesKiller => Text.Contains("{killer}");
    }

    /// <summary>
    /// The parsed quips file.
    /// </summary>
    public class QuipBook
    {
        public readonly List<QuipLine> Lines = new List<QuipLine>();
        public readonly List<string> Warnings = new List<string>();

        public int Count => Lines.Count;

        public void Load(IEnumerable<string> rawLines)
        {
            Lines.Clear();
            Warnings.Clear();
            int n = 0;
            foreach (var raw in rawLines)
            {
                n++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                // A limit of 3 keeps any '|' inside the text as part of the text.
                var parts = line.Split(new[] { '|' }, 3);
                if (parts.Length < 3)
                {
                    Warnings.Add($"line {n}: expected 'event | when | text', skipped.");
                    continue;
                }
                // IsDefined is needed because TryParse also accepts plain numbers such as "7" that
                // name no When value.
                if (!System.Enum.TryParse<When>(parts[1].Trim(), true, out var when) || !System.Enum.IsDefined(typeof(When), when))
                {
                    Warnings.Add($"line {n}: unknown 'when' '{parts[1].Trim()}' (use first, repeat, milestone or any), skipped.");
                    continue;
                }
                var text = parts[2].Trim();
                // A line with empty text is dropped without a warning.
                if (text.Length == 0) continue;
                Lines.Add(new QuipLine { Event = parts[0].Trim().ToLowerInvariant(), When = when, Text = text });
            }
        }

        /// <summary>Loads the quips file built into the DLL for a language; null if we don't carry that language.</summary>
        public static string ReadBuiltInQuips(string language)
        {
            // English, and any unset language, use the default quips resource rather than a
            // language resource.
            if (string.IsNullOrEmpty(language) || language == "English") return ReadDefaultQuips();
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream("FulingHeckler.Quips." + language + ".txt"))
            {
                if (s == null) return null;
                using (var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }

        /// <summary>
        /// Maps each old wording to the current one so SameText treats a file still holding old
        /// lines as unchanged; keys must already be in Norm's form: single spaces, " | " between
        /// fields.
        /// </summary>
        static readonly Dictionary<string, string> RetiredLines = new Dictionary<string, string>
        {
            { "enemy:drake | any | Ice-bird freeze you! {me} stay away from mountain. Mountain is mean.",
              "enemy:hatchling | any | Ice-bird freeze you! {me} stay away from mountain. Mountain is mean." },
            { "generic | repeat | Tall-one die {count} time. {me} counting on fingers. Need more fingers.",
              "generic | repeat | Tall-one die {n} times. {me} counting on fingers. Need more fingers." },
            { "fall | repeat | Tall-one jump, tall-one go splat. {count} splat! {me} love this game.",
              "fall | repeat | Tall-one jump, tall-one go splat. {n} splats! {me} love this game." },
            { "tree | repeat | Tree kill you {count} time. {me} think trees on Fuling side.",
              "tree | repeat | Tree kill you {n} times. {me} think trees on Fuling side." },
            { "enemy:deer | repeat | Deer get you {count} time. Deer is not even angry. Deer just walking.",
              "enemy:deer | repeat | Deer get you {n} times. Deer not even angry. Deer just walking." },
            { "enemy:blob | any | Puddle beat you. Angry puddle. {me} has seen everything now.",
              "enemy:blob | any | Puddle beat you. Angry puddle. {me} seen everything now." },
            { "enemy:goblin | any | My cousin get you! Cousin will be so happy! {me} bring cake.",
              "enemy:goblin | any | {me} cousin get you! Cousin will be so happy! {me} bring cake." },
            { "enemy:goblinarcher | any | Cousin with bow! Good shot cousin!",
              "enemy:goblinarcher | any | Cousin with bow! Good shot, cousin!" }
        };

        /// <summary>
        /// Lines that Norm leaves out, so a file lacking them still compares as the same.
        /// </summary>
        static readonly HashSet<string> AddedLines = new HashSet<string>
        {
            "lava | first | Floor is lava! Tall-one not know game? {me} know game. {me} WIN game.",
            "lava | repeat | Hot rock again! {me} smell you from far away. Crispy.",
            "lava | repeat | Tall-one go swimming in fire-water. {me} stay on cold rock. Smart {me}.",
            "incinerator | any | Tall-one jump in big junk-box! Box eat tall-one! {me} put junk in there, not tall-ones!",
            "incinerator | any | Poof! Tall-one gone! Like junk! {me} laughing SO hard!"
        };

        /// <summary>True if both quips files hold the same lines in the same order, once retired
        /// wordings are mapped to their current ones and newly added lines are left out.</summary>
        public static bool SameText(string a, string b)
        {
            // comments and whitespace ignored, since those are about the file rather than the world
            IEnumerable<string> Norm(string t) => (t ?? "").Replace("\r", "").Split('\n')
                .Select(l => string.Join(" | ", l.Split('|').Select(x => string.Join(" ", x.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries)))))
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => RetiredLines.TryGetValue(l, out var same) ? same : l)
                .Where(l => !AddedLines.Contains(l));

            // Order matters: the same lines in a different order are not the same text.
            return Norm(a).SequenceEqual(Norm(b));
        }

        public static string ReadDefaultQuips()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream("FulingHeckler.DefaultQuips.txt"))
            {
                // Keeps the add-on talking with one generic line when the resource is absent from
                // the DLL.
                if (s == null) return "generic | any | Hehehe! Fuling has no words. Fuling laughing too hard.\n";
                using (var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }
    }

    /// <summary>Fills the {name}, {killer}, {count}, {n} and {me} placeholders, and turns counts into ordinal words.</summary>
    public static class Placeholders
    {
        public static string TallOne = "tall-one";
        public static string Something = "something";

        /// <summary>Spells an ordinal count out ("5th"); swapped for the active language's word.</summary>
        public static System.Func<int, string> OrdinalWord;

        public static string Fill(string text, string playerName, string killerName, int count)
        {
            return text
                .Replace("{name}", string.IsNullOrEmpty(playerName) ? TallOne : playerName)
                .Replace("{killer}", string.IsNullOrEmpty(killerName) ? Something : killerName)
                .Replace("{count}", Ordinal(count))
                .Replace("{n}", count.ToString());
        }

        /// <summary>
        /// Turns a line's {me} into "Fuling", or, with the given chance, into his own name
        /// when he has one. Lines without {me} are passed through.
        /// </summary>
        public static string FillMe(string text, string ownName, double nameChance, System.Random rng)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf("{me}", System.StringComparison.OrdinalIgnoreCase) < 0)
                return text;
            // The roll is made only when there is an own name, so a line with no name draws
            // nothing from rng.
            var name = !string.IsNullOrEmpty(ownName) && rng.NextDouble() < nameChance ? ownName : "Fuling";
            return System.Text.RegularExpressions.Regex.Replace(text, @"\{me\}", name,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        public static string Ordinal(int n)
        {
            if (OrdinalWord != null) return OrdinalWord(n);
            // 11 to 13 take "th" whatever their last digit: 11th, 112th, but 21st and 102nd.
            int h = n % 100;
            string suf = (h >= 11 && h <= 13) ? "th"
                : (n % 10 == 1) ? "st" : (n % 10 == 2) ? "nd" : (n % 10 == 3) ? "rd" : "th";
            return n + suf;
        }
    }

    /// <summary>The slice of config the picker needs, gathered up in one place.</summary>
    public class PickerSettings
    {
        public float ChanceToComment = 0.6f;
        public bool AlwaysCommentOnFirst = true;
        public float CooldownSeconds = 90f;
        public System.Collections.Generic.HashSet<int> Milestones = new System.Collections.Generic.HashSet<int> { 5, 10, 25, 50, 100 };

        public static System.Collections.Generic.HashSet<int> ParseMilestones(string s)
        {
            var set = new System.Collections.Generic.HashSet<int>();
            foreach (var part in (s ?? "").Split(','))
                if (int.TryParse(part.Trim(), out var v) && v > 1)
                    set.Add(v);
            return set;
        }
    }

    /// <summary>What the picker said about a death, and crucially what it stayed silent about and why.</summary>
    public class Decision
    {
        public string Line;         // null if silent
        public bool IsFirst;
        public bool IsMilestone;
        public string Reason;
        public System.Collections.Generic.List<string> DeathChain; // e.g. [enemy:eikthyr, boss, enemy, generic]

        public bool IsSpecial => IsFirst || IsMilestone;
    }

    /// <summary>
    /// Targets per death, parsed from rows of "key: target, target, ..." separated by '|', where
    /// the keys are the same lookup keys the quips file uses; a death with no row of its own
    /// falls back to the generic row.
    /// </summary>
    public class ImpressionBook
    {
        public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> Moves =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.OrdinalIgnoreCase);

        public static ImpressionBook Parse(string s)
        {
            var b = new ImpressionBook();
            foreach (var row in (s ?? "").Split('|'))
            {
                // LastIndexOf lets keys that hold a colon, such as "enemy:troll: a, b", keep it.
                var colon = row.LastIndexOf(':');
                // A row with no colon, or one that starts with it, has no key and is skipped.
                if (colon <= 0) continue;
                var move = row.Substring(0, colon).Trim();
                var targets = NameList.Parse(row.Substring(colon + 1));
                // A later row with the same key replaces an earlier one.
                if (move.Length > 0 && targets.Count > 0) b.Moves[move] = targets;
            }
            return b;
        }

        /// <summary>The targets that fit a death, most specific first, the way lines do.</summary>
        public System.Collections.Generic.List<string> For(System.Collections.Generic.IList<string> chain)
        {
            if (chain != null)
                foreach (var key in chain)
                    if (key != null && Moves.TryGetValue(key, out var t)) return t;
            // Returns a fresh empty list when there is no generic row, so callers never get null.
            return Moves.TryGetValue("generic", out var g) ? g : new System.Collections.Generic.List<string>();
        }
    }

    /// <summary>
    /// Picks whether Fuling says anything for a death, and what.
    /// </summary>
    public static class QuipPicker
    {
        const int RecentMemory = 10;
        /// <summary>
        /// Static, so recent lines are remembered across all players and deaths until the game
        /// restarts.
        /// </summary>
        static readonly System.Collections.Generic.Queue<string> Recent = new System.Collections.Generic.Queue<string>();

        public static Decision Decide(QuipBook book, DeathEvent ev, int count, PickerSettings s,
            float secondsSinceLastComment, bool categoryEnabled, System.Random rng)
        {
            if (!categoryEnabled) return Quiet("category turned off");

            bool first = count == 1;
            // A first death can also be a milestone only if the set holds 1, which ParseMilestones
            // never allows.
            bool milestone = s.Milestones.Contains(count);

            // first and milestone always speak; everything else rolls and waits for the cooldown
            bool mustSpeak = (first && s.AlwaysCommentOnFirst) || milestone;
            if (!mustSpeak)
            {
                // Cooldown comes before the roll so a death during the cooldown uses no random
                // number.
                if (secondsSinceLastComment < s.CooldownSeconds) return Quiet("on cooldown");
                if (rng.NextDouble() >= s.ChanceToComment) return Quiet("chose to stay home");
            }

            // first/milestone lines may fall back to repeat/any, but repeat never borrows first/milestone lines
            var whens = first ? new[] { When.First, When.Any }
                : milestone ? new[] { When.Milestone, When.Repeat, When.Any }
                : new[] { When.Repeat, When.Any };

            var line = Find(book, ev.Chain, whens, rng);
            if (line == null) return Quiet("no matching lines in quips file");

            var which = milestone ? "milestone" : first ? "first time" : "repeat";
            return new Decision { Line = line.Text, IsFirst = first, IsMilestone = milestone,
                Reason = "Fuling heckles (" + which + ")", DeathChain = ev.Chain };
        }

        static QuipLine Find(QuipBook book, System.Collections.Generic.List<string> chain, When[] whens, System.Random rng)
        {
            // Key order wins over when order: a repeat line for the exact enemy beats a milestone
            // line for "generic".
            foreach (var key in chain)
                foreach (var w in whens)
                {
                    var candidates = book.Lines.Where(q => q.Event == key && q.When == w).ToList();
                    if (candidates.Count > 0) return PickAvoidingRepeats(candidates, rng);
                }
            return null;
        }

        static QuipLine PickAvoidingRepeats(System.Collections.Generic.List<QuipLine> candidates, System.Random rng)
        {
            var fresh = candidates.Where(q => !Recent.Contains(q.Text)).ToList();
            // When every candidate was used recently, the whole set is used again rather than
            // staying silent.
            var pool = fresh.Count > 0 ? fresh : candidates;
            var pick = pool[rng.Next(pool.Count)];
            // The last ten picks are remembered, so a key with ten or fewer lines cycles through
            // them before reusing one.
            Recent.Enqueue(pick.Text);
            while (Recent.Count > RecentMemory) Recent.Dequeue();
            return pick;
        }

        /// <summary>A quip that needs no killer to fill in.</summary>
        public static string PickForTest(QuipBook book, System.Random rng)
        {
            // Lines with {killer} are skipped because a test has no killer to put in them.
            var pool = book.Lines.Where(q => !q.UsesKiller).ToList();
            return pool.Count == 0 ? null : pool[rng.Next(pool.Count)].Text;
        }

        static Decision Quiet(string reason) => new Decision { Line = null, Reason = reason };
    }
}

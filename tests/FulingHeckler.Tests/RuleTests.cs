/*
 * Unit tests for the plugin's pure rules, each called directly. They cover death classification
 * into a key, a category and a fallback chain; the quip picker's gates and line choice;
 * placeholder filling; per-player death counts on disk; the emote and helmet-fit books; parsing
 * and comparing quips files; and the weighted loot table. Inputs are built inline, mostly through
 * the Book helper. Every random choice uses a Random with a fixed seed, so results repeat from run
 * to run. Two tests change shared state, the static placeholder words and the thread's current
 * culture, and restore it in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace FulingHeckler.Tests
{
    /// <summary>The plugin's pure rules, called directly without the host.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a QuipBook from raw quips-file lines through Load, so each test states its file
        /// inline; any parse warnings stay on the returned book's Warnings.
        /// </summary>
        static QuipBook Book(params string[] lines)
        {
            var book = new QuipBook();
            book.Load(lines);
            return book;
        }

        /// <summary>
        /// A death with only a killer prefab and no hit type; the creature test below shows this
        /// gives key enemy:troll and chain enemy:troll, enemy, generic, which the picker tests rely
        /// on.
        /// </summary>
        static DeathEvent Troll() => DeathClassifier.Classify(new DeathInfo { KillerPrefab = "Troll" });

        // ---- DeathClassifier ----

        // Every row also has a creature killer, which the hit type must win over.
        [Theory]
        [InlineData("Fall", "fall", DeathCategory.Falling)]
        [InlineData("Drowning", "drowning", DeathCategory.Environment)]
        [InlineData("Burning", "burning", DeathCategory.Environment)]
        [InlineData("Tree", "tree", DeathCategory.Trees)]
        [InlineData("Self", "self", DeathCategory.FriendlyFire)]
        public void HitTypeGivesItsKeyAndCategoryOverTheKiller(string hitType, string key, DeathCategory category)
        {
            var ev = DeathClassifier.Classify(new DeathInfo { HitType = hitType, KillerPrefab = "Troll" });

            Assert.Equal(key, ev.Key);
            Assert.Equal(category, ev.Category);
            // A hit-type death chains straight from its key to generic, so the Troll killer never
            // appears in the chain.
            Assert.Equal(new[] { key, "generic" }, ev.Chain);
        }

        /// <summary>
        /// The params array holds the whole expected chain, with its first entry as the key. The
        /// mixed-case prefab shows the key is lowercased, and a boss adds "boss" between its key
        /// and "enemy".
        /// </summary>
        [Theory]
        [InlineData("Troll", "enemy:troll", "enemy", "generic")]
        [InlineData("eikTHYR", "enemy:eikthyr", "boss", "enemy", "generic")]
        public void CreatureChainGoesThroughEnemyAndBossesAddBoss(string prefab, params string[] chain)
        {
            var ev = DeathClassifier.Classify(new DeathInfo { KillerPrefab = prefab });

            Assert.Equal(chain[0], ev.Key);
            Assert.Equal(DeathCategory.Creatures, ev.Category);
            Assert.Equal(chain, ev.Chain);
        }

        /// <summary>
        /// With no hit type, a player killer gives "friend", or "self" when the self flag is also
        /// set; both land in FriendlyFire. A null prefab with no flags gives "unknown" in Other.
        /// </summary>
        [Theory]
        [InlineData("Player", true, false, "friend", DeathCategory.FriendlyFire)]
        [InlineData("Player", true, true, "self", DeathCategory.FriendlyFire)]
        [InlineData(null, false, false, "unknown", DeathCategory.Other)]
        public void WithoutAHitTypeThePlayerFlagsDecideBeforeThePrefab(string prefab, bool isPlayer, bool isSelf, string key, DeathCategory category)
        {
            var ev = DeathClassifier.Classify(new DeathInfo { KillerPrefab = prefab, KillerIsPlayer = isPlayer, KillerIsSelf = isSelf });

            Assert.Equal(key, ev.Key);
            Assert.Equal(category, ev.Category);
            Assert.Equal(new[] { key, "generic" }, ev.Chain);
        }

        // ---- QuipPicker ----

        [Fact]
        public void CategoryTurnedOffSilencesEvenAFirstDeath()
        {
            // Count 1 is a first death, 1000 seconds is long past any cooldown, and the book has
            // an any-line. Even so, passing false as the flag after the seconds yields no line and
            // the reason "category turned off".
            var d = QuipPicker.Decide(Book("generic | any | Hehe"), Troll(), 1, new PickerSettings(), 1000f, false, new Random(1));

            Assert.Null(d.Line);
            Assert.Equal("category turned off", d.Reason);
        }

        // Chance 0 and a running cooldown: only the always-speak rules can make him talk.
        [Theory]
        [InlineData(1, "F", true, false)]
        [InlineData(5, "M", false, true)]
        public void FirstAndMilestoneSpeakDespiteCooldownAndChance(int count, string line, bool isFirst, bool isMilestone)
        {
            // Count 5 counts as a milestone under the default milestone list, because only chance
            // and cooldown are set on these settings.
            var book = Book("enemy:troll | first | F", "enemy:troll | milestone | M", "enemy:troll | repeat | R");
            var s = new PickerSettings { ChanceToComment = 0f, CooldownSeconds = 90f };

            // Zero seconds since the last quip against a 90-second cooldown means the cooldown is
            // still running.
            var d = QuipPicker.Decide(book, Troll(), count, s, 0f, true, new Random(1));

            Assert.Equal(line, d.Line);
            Assert.Equal(isFirst, d.IsFirst);
            Assert.Equal(isMilestone, d.IsMilestone);
        }

        /// <summary>
        /// Count 2 is neither a first death nor a milestone. In the first row only the cooldown
        /// fails (0 of 90 seconds, chance 1); in the second only the roll fails (1000 seconds,
        /// chance 0).
        /// </summary>
        [Theory]
        [InlineData(0f, 1f, "on cooldown")]
        [InlineData(1000f, 0f, "chose to stay home")]
        public void RepeatStaysSilentOnCooldownOrALostRoll(float secondsSince, float chance, string reason)
        {
            var s = new PickerSettings { ChanceToComment = chance, CooldownSeconds = 90f };

            var d = QuipPicker.Decide(Book("enemy:troll | repeat | R"), Troll(), 2, s, secondsSince, true, new Random(1));

            Assert.Null(d.Line);
            Assert.Equal(reason, d.Reason);
        }

        [Fact]
        public void FirstWithoutFirstOrAnyLinesFallsThroughTheChainToGeneric()
        {
            // At count 1, enemy:troll has only a repeat line and enemy only a milestone line, so
            // neither supplies a first line; the walk down the chain reaches generic, whose first
            // line G is used.
            var book = Book("enemy:troll | repeat | R", "enemy | milestone | M", "generic | first | G");

            var d = QuipPicker.Decide(book, Troll(), 1, new PickerSettings(), 0f, true, new Random(1));

            Assert.Equal("G", d.Line);
        }

        [Fact]
        public void RepeatNeverBorrowsFirstOrMilestoneLines()
        {
            // Chance 1 and cooldown 0 pass both gates at count 2, but the book holds only first
            // and milestone lines, so a repeat finds nothing to say.
            var book = Book("enemy:troll | first | F", "generic | milestone | M");
            var s = new PickerSettings { ChanceToComment = 1f, CooldownSeconds = 0f };

            var d = QuipPicker.Decide(book, Troll(), 2, s, 1000f, true, new Random(1));

            Assert.Null(d.Line);
            Assert.Equal("no matching lines in quips file", d.Reason);
        }

        [Fact]
        public void ParseMilestonesIgnoresJunkAndValuesUpToOne()
        {
            // From " 5, x, 1, 0, -3, 10,, 25 " only 5, 10 and 25 survive: words, empty entries and
            // every value of one or less are dropped. The result is sorted because its order isn't
            // part of the rule.
            Assert.Equal(new[] { 5, 10, 25 }, PickerSettings.ParseMilestones(" 5, x, 1, 0, -3, 10,, 25 ").OrderBy(v => v));
        }

        [Fact]
        public void PickForTestSkipsKillerLines()
        {
            // A line with {killer} is skipped; when it is the only line, PickForTest returns null.
            Assert.Equal("plain", QuipPicker.PickForTest(Book("a | any | {killer} won", "a | any | plain"), new Random(1)));
            Assert.Null(QuipPicker.PickForTest(Book("a | any | {killer} won"), new Random(1)));
        }

        // ---- Placeholders ----

        [Fact]
        public void FillReplacesPlaceholdersAndFallsBackForEmptyNames()
        {
            // TallOne and Something are static and shared by every test, so they are saved here
            // and restored in finally. Fill writes {count} as an ordinal (3 becomes "3rd") and {n}
            // as the bare number. An empty name falls back to TallOne and a null killer to
            // Something.
            var (tallOne, something) = (Placeholders.TallOne, Placeholders.Something);
            try
            {
                Placeholders.TallOne = "TALL";
                Placeholders.Something = "THING";

                Assert.Equal("Bob vs Troll, 3rd time, 3", Placeholders.Fill("{name} vs {killer}, {count} time, {n}", "Bob", "Troll", 3));
                Assert.Equal("TALL vs THING", Placeholders.Fill("{name} vs {killer}", "", null, 1));
            }
            finally
            {
                (Placeholders.TallOne, Placeholders.Something) = (tallOne, something);
            }
        }

        /// <summary>
        /// The 11 row shows the teens take "th", not the "st" that a last digit of 1 would give.
        /// </summary>
        [Theory]
        [InlineData(1, "1st")]
        [InlineData(2, "2nd")]
        [InlineData(3, "3rd")]
        [InlineData(4, "4th")]
        [InlineData(11, "11th")]
        public void OrdinalPicksTheEnglishSuffix(int n, string expected)
        {
            Assert.Equal(expected, Placeholders.Ordinal(n));
        }

        /// <summary>
        /// Chance 1 uses his own name and chance 0 uses "Fuling". A null name gives "Fuling" even
        /// at chance 1, placeholder case doesn't matter, and text without {me} comes back
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("no placeholder", "Grub", 1.0, "no placeholder")]
        [InlineData("{me} laughs", "Grub", 1.0, "Grub laughs")]
        [InlineData("{me} laughs", "Grub", 0.0, "Fuling laughs")]
        [InlineData("{me} laughs", null, 1.0, "Fuling laughs")]
        [InlineData("{ME} and {Me}", "Grub", 1.0, "Grub and Grub")]
        public void FillMeUsesHisNameByChanceElseFuling(string text, string ownName, double chance, string expected)
        {
            Assert.Equal(expected, Placeholders.FillMe(text, ownName, chance, new Random(1)));
        }

        // ---- DeathMemory ----

        static void WithTempFolder(Action<string> test)
        {
            // A fresh folder under the system temp path for each test, deleted recursively even
            // when the test throws. The Exists check covers a test that never created it.
            var dir = Path.Combine(Path.GetTempPath(), "RuleTests-" + Guid.NewGuid().ToString("N"));
            try { test(dir); }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void DeathMemoryCountsPerKeyWritesSortedLinesAndReadsThemBack()
        {
            WithTempFolder(dir =>
            {
                // Increment returns the new count for that player and key, so the second fall
                // returns 2.
                var memory = new DeathMemory(dir);
                memory.Increment("Bob", "fall");
                Assert.Equal(2, memory.Increment("Bob", "fall"));
                Assert.Equal(1, memory.Increment("Bob", "enemy:troll"));

                // The player's file holds one key=count line per key, sorted by key, so
                // enemy:troll comes before fall.
                Assert.Equal(new[] { "enemy:troll=1", "fall=2" }, File.ReadAllLines(Path.Combine(dir, "Bob.txt")));
                // A new DeathMemory over the same folder continues at 3, which shows the counts
                // are read back from the file.
                Assert.Equal(3, new DeathMemory(dir).Increment("Bob", "fall"));
            });
        }

        [Fact]
        public void DeathMemoryResetDeletesTheFileAndRestartsAtOne()
        {
            WithTempFolder(dir =>
            {
                var memory = new DeathMemory(dir);
                memory.Increment("Bob", "fall");
                memory.Increment("Bob", "fall");

                // Reset removes the file, and the same instance then starts again at 1, so its
                // in-memory counts are cleared as well.
                memory.Reset("Bob");

                Assert.False(File.Exists(Path.Combine(dir, "Bob.txt")));
                Assert.Equal(1, memory.Increment("Bob", "fall"));
            });
        }

        // ---- ImpressionBook ----

        [Fact]
        public void ImpressionsTakeTheMostSpecificKeyElseGeneric()
        {
            // Entries are split by '|', each a key, a colon and comma-separated emotes; a key such
            // as enemy:troll may itself hold a colon.
            var book = ImpressionBook.Parse("generic: wave | enemy: point, laugh | enemy:troll: bow, a");

            // For walks the chain in order and returns the first key that has an entry. The chain
            // ["fall"] still gets generic's list, and a book without generic gives an empty
            // result.
            Assert.Equal(new[] { "bow", "a" }, book.For(new[] { "enemy:troll", "enemy", "generic" }));
            Assert.Equal(new[] { "point", "laugh" }, book.For(new[] { "enemy:deer", "enemy", "generic" }));
            Assert.Equal(new[] { "wave" }, book.For(new[] { "fall" }));
            Assert.Empty(ImpressionBook.Parse("enemy: point").For(new[] { "fall", "generic" }));
        }

        // ---- Fit and FitBook ----

        // Run under a comma-decimal culture, so a culture-dependent parse or format would show.
        [Theory]
        [InlineData("1, 2, 3, 4, 5, 0.5", "1, 2, 3, 4, 5, 0.5")]
        [InlineData("-1.25,0,0,0,0,0", "-1.25, 0, 0, 0, 0, 1")]
        public void FitParsesSixInvariantNumbersAndSizeAtOrBelowZeroBecomesOne(string text, string written)
        {
            // de-DE uses a comma as its decimal mark, so a culture-bound parse would misread "0.5"
            // and a culture-bound format would write "0,5".
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");

                Assert.True(Fit.TryParse(text, out var fit));
                // The second row keeps -1.25 but writes a size of 0 as 1, and output always uses
                // ", " between the numbers.
                Assert.Equal(written, fit.ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("1, 2, 3, 4, 5")]
        [InlineData("1, 2, x, 4, 5, 6")]
        public void FitRejectsAnythingButSixNumbers(string text)
        {
            // Both rejections leave the out value null, not a partial Fit.
            Assert.False(Fit.TryParse(text, out var fit));
            Assert.Null(fit);
        }

        [Fact]
        public void FitBookSkipsBadEntriesAndTheLastEntryWinsWhateverTheCase()
        {
            // "no colon", the empty name and the two-number Cap entry are all skipped. The two
            // Troll Helm entries differ only in case, so they collapse into one fit and the later
            // one wins with Up 2.
            var book = FitBook.Parse("no colon | : 0,0,0,0,0,1 | Cap: 1, 2 | Troll Helm: 1,0,0,0,0,1 | troll HELM: 2,0,0,0,0,1");

            Assert.Single(book.Fits);
            Assert.Equal(2f, book.For("TROLL HELM").Up);
        }

        [Fact]
        public void FitBookFallsBackToDefaultThenIdentity()
        {
            // Lookups ignore case. An unknown name or null gets the default entry (size 2); with
            // no default, For returns the shared Fit.Identity instance itself. HasOwn ignores the
            // default.
            var book = FitBook.Parse("default: 0,0,0,0,0,2 | Cap: 1,0,0,0,0,1");

            Assert.Equal(1f, book.For("cap").Up);
            Assert.Equal(2f, book.For("Hood").Size);
            Assert.Equal(2f, book.For(null).Size);
            Assert.Same(Fit.Identity, FitBook.Parse("Cap: 1,0,0,0,0,1").For("Hood"));
            Assert.True(book.HasOwn("CAP"));
            Assert.False(book.HasOwn("Hood"));
        }

        [Fact]
        public void FitBookWritesDefaultFirstThenAlphabetically()
        {
            // The default entry comes first and keeps its own spelling, the rest follow by name,
            // and every number is written again in the ", " form.
            var book = FitBook.Parse("zeta: 0,0,0,0,0,1 | Default: 0,0,0,0,0,2 | Alpha: 1,0,0,0,0,1");

            Assert.Equal("Default: 0, 0, 0, 0, 0, 2 | Alpha: 1, 0, 0, 0, 0, 1 | zeta: 0, 0, 0, 0, 0, 1", book.ToString());
        }

        // ---- QuipBook ----

        [Fact]
        public void QuipLoadWarnsWithLineNumbersAndKeepsPipesInTheText()
        {
            var book = Book("# comment", "", "Enemy:Troll | Repeat | Ha | ha", "just text", "fall | 7 | x", "fall | sometimes | x");

            var line = Assert.Single(book.Lines);
            Assert.Equal(("enemy:troll", When.Repeat, "Ha | ha"), (line.Event, line.When, line.Text));
            Assert.Collection(book.Warnings,
                w => Assert.StartsWith("line 4: expected", w),
                w => Assert.StartsWith("line 5: unknown 'when' '7'", w),
                w => Assert.StartsWith("line 6: unknown 'when' 'sometimes'", w));
        }

        /// <summary>
        /// Shared heads for the SameText rows below: appended wording makes a file that still
        /// counts as the same.
        /// </summary>
        const string Blob = "enemy:blob | any | Puddle beat you. Angry puddle. {me} ";
        const string Lava = "lava | first | Floor is lava! Tall-one not know game? {me} know game. {me} WIN game.";

        /// <summary>
        /// The first row shows that comments, blank lines, CRLF, spacing around pipes and
        /// whitespace runs inside text don't count. Rows two and three count as the same only for
        /// these particular texts, while swapped order or changed wording elsewhere (rows four and
        /// five) makes the files differ.
        /// </summary>
        [Theory]
        [InlineData("# note\nfall | first | Splat!\r\n\n  generic  |any|  Hehe \t ho", "fall|first|Splat!\ngeneric | any | Hehe ho", true)]
        [InlineData(Blob + "has seen everything now.", Blob + "seen everything now.", true)]
        [InlineData("fall | first | Splat!\n" + Lava, "fall | first | Splat!", true)]
        [InlineData("a | any | x\nb | any | y", "b | any | y\na | any | x", false)]
        [InlineData("a | any | x", "a | any | z", false)]
        public void SameTextIgnoresLayoutRetiredAndAddedLinesButNotOrderOrWording(string a, string b, bool same)
        {
            Assert.Equal(same, QuipBook.SameText(a, b));
        }

        // ---- LootTable ----

        [Fact]
        public void LootLoadReadsAmountsAndTiersAndWarnsWithLineNumbers()
        {
            // Amounts are one number or a low-high range, and a missing amount means 1. A missing
            // tier means Junk. A weight may be fractional but must be above zero. An unknown tier
            // keeps the line as Junk with a warning, while a bad weight or amount drops it.
            var table = new LootTable();
            table.Load(new[]
            {
                "# loot", "Coins | 2 | 2 | nice", "Resin | 0.5 | 1-3", "Stone | 1",
                "Wood | 0 | 1", "Flint | 1 | 3-1", "Flint | 1 | -2", "Flint | 1 | x", "Bone | 1 | 1 | shiny"
            });

            Assert.Equal(new[] { "Coins 2-2 Nice", "Resin 1-3 Junk", "Stone 1-1 Junk", "Bone 1-1 Junk" },
                table.Entries.Select(e => $"{e.Item} {e.Min}-{e.Max} {e.Tier}"));
            Assert.Collection(table.Warnings,
                w => Assert.StartsWith("line 5: weight", w),
                w => Assert.StartsWith("line 6: amount", w),
                w => Assert.StartsWith("line 7: amount", w),
                w => Assert.StartsWith("line 8: amount", w),
                w => Assert.StartsWith("line 9: tier", w));
        }

        [Fact]
        public void LootPickFollowsTheWeightsAndGivesNullWhenEmpty()
        {
            var table = new LootTable();
            table.Load(new[] { "Light | 1", "Heavy | 3" });
            var rng = new Random(7);

            // The weights are 1 and 3, so Heavy should win about 3/4 of 4000 picks, near 3000. The
            // seeded Random makes the count repeatable, and ±200 gives it slack.
            int heavy = Enumerable.Range(0, 4000).Count(_ => table.Pick(rng).Item == "Heavy");

            Assert.InRange(heavy, 2800, 3200);
            // An empty table picks null rather than throwing.
            Assert.Null(new LootTable().Pick(rng));
        }
    }
}

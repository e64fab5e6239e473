/*
 * Each test starts the host program as a separate `dotnet` process through HostRun, feeds it
 * console commands such as set, die, wait, menu and heckler, then checks the printed output and
 * the files written under the run's BepInEx/config folder. Most tests use HostRun.Run, which sends
 * the whole script, closes the input and waits for the host to exit. The first test keeps its
 * HostRun open instead, so it can read the config folder before disposal deletes it. DebugOn and
 * TextOnly are shared script lines, also imported by NetworkTests. Tests never overlap, because
 * parallel runs are disabled for the whole assembly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FulingHeckler.Tests
{
    /// <summary>Loading, the death heckles, the summon tools and Reset Memory, run from the host.</summary>
    public class HeckleTests
    {
        /// <summary>
        /// Turns on the debug log, whose "-&gt; kind (category)" and "count=" lines the death and
        /// memory tests assert on.
        /// </summary>
        internal const string DebugOn = "set 9 - Tools/Debug Logging true";
        /// <summary>
        /// Makes delivery text-only, so lines show as [chat] or [hud] output; without it the
        /// first-death test below sees a [bubble] line.
        /// </summary>
        internal const string TextOnly = "set 1 - General/Delivery TextOnly";

        [Fact]
        public void LoadWritesItsFilesRegistersAndUnloadsCleanly()
        {
            // `using var` keeps the host, and so its own temp folder, alive to the end of the
            // method; the File.Exists checks below need the folder before Dispose deletes it.
            using var host = new HostRun();
            host.Send("heckler status");
            // Closing the input makes the host unload the plugin, which prints the "plugins
            // unloaded" line checked at the end.
            var output = host.Finish();

            Assert.Contains("Fuling Heckler 1.0.0 loaded.", output);
            // The folder starts empty, so these counts come from the default quips and loot files
            // the plugin writes on its first load.
            Assert.Contains("[console] Fuling Heckler 1.0.0: on, 1 quips (English), 1 loot entries", output);
            Assert.True(File.Exists(Path.Combine(host.Config, "FulingHeckler.quips.txt")));
            Assert.True(File.Exists(Path.Combine(host.Config, "FulingHeckler.loot.txt")));
            // Captures every bracketed section header at a line start, in file order, so the Equal
            // below checks both names and order.
            var sections = Regex.Matches(File.ReadAllText(Path.Combine(host.Config, "author.valheim.fulingheckler.cfg")), @"^\[(.*)\]", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "1 - General", "2 - Deaths", "3 - Look", "4 - Hat Fitting", "5 - Visits", "6 - Scenes", "7 - Thief & Gifter", "8 - Smoke & Sounds", "9 - Tools" }, sections);
            // Keys must start with a word character, so comment lines are skipped; the first ten
            // keys are expected to be section 1's, in order.
            var general = Regex.Matches(File.ReadAllText(Path.Combine(host.Config, "author.valheim.fulingheckler.cfg")), @"^(\w[^=\n]*) = ", RegexOptions.Multiline)
                .Select(m => m.Groups[1].Value).Take(10);
            Assert.Equal(new[] { "Enabled", "Delivery", "Text Position", "Chance To Comment", "Cooldown Seconds", "Share Goblin On My Server",
                "Always Comment On First Time", "Delay After Respawn", "Bubble Seconds", "Milestones" }, general);
            Assert.Contains("[host] plugins unloaded; methods still patched: 0", output);
            // Case-sensitive: any line containing "Error" fails the test.
            Assert.DoesNotContain("Error", output);
        }

        [Fact]
        public void DeathByTextFillsTheLineAfterRespawnAndKeepsTheTally()
        {
            // The test makes the folder itself, so a custom quips file can be in place before the
            // host starts, and Run does not delete it afterwards, so the memory file can still be
            // read.
            var dir = HostRun.NewDir();
            // A single quip for falls, fields split by '|', with placeholders; the expected line
            // shows {name} as Tester and {count} as "1st".
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "FulingHeckler.quips.txt"),
                "fall | first | {name} fell, the {count} time. {killer}? {me} saw.\n");
            var output = HostRun.Run($"{TextOnly}\ndie Fall\nwait 6\nheckler status\nwait 10", dir: dir);

            // Nothing is said while he is dead, only after the respawn and the delay.
            int respawn = output.IndexOf("[game] Tester spawned", output.IndexOf("died (Fall)"));
            int line = output.IndexOf("[chat] Rocko: Tester fell, the 1st time. something? ");
            // The heckle must be printed after the status reply, which proves it waits for the
            // respawn plus the delay; the output is the failure message.
            Assert.True(respawn > 0 && line > output.IndexOf("heckler status"), output);
            // The per-player memory file keeps the tally as kind=count, here one fall.
            Assert.Equal("fall=1", File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "FulingHeckler_memory", "Tester.txt")).Trim());
        }

        [Fact]
        public void TextPositionPutsTheLineInTheCornerTheCentreOrNowhere()
        {
            // Reset Memory between rounds makes each death a first again, so each of the three
            // positions gets a line to show.
            var output = HostRun.Run(string.Join("\n", TextOnly,
                "set 1 - General/Text Position TopLeft", "die Fall", "wait 15", "menu 9 - Tools/Reset Memory",
                "set 1 - General/Text Position Center", "die Fall", "wait 15", "menu 9 - Tools/Reset Memory",
                "set 1 - General/Text Position Off", "die Fall", "wait 15"));

            Assert.Contains("[hud TopLeft] <color=#E07A3A><b>Rocko:</b></color> Hehehe!", output);
            Assert.Contains("[hud Center] <color=#E07A3A><b>Rocko:</b></color> Hehehe!", output);
            Assert.Contains("Fuling's line by text: none (Text Position is Off).", output);
            // Both HUD positions replace chat, and Off prints nothing at all, so no [chat] line
            // may appear.
            Assert.DoesNotContain("[chat]", output);
        }

        [Fact]
        public void DeathsAreToldApartInTheDebugLog()
        {
            var output = HostRun.Run(string.Join("\n", DebugOn, TextOnly, "die Drowning", "wait 6", "die Tree", "wait 6",
                "die Self", "wait 6", "die EnemyHit Troll", "wait 6", "goto 300 0", "die EnemyHit Eikthyr", "wait 6"));

            // Each death is logged as cause -> kind (category); creature kills become "enemy:"
            // plus the lowercased killer name.
            Assert.Contains("-> drowning (Environment)", output);
            Assert.Contains("-> tree (Trees)", output);
            Assert.Contains("-> self (FriendlyFire)", output);
            Assert.Contains("killer=Troll -> enemy:troll (Creatures)", output);
            Assert.Contains("killer=Eikthyr -> enemy:eikthyr (Creatures)", output);
        }

        [Fact]
        public void AFirstDeathBringsHimInPersonAndHeFleesWhenCrowded()
        {
            // He stops 5 m away and has done his bit well before 25 s; then his personal space grows
            // past where he stands, which crowds him as a step closer would, at a known moment.
            var output = HostRun.Run(string.Join("\n", "set 1 - General/Bubble Seconds 30", "set 5 - Visits/Stop Distance Max 5",
                "die Fall", "wait 25", "set 5 - Visits/Personal Space 6", "wait 20"));

            Assert.Contains("[bubble] Rocko: Hehehe!", output);
            Assert.Contains("Fuling fled: player got too close. Said: ", output);
            Assert.Contains("Fuling's own animations: goblin_attack_run", output);
            Assert.Contains("Goblin can carry: GoblinTorch (Torch)", output);
            Assert.Contains("[effect] vfx_bush_leaf_puff(Clone)", output);
            Assert.Contains("Fuling's bit this visit: ", output);
        }

        [Fact]
        public void SummonToolsEachBringHimWithTheirOwnTwist()
        {
            // Each tool gets 25 s, so one visit is over before the next summon starts.
            var output = HostRun.Run(string.Join("\n", "night on",
                "menu 9 - Tools/Test Fuling", "wait 25", "menu 9 - Tools/Test Torch", "wait 25",
                "menu 9 - Tools/Test Outfit", "wait 25", "menu 9 - Tools/Emote Test", "wait 25",
                "menu 9 - Tools/Test Next Emote", "wait 25", "menu 9 - Tools/Test Next Emote", "wait 25",
                "heckler summon wave", "wait 25", "heckler summon nosuchemote", "wait 25", "heckler torch", "wait 25"));

            Assert.Contains("Torch pose: goblin_idle->Standing Torch Idle right, goblin_run->Run New Torch Right", output);
            Assert.Contains("Helmet: wearing HelmetFishingHat.", output);
            Assert.Contains("[bubble] Rocko: Fuling dressed up! Fuling fancy!", output);
            Assert.Contains("Emote test: player rig humanoid=True, Fuling rig humanoid=True. Bone names in common: 8 of the player's 8.", output);
            Assert.Contains("Emote test: playing 'wave'.", output);
            Assert.Contains("Emote test 1/16: laugh", output);
            Assert.Contains("Emote test 2/16: point", output);
            Assert.Contains("Fuling's bit this visit: emote 'wave' (test).", output);
            Assert.Contains("Fuling's bit this visit: emote test: nothing matched 'nosuchemote'.", output);
            // Nine summons, counted in the script: five menu tools, Test Next Emote twice, and two
            // summons plus torch from the console.
            Assert.Equal(9, Regex.Matches(output, "Fuling's bit this visit").Count);
        }

        [Fact]
        public void ToolsNeedAPlayerInTheWorld()
        {
            // A dedicated server has no player, so all three commands answer "Load into a world
            // first" and Fitting Mode is turned back off.
            var output = HostRun.Run("menu 9 - Tools/Test Fuling\nmenu 9 - Tools/Reset Memory\nset 4 - Hat Fitting/Fitting Mode true",
                $"--server {HostRun.FreePort()} --dedicated");

            Assert.Equal(3, Regex.Matches(output, "Load into a world first").Count);
            Assert.Contains("[menu] 4 - Hat Fitting/Fitting Mode = false", output);
        }

        [Fact]
        public void ResetMemoryMakesTheNextDeathAFirstAgain()
        {
            var output = HostRun.Run(string.Join("\n", DebugOn, TextOnly, "die Fall", "wait 6", "die Fall", "wait 6",
                "menu 9 - Tools/Reset Memory", "die Fall", "wait 6"));

            // The second fall, within the cooldown, counts 2 and gets no heckle.
            Assert.Contains("count=2, on cooldown", output);
            Assert.Contains("The Fuling has forgotten everything.", output);
            // Two first-time heckles: the first fall, and the fall after the reset.
            Assert.Equal(2, Regex.Matches(output, @"count=1, Fuling heckles \(first time\)").Count);
        }
    }
}

/*
 * End-to-end tests of the settings menu's jobs through a HostRun: fitting helmets and saving the
 * fits, carrying settings over from an old config layout, reloading an edited quips file under two
 * languages, and reloading the loot table. Each test scripts menu and setting commands, waits for
 * the log line that proves a step took effect before touching files or reading a setting, and then
 * checks the output and the files written.
 */
using System.IO;
using Xunit;
using static FulingHeckler.Tests.HeckleTests;

namespace FulingHeckler.Tests
{
    /// <summary>The settings menu's jobs: hat fitting, moved settings, quips and language, the loot table.</summary>
    public class SettingsTests
    {
        [Fact]
        public void HatFittingSavesEachHelmetsFitAndResetsIt()
        {
            using var host = new HostRun();
            // The wait for the menu to report Up = 0.2 comes before reading Saved Fits, so the
            // saved value is already there.
            host.Send("set 4 - Hat Fitting/Fitting Mode true", "wait 5", "set 4 - Hat Fitting/Up 0.2");
            host.WaitFor(@"\[menu\] 4 - Hat Fitting/Up = 0.2");
            Assert.Contains("HelmetFishingHat: 0.2, 0.065, 0.014, -2.596, 180, 1.192", host.Setting("Saved Fits"));

            // The sequence gives bronze its own size and then makes it the shared fit with Use For
            // All, so it has no own fit. The fishing hat goes back to its shipped fit. Bronze's
            // first reset goes back to the shared fit, and its second finds nothing to undo.
            // Fitting mode is then switched off and the 15-second wait lets him leave.
            host.Send("set 4 - Hat Fitting/Helmet HelmetBronze", "set 4 - Hat Fitting/Size 1.5", "menu 4 - Hat Fitting/Use For All",
                "set 4 - Hat Fitting/Helmet HelmetFishingHat", "menu 4 - Hat Fitting/Reset This",
                "set 4 - Hat Fitting/Helmet HelmetBronze", "menu 4 - Hat Fitting/Reset This", "menu 4 - Hat Fitting/Reset This",
                "set 4 - Hat Fitting/Fitting Mode false", "wait 15", "heckler where");
            var output = host.Finish();

            Assert.Matches(@"\[bubble\] Rocko: (Rocko|Fuling) stand still\.", output);
            Assert.Contains("HelmetBronze: using the shared fit. Move a slider to give it its own.", output);
            Assert.Contains("Helmet: wearing HelmetBronze.", output);
            Assert.Contains("HelmetBronze's fit is now the shared fit for every helmet without its own.", output);
            Assert.Contains("HelmetFishingHat is back on the fit the mod ships with.", output);
            Assert.Contains("HelmetBronze is back on the shared fit.", output);
            Assert.Contains("HelmetBronze was already using the shared fit.", output);
            Assert.Matches(@"\[bubble\] Rocko: (Rocko|Fuling) look GOOD\.", output);
            Assert.Contains("[console] No Fuling is out.", output);
            // The shared default now carries bronze's size 1.5, and the fishing hat is back on its
            // shipped Up of 0.039.
            Assert.StartsWith("default: 0.082, 0.065, 0.014, -2.596, 180, 1.5 | HelmetFishingHat: 0.039,", host.Setting("Saved Fits"));
        }

        [Fact]
        public void MovedSettingsAreCarriedOverAndOldSectionsDropped()
        {
            // An old-layout config: the name and the sound switch move to their new places, while
            // fitting mode isn't carried and ends false.
            using var host = new HostRun(dir: HostRun.NewDir("[2 - Look]\nFuling Name = Bob\n\n[5 - Puffs & Sounds]\nPlay Sounds = false\n\n[4 - Hat Fitting]\nFitting Mode = true\n"));
            host.Send("heckler summon", "wait 3");
            var output = host.Finish();

            Assert.Contains("Settings file tidied: 2 setting(s) moved to their new place, 2 old entr(ies) removed.", output);
            Assert.Contains("[bubble] Bob: ", output);
            var file = File.ReadAllText(Path.Combine(host.Config, "author.valheim.fulingheckler.cfg"));
            Assert.DoesNotContain("[2 - Look]", file);
            Assert.DoesNotContain("[5 - Puffs & Sounds]", file);
            Assert.Equal("false", host.Setting("His Voice"));
            Assert.Equal("false", host.Setting("Fitting Mode"));
            // The folder came from NewDir, so the test deletes it.
            Directory.Delete(host.Dir, true);
        }

        [Fact]
        public void EditedQuipsReloadAndTheWordsFollowTheLanguage()
        {
            var dir = HostRun.NewDir();
            var config = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(Path.Combine(config, "translations", "author.valheim.fulingheckler"));
            // A translation overrides the tall-one word. The empty name below makes {name} fall
            // back to it.
            File.WriteAllText(Path.Combine(config, "translations", "author.valheim.fulingheckler", "English.json"), "{ \"fulingheckler_tallone\": \"big-feet\" }");
            using var host = new HostRun(dir: dir, name: "");
            host.Send(TextOnly);
            host.WaitFor("Delivery = TextOnly");
            File.WriteAllText(Path.Combine(config, "FulingHeckler.quips.txt"), "# mine\nfall | first | {name} went splat, {count} time!\nbogus line\nfall | sometimes | nope\n");
            // The first death shows the English file's word and "1st". Reset Memory puts the count
            // back to 1, so under German the same first line comes back with "tall-one" and "#1".
            host.Send("menu 9 - Tools/Reload Quips", "die Fall", "wait 13", "language German", "menu 9 - Tools/Reset Memory", "die Fall", "wait 13");
            var output = host.Finish();

            Assert.Contains("Quips file: line 3: expected 'event | when | text', skipped.", output);
            Assert.Contains("Quips file: line 4: unknown 'when' 'sometimes'", output);
            Assert.Contains("[hud TopLeft] Loaded 1 quips.", output);
            Assert.Contains("[chat] Rocko: big-feet went splat, 1st time!", output);
            // No German lines or words ship: the file's lines stay and the English words come back.
            Assert.Contains("[chat] Rocko: tall-one went splat, #1 time!", output);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LootTableReloadsWarnsAndWritesTheDefaultAgain()
        {
            using var host = new HostRun();
            var file = Path.Combine(host.Config, "FulingHeckler.loot.txt");
            host.Send("heckler status");
            host.WaitFor("1 loot entries");
            // A valid line, a non-number weight, a reversed amount and an unknown tier: the tier
            // line is kept as junk, so 2 entries load with 3 problem lines.
            File.WriteAllText(file, "Pukeberries | 2 | 1-3 | junk\nCoins | heavy | 5\nHelmetIron | 1 | 3-1 | nice\nArmorRagsChest | 1 | 1 | legendary\n");
            host.Send("menu 7 - Thief & Gifter/Reload Loot Table");
            host.WaitFor(@"Loot table: 2 entries, 3 problem line\(s\) \(see log\)\.");
            // Deleting the file makes the reload write the default table again, with its single
            // entry and exactly the content checked below.
            File.Delete(file);
            host.Send("menu 7 - Thief & Gifter/Reload Loot Table");
            host.WaitFor(@"\[hud TopLeft\] Loot table: 1 entries\.");
            var output = host.Finish();

            Assert.Contains("Loot file: line 2: weight 'heavy' must be a positive number, skipped.", output);
            Assert.Contains("Loot file: line 3: amount '3-1' should look like 2 or 1-3, skipped.", output);
            Assert.Contains("Loot file: line 4: tier 'legendary' should be junk, meh, nice or treasure; using junk.", output);
            Assert.Equal("Pukeberries | 1 | 1-2 | junk\n", File.ReadAllText(file));
        }
    }
}

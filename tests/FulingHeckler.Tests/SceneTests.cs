/*
 * End-to-end tests that drive each scene through a HostRun with scripted commands and check its
 * log output. The commands cover settings, menu buttons, waits, facing, moving, deaths and items.
 * Short tests pass one newline-joined script to HostRun.Run. The others keep a host open, read his
 * position mid-run with Where, and send commands that depend on it, such as facing him or walking
 * up to him; Finish then returns the whole output.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static FulingHeckler.Tests.HeckleTests;

namespace FulingHeckler.Tests
{
    /// <summary>The scenes, each run to its endings from the host.</summary>
    public class SceneTests
    {
        [Fact]
        public void LurkerBoltsWhenLookedAtAndLeavesBoredWhenNot()
        {
            // He stands still while he lurks, and waits long enough for the test to face him.
            using var host = new HostRun(speed: 10);
            // A patience of 180 keeps the first lurker in place while his position is read back.
            host.Send("set 6 - Scenes/Lurker Distance (Max) 22", "set 6 - Scenes/Lurker Patience 180", "heckler lurker", "heckler where");
            var (x, z) = host.Where();
            // Facing his position and waiting 5 gets him spotted. The test then turns away, lowers
            // patience to 10, starts a second lurker and waits 15, longer than that patience, so
            // he leaves bored.
            host.Send($"face {HostRun.Facing(x, z)}", "wait 5", "face 0", "set 6 - Scenes/Lurker Patience 10", "menu 6 - Scenes/Test Lurker", "wait 15");
            var output = host.Finish();

            Assert.Contains("Lurker: spotted! He bolts.", output);
            Assert.Contains("Lurker: never spotted. He got bored and left.", output);
        }

        [Fact]
        public void RedLightCreepsFreezesWhenWatchedAndBoos()
        {
            // He comes from behind, so turning round watches him.
            var output = HostRun.Run(string.Join("\n", "heckler redlight", "heckler where", "wait 1", "heckler where",
                "face 180", "wait 1", "heckler where", "wait 2", "heckler where", "face 0", "wait 25"));

            // One position per "heckler where", in script order. The first two differ because he
            // moves while unwatched; after "face 180" the next two are equal because he freezes
            // while watched.
            var at = HostRun.Positions(output);
            Assert.NotEqual(at[0], at[1]);
            Assert.Equal(at[2], at[3]);
            Assert.Matches(@"\[bubble\] Rocko: (BOO!|BOO! Hehehe!|Gotcha!)\r?\n", output);
            Assert.Contains("Red Light Green Light: BOO!", output);
        }

        [Fact]
        public void CopycatCopiesAndLeavesWhenPointedAtCrowdedOrTimedOut()
        {
            // He stands still while he copies, and the second one waits long enough for the test to walk up.
            using var host = new HostRun(speed: 10);
            // With a 10-second limit the first copycat copies the wave, then the point makes him
            // leave as rude. The second, with a 180-second limit, is walked up to and leaves as
            // too close. The third gets a 10-second limit and 15 seconds of waiting, so he leaves
            // on time.
            host.Send(DebugOn, "set 6 - Scenes/Copycat Time Limit 10", "heckler copycat", "wait 1", "emote wave", "wait 1", "emote point", "wait 12",
                "set 6 - Scenes/Copycat Time Limit 180", "menu 6 - Scenes/Test Copycat", "wait 1", "heckler where");
            var (x, z) = host.Where();
            host.Send($"goto {x} {z}", "wait 12", "goto 0 0", "set 6 - Scenes/Copycat Time Limit 10", "heckler copycat", "wait 15");
            var output = host.Finish();

            Assert.Contains("Copycat copies 'wave' (wave).", output);
            Assert.Contains("Copycat: leaving (rude).", output);
            Assert.Contains("Copycat: leaving (too close).", output);
            Assert.Contains("Copycat: leaving (time).", output);
            Assert.Contains("Fuling performs wave.", output);
        }

        [Fact]
        public void TombstoneDancerDancesOnTheGraveUntilCaught()
        {
            // Chance 1 makes the dancer appear on this death. Moving to x 70 leaves him room to
            // dance at the grave by x 100, and walking back to 96 catches him; at least two dance
            // emotes must show.
            var output = HostRun.Run(string.Join("\n", DebugOn, TextOnly, "set 6 - Scenes/Tombstone Dancer Chance 1",
                "goto 100 0", "die Fall", "wait 6", "goto 70 0", "wait 8", "goto 96 0", "wait 5"));

            Assert.Contains("Scene: Tombstone Dancer.", output);
            Assert.True(Regex.Matches(output, "Fuling performs (Dance|Dance 2|Dance 3|Headbang|Lisa Dance)\\.").Count >= 2, output);
            Assert.Contains("Tombstone Dancer: caught dancing. He bolts.", output);
        }

        [Fact]
        public void CampfireSquatterSitsByAFireAtNightUntilCaught()
        {
            // The first run puts a fire at x 40 at night and catches him by walking to 32. The
            // second adds a chair beside the fire, and the test scene seats him on it with the
            // chair's own animation.
            var output = HostRun.Run(string.Join("\n", DebugOn, "set 6 - Scenes/Campfire Squatter Chance 1", "fire 40 0",
                "night on", "wait 8", "goto 32 0", "wait 5", "goto 0 0", "chair 42 1", "menu 6 - Scenes/Test Campfire", "wait 3"));

            Assert.Contains("Scene: Campfire Squatter.", output);
            Assert.Contains("Fuling performs Sitting idle.", output);
            Assert.Contains("Campfire Squatter: caught. He bolts.", output);
            Assert.Contains("Scene: Campfire Squatter, on a seat (Player_Sit_Chair).", output);
            Assert.Contains("Fuling performs Player_Sit_Chair.", output);
        }

        [Fact]
        public void CoinThiefDropsTheCoinsAlongHisPathAndKeepsHisFee()
        {
            // The first test run finds no coins. With 100 coins and a fee of 5 he grabs 10, drops
            // them one by one (ten x1 drops) and keeps the fee, which leaves 100 - 10 - 5 = 85 in
            // the inventory.
            var output = HostRun.Run(string.Join("\n", "menu 7 - Thief & Gifter/Test Thief", "coins 100",
                "set 7 - Thief & Gifter/Coin Thief Fee 5", "heckler thief", "wait 40", "inventory"));

            Assert.Contains("Coin Thief: you're not carrying any coins.", output);
            Assert.Contains("Coin Thief: grabbing 10 coins (fee 5).", output);
            Assert.Equal(10, Regex.Matches(output, @"\[drop\] Coins x1 at").Count);
            Assert.Contains("Coin Thief: dropped 10 coin(s) along his path, kept 5.", output);
            Assert.Contains("[inventory] Coins x85 ", output);
        }

        [Fact]
        public void GifterFillsYourPocketsDropsThemWhenCaughtAndNeedsRoom()
        {
            // The first gift is left to finish. The second is caught by turning round, so he drops
            // the gifts. The third asks for 20 free slots while the 20000 coins leave only 10.
            var output = HostRun.Run(string.Join("\n", "menu 7 - Thief & Gifter/Test Gifter", "wait 40",
                "menu 7 - Thief & Gifter/Test Gifter", "face 180", "wait 10",
                "set 7 - Thief & Gifter/Gifter Free Slots Needed 20", "coins 20000", "menu 7 - Thief & Gifter/Test Gifter"));

            Assert.Matches(@"\[inventory\] added Pukeberries x[12]", output);
            Assert.Contains("[hud TopLeft] Something was slipped into your pockets.", output);
            Assert.Matches(@"Gifter: caught! He dropped [1-9] gift\(s\) on the ground", output);
            Assert.Matches(@"\[drop\] Pukeberries x[12] at", output);
            Assert.Contains("Gifter: you need at least 20 empty inventory slots (you have 10).", output);
        }

        [Fact]
        public void RandomScenesStartOnTheirOwnAndWaitWhileStagingIsBlocked()
        {
            // A config with scenes due every minute, two scenes switched off, a 10-second lurker
            // patience, debug logging and text-only delivery.
            var dir = HostRun.NewDir("[6 - Scenes]\nMinutes Between (Min) = 1\nMinutes Between (Max) = 1\nRed Light Green Light = false\nCopycat = false\n"
                + "Lurker Patience = 10\n[9 - Tools]\nDebug Logging = true\n[1 - General]\nDelivery = TextOnly\n");
            var output = HostRun.Run("wait 65\nwait 53\nheckler summon\nwait 30\ndie Fall\nwait 30\ndie EnemyHit Troll\nwait 35", dir: dir);

            Assert.Contains("Scene: Lurker.", output);
            var reasons = Regex.Matches(output, @"Random scene postponed: (.*)\.").Select(m => m.Groups[1].Value).ToArray();
            // The postponements must come in this order, matching the summoned Fuling, the fall
            // death (reported twice) and then the troll death.
            Assert.Equal(new[] { "a Fuling is already out", "dead or teleporting", "dead or teleporting", "enemies nearby" }, reasons);
        }

        [Fact]
        public void GiftsNeedRoomAndATableAndComeInTheRolledNumber()
        {
            using var host = new HostRun();
            // Min and max of 2 make the gift count exactly 2. Waiting for the first gift to land
            // before overwriting the loot file keeps the runs apart.
            host.Send("set 7 - Thief & Gifter/Gifter Gifts Min 2", "set 7 - Thief & Gifter/Gifter Gifts Max 2",
                "menu 7 - Thief & Gifter/Test Gifter", "wait 40");
            host.WaitFor(@"Gifter: slipped you \d gift");
            File.WriteAllText(Path.Combine(host.Config, "FulingHeckler.loot.txt"), "# nothing to give\n");
            host.Send("menu 7 - Thief & Gifter/Reload Loot Table", "menu 7 - Thief & Gifter/Test Gifter");
            host.WaitFor("Gifter: the loot table is empty.");
            // 2990 coins bring him near the carry limit, so this third gift is refused for weight.
            host.Send("coins 2990", "menu 7 - Thief & Gifter/Test Gifter");
            host.WaitFor("Gifter: you're too close to your carry limit.");
            var output = host.Finish();

            // "Best: Junk" follows from the single junk entry of the loot table written at first.
            Assert.Contains("Gifter: slipped you 2 gift(s). Best: Junk.", output);
        }
    }
}

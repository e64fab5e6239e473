/*
 * End-to-end tests through a HostRun of what the player sees and hears. They check the console's
 * answers about where he is and whether he is frozen, the portrait's picture files and their
 * sizes, which smoke effects play and when the switches cut them, and his voice clips loaded from
 * a folder of WAV files. Two helpers write and read files directly: PngSize reads a saved
 * picture's size, and Wav writes silent clips.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static FulingHeckler.Tests.HeckleTests;

namespace FulingHeckler.Tests
{
    /// <summary>The console's answers, the portrait, the smoke puffs and his voice.</summary>
    public class ShowTests
    {
        [Fact]
        public void ConsoleFindsFreezesAndReportsHim()
        {
            // Each "heckler where" answer is read in order: the two taken while frozen match, and
            // the one after unfreezing differs.
            var output = HostRun.Run(string.Join("\n", "heckler where", "heckler summon", "wait 1", "heckler freeze", "heckler where",
                "wait 2", "heckler where", "heckler unfreeze", "wait 2", "heckler where", "heckler dance"));

            Assert.Contains("[console] No Fuling is out.", output);
            Assert.Contains("[console] He holds still", output);
            Assert.Contains("[console] He carries on.", output);
            var at = HostRun.Positions(output);
            Assert.Equal(at[0], at[1]);
            Assert.NotEqual(at[1], at[2]);
            Assert.Contains("[console] heckler summon [emote] | heckler torch |", output);
        }

        [Fact]
        public void PortraitSavesAPictureOfTheAskedSize()
        {
            using var host = new HostRun();
            // No Fuling is out for the first portrait. A plain portrait saves 1024×1024, a photo
            // with 640 as its last value saves 640×360, and the one with 1 fails, so only two
            // pictures are checked.
            host.Send("heckler portrait", "heckler summon", "wait 1", "heckler portrait", "heckler photo 2 30 0 640", "heckler photo 2 30 0 1");
            var output = host.Finish();

            Assert.Contains("[console] No Fuling is out.", output);
            Assert.Contains("[console] Couldn't take the portrait (see the log).", output);
            var sizes = Regex.Matches(output, @"Portrait saved: (\S+)").Select(m => PngSize(m.Groups[1].Value)).ToArray();
            Assert.Equal(new[] { (1024, 1024), (640, 360) }, sizes);
        }

        private static (int, int) PngSize(string path)
        {
            var b = File.ReadAllBytes(path);
            // Reads a big-endian 32-bit number. In a PNG, width and height follow the 8-byte
            // signature and the IHDR chunk's length and type, at bytes 16 and 20.
            int Int(int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
            return (Int(16), Int(20));
        }

        [Fact]
        public void PuffsPlayTheListedEffectsUnlessSwitchedOff()
        {
            var output = HostRun.Run(string.Join("\n", "menu 9 - Tools/Test Poof",
                "set 8 - Smoke & Sounds/Exit Effects vfx_nothing, vfx_lootspawn", "menu 9 - Tools/Test Exit Poof", "menu 9 - Tools/Test Exit Poof",
                "set 8 - Smoke & Sounds/Smoke Puff Sound false", "menu 9 - Tools/Test Exit Poof",
                "set 8 - Smoke & Sounds/Smoke Puff false", "menu 9 - Tools/Test Exit Poof"));

            // The list of usable effects and the warning about the missing name each appear
            // exactly once, even though the poofs repeat.
            Assert.Single(Regex.Matches(output, "Effects you could use in 'Arrival Effects' / 'Exit Effects': fx_seeker_spawn, vfx_bush_leaf_puff, vfx_DraugrSpawn, vfx_lootspawn"));
            Assert.Contains("[effect] fx_seeker_spawn(Clone) at (0.00, 32.00, 4.00)", output);
            Assert.Single(Regex.Matches(output, "no effect called 'vfx_nothing'"));
            Assert.Equal(4, Regex.Matches(output, @"\[effect\] vfx_lootspawn\(Clone\)").Count);
            Assert.Equal(3, Regex.Matches(output, @"\[sound\] vfx_lootspawn_sound").Count);
        }

        [Fact]
        public void HisVoiceComesFromTheSoundsFolderWithItsFallbacks()
        {
            using var host = new HostRun(speed: 10);
            // The sounds folder sits beside the plugin. Open Sounds Folder writes its README,
            // which is why the test waits for the open before reading it.
            var sounds = Path.Combine(host.Dir, "BepInEx", "plugins", "FulingHeckler_sounds");
            host.Send("set 6 - Scenes/Lurker Distance (Max) 22", "menu 8 - Smoke & Sounds/Open Sounds Folder");
            host.WaitFor(@"\[open\] file:///");
            Assert.Contains("caught/     when you catch him dancing or by your fire     [flee]", File.ReadAllText(Path.Combine(sounds, "README.txt")));
            Wav(Path.Combine(sounds, "arrive", "yell.wav"), 2f);
            Wav(Path.Combine(sounds, "flee", "eep.wav"), 0.5f);
            // A file that only has a .wav name must fail to load with a message and leave the
            // other clips usable, so flee still counts 1.
            File.WriteAllText(Path.Combine(sounds, "flee", "broken.wav"), "not a sound");
            host.Send(DebugOn, "menu 8 - Smoke & Sounds/Reload Sounds");
            host.WaitFor(@"Sounds loaded: arrive 1, flee 1 \(in ");
            host.Send("heckler summon", "wait 2");
            host.WaitFor(@"\[sound\] yell from FulingHeckler_Fuling");
            // Spotted has no clip of its own, so the flee one plays.
            // He stands still while he lurks, and waits long enough for the test to face him.
            host.Send("wait 20", "set 6 - Scenes/Lurker Patience 180", "heckler lurker", "heckler where");
            var (x, z) = host.Where();
            host.Send($"face {HostRun.Facing(x, z)}", "wait 3");
            host.WaitFor(@"Sound \(Spotted\): eep");
            // The thief's coin drop has a sound of its own, and switching His Voice off comes
            // before the last summon.
            host.Send("wait 10", "coins 20", "heckler thief", "wait 30", "set 8 - Smoke & Sounds/His Voice false", "heckler summon", "wait 3");
            host.WaitFor(@"Sound \(CoinDrop\): coins_placed");
            host.WaitFor("His Voice = false");
            var output = host.Finish();

            Assert.Contains("Sound 'broken.wav' couldn't be loaded: ", output);
            // Only the output after His Voice is switched off is searched, so the earlier yell
            // doesn't count.
            Assert.DoesNotContain("[sound] yell", output.Substring(output.IndexOf("His Voice = false")));
        }

        /// <summary>A silent mono 16-bit WAV file of the given length.</summary>
        private static void Wav(string path, float seconds)
        {
            // The header follows the standard PCM WAV layout: RIFF size 36 + data, a 16-byte fmt
            // chunk, format 1, one channel, 8000 Hz, byte rate rate × 2, block align 2, 16 bits,
            // then zeroed samples. For 2 seconds, data = 16000 × 2 = 32000 bytes and the RIFF size
            // is 32036.
            int rate = 8000, data = (int)(rate * seconds) * 2;
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(data); w.Write(new byte[data]);
        }
    }
}

/*
 * Each test starts several host processes on loopback, or one process talking to a server written
 * inside the test, on a port taken from HostRun.FreePort. The processes are driven step by step
 * with Send and WaitFor rather than whole scripts, because one process's output has to appear
 * before the next step is sent to another. WaitFor consumes a process's lines in order, so each
 * expected line must come after the line the previous wait matched. If nothing matches within 60
 * s, it throws with the whole output. FakeServer speaks the host's wire format to check how a
 * client reacts to looks it cannot use.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static FulingHeckler.Tests.HeckleTests;

namespace FulingHeckler.Tests
{
    /// <summary>Several host processes on 127.0.0.1: the shared look, shared visits and server-imposed settings.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Passed as --speed to every host here, lower than the default of 50 that HeckleTests runs
        /// with.
        /// </summary>
        private const float Speed = 4;

        [Fact]
        public void ClientsTakeTheServersGoblinUntilItStopsSharing()
        {
            int port = HostRun.FreePort();
            using var server = new HostRun($"--server {port}", Speed, name: "Hosty");
            server.Send("set 3 - Look/Fuling Name Grubnik");
            // Waiting for the server to echo the new name before the client starts means the
            // client's first sync already carries Grubnik.
            server.WaitFor("Fuling Name = Grubnik");
            using var client = new HostRun($"--connect {port}", Speed);
            client.WaitFor(@"Server sync: using the server's goblin \('Grubnik'\)");
            client.Send("heckler summon", "wait 2");
            client.WaitFor(@"\[bubble\] Grubnik: ");
            server.Send("set 3 - Look/Fuling Name Snorp");
            client.WaitFor(@"the server updated its goblin \('Snorp'\)");
            server.Send("heckler summon", "wait 2");
            // The server's own summon is copied to the client, which draws it with the server's
            // new name.
            client.WaitFor(@"Shared goblin: showing another player's Heckle\.");
            client.WaitFor(@"\[bubble\] Snorp: ");
            // The 20 s wait lets the server's visit end before sharing goes off; the client's next
            // summon then shows the default name Rocko, its own goblin again.
            server.Send("wait 20", "set 1 - General/Share Goblin On My Server false");
            server.WaitFor("Share Goblin On My Server = false");
            client.Send("wait 3", "heckler summon", "wait 3");
            client.WaitFor(@"\[bubble\] Rocko: ");
        }

        [Fact]
        public void AServerWithoutThePluginIsSaidOnceAndTheGifterNeedsCheats()
        {
            int port = HostRun.FreePort();
            using var server = new HostRun($"--server {port} --no-plugin", Speed);
            using var client = new HostRun($"--connect {port}", Speed);
            // The first Test Gifter is refused without cheats; after devcommands, the second one
            // starts.
            client.Send("menu 7 - Thief & Gifter/Test Gifter", "wait 20", "devcommands", "menu 7 - Thief & Gifter/Test Gifter");
            var output = client.Finish();

            Assert.Contains("Gifter: on someone else's server the test needs the game's cheats on", output);
            // Exactly one match: the missing-plugin notice is printed once, not per event.
            Assert.Single(Regex.Matches(output, "Server sync: this server doesn't have Fuling Heckler."));
            Assert.Contains("Gifter: started", output);
        }

        [Fact]
        public void VisitsGoThroughADedicatedServerAndPokesComeBack()
        {
            int port = HostRun.FreePort();
            using var server = new HostRun($"--server {port} --dedicated", Speed);
            using var ann = new HostRun($"--connect {port}", Speed, name: "Ann");
            using var bob = new HostRun($"--connect {port}", Speed, name: "Bob");
            ann.WaitFor("using the server's goblin");
            bob.WaitFor("using the server's goblin");
            // The first summon is shared with Bob; the fire at x=40 is where the campfire scene
            // then takes place.
            ann.Send("heckler summon", "wait 30", "fire 40 0", "night on", "menu 6 - Scenes/Test Campfire");
            bob.WaitFor(@"Shared goblin: showing another player's Heckle\.");
            bob.WaitFor(@"\[bubble\] Rocko: ");
            // Bob walks up to his copy of Ann's goblin by her fire, far from Ann, which sends Ann's
            // the nudge that sends him off. He squats there for minutes, so Bob has time to come.
            bob.WaitFor(@"Shared goblin: showing another player's Campfire\.");
            bob.Send("goto 32 0");
            // Ann's own log confirms that Bob's nudge reached her goblin.
            ann.WaitFor("Campfire Squatter: caught. He bolts.");
        }

        [Fact]
        public void FarPlayersGetNoVisitAndAnEchoComesBackOnlyToItsSender()
        {
            int port = HostRun.FreePort();
            using var server = new HostRun($"--server {port} --dedicated", Speed);
            using var ann = new HostRun($"--connect {port}", Speed, name: "Ann");
            using var bob = new HostRun($"--connect {port}", Speed, name: "Bob");
            // Bob stands 600 units out, too far for either of Ann's summons to be shared with him.
            bob.Send("goto 600 0");
            ann.WaitFor("using the server's goblin");
            bob.WaitFor("using the server's goblin");
            // With Echo Test on, the second summon is sent back to Ann herself and marked as an
            // echo copy.
            ann.Send("wait 2", "heckler summon", "wait 25", "set 9 - Tools/Echo Test true", "heckler summon", "wait 25");
            ann.WaitFor(@"Shared goblin: showing another player's Heckle \(echo test copy\)\.");
            ann.WaitFor(@"\[bubble\] Rocko \(echo\): ");
            var output = bob.Finish();
            Assert.DoesNotContain("Shared goblin", output);
        }

        [Fact]
        public void ClientsFollowTheServersSyncedSettingsAndKeepTheirOwnFile()
        {
            int port = HostRun.FreePort();
            // Not a `using`, because the test finishes and disposes the server partway through.
            var server = new HostRun($"--server {port}", Speed);
            server.Send("set 7 - Thief & Gifter/Gifter true", "set 7 - Thief & Gifter/Coin Thief Fee 7", "set 7 - Thief & Gifter/Gifter Gifts Max 5");
            server.WaitFor("Gifter Gifts Max = 5");
            // The loot file is rewritten on disk with two entries and then reloaded, so the
            // server's table differs from the client's default one.
            File.WriteAllText(Path.Combine(server.Config, "FulingHeckler.loot.txt"), "Pukeberries | 1 | 1 | junk\nCoins | 1 | 5 | meh\n");
            server.Send("menu 7 - Thief & Gifter/Reload Loot Table");
            server.WaitFor(@"Loot table: 2 entries");
            using var client = new HostRun($"--connect {port}", Speed);
            client.WaitFor("Server settings: this server runs the mod; its 4 synced setting");
            client.Send("devcommands", "menu 7 - Thief & Gifter/Reload Loot Table", "menu 7 - Thief & Gifter/Test Gifter", "wait 2");
            // While connected, the client reports the server's table of 2 entries, not its own.
            client.WaitFor(@"Loot table: 2 entries\. This server uses its own loot table, though\.");
            client.WaitFor("Gifter: started");
            server.Send("set 7 - Thief & Gifter/Gifter Gifts Max 4");
            client.WaitFor("Server settings: the server changed its settings.");
            // A change of the client's own saves the whole file, which still keeps its own synced values.
            client.Send("set 1 - General/Text Position Center");
            client.WaitFor("Text Position = Center");
            AssertOwnFile(client);
            // The server goes, and with it what it imposed.
            server.Finish();
            server.Dispose();
            client.WaitFor(@"\[net\] lost the server");
            client.WaitFor("Server settings: your own settings are back in force.");
            client.Send("menu 7 - Thief & Gifter/Reload Loot Table");
            // With the server gone, the reload reports the client's own single-entry table again.
            client.WaitFor(@"\[hud TopLeft\] Loot table: 1 entries\.$");
            client.Finish();
            AssertOwnFile(client);
        }

        /// <summary>
        /// The client's file keeps its own values (3, false, 0), not the server's 4, true and 7,
        /// both after saving a change of its own and after the server leaves.
        /// </summary>
        private static void AssertOwnFile(HostRun client)
        {
            Assert.Equal("Center", client.Setting("Text Position"));
            Assert.Equal("3", client.Setting("Gifter Gifts Max"));
            Assert.Equal("false", client.Setting("Gifter"));
            Assert.Equal("0", client.Setting("Coin Thief Fee"));
        }

        [Fact]
        public void AProtocolMismatchIsSaidOnceAndTheOwnGoblinStays()
        {
            // A look led by 3 with version "2.0.0", which the client answers with the mismatch
            // warning instead of using.
            var look = new ZPackage();
            look.Write(3);
            look.Write("2.0.0");
            // Twice, as a server that re-sends would; the player hears of it once.
            int port = FakeServer(look, look);
            using var host = new HostRun($"--connect {port}", Speed);
            host.Send("wait 3", "heckler summon", "wait 3");
            host.WaitFor(@"\[bubble\] Rocko: ");
            var output = host.Finish();

            // Both looks arrive, yet the warning appears once, and the client keeps summoning its
            // own Rocko.
            Assert.Single(Regex.Matches(output, @"\[Warning:Fuling Heckler\] Server sync: The server has Fuling Heckler 2\.0\.0 and you have 1\.0\.0\."));
            Assert.Contains("[hud TopLeft] Fuling Heckler: The server has Fuling Heckler 2.0.0 and you have 1.0.0.", output);
        }

        [Fact]
        public void AFulingTypeTheGameLacksFallsBackToText()
        {
            // A look led by 2 with the client's own version, so it is accepted; its type field
            // names Troll, which this game lacks.
            var look = new ZPackage();
            look.Write(2);
            look.Write("1.0.0");
            look.Write(true);
            foreach (var text in new[] { "Grubnik", "Troll", "", "", "GoblinTorch", "" }) look.Write(text);
            foreach (var number in new[] { "1", "0", "0", "0", "1" }) look.Write(number);
            look.Write(false);
            foreach (var number in new[] { "0", "0", "0" }) look.Write(number);
            using var host = new HostRun($"--connect {FakeServer(look)}", Speed);
            host.WaitFor(@"using the server's goblin \('Grubnik'\)");
            host.Send("heckler summon");
            host.WaitFor(@"No creature called 'Troll' in this game\. Check 'Fuling Type' in the config\.");
            // The goblin cannot be spawned, so his line arrives as chat text under the server's
            // name.
            host.WaitFor(@"\[chat\] Grubnik: ");
        }

        /// <summary>
        /// A server played by the test itself in the stand-in network's wire format: it welcomes one
        /// game and answers its hello with the given looks. Returns its port.
        /// </summary>
        private static int FakeServer(params ZPackage[] looks)
        {
            // Port 0 lets the OS pick a free port; the listener is started before the port is
            // returned, so the client can connect at once.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using var socket = listener.AcceptTcpClient();
                // Only one client is served; the listener stops after the first accept.
                listener.Stop();
                var r = new BinaryReader(socket.GetStream());
                var w = new BinaryWriter(socket.GetStream());
                // The client's opening message is a byte, its id and a string; the id is kept to
                // address replies.
                r.ReadByte(); long client = r.ReadInt64(); r.ReadString();
                // The reply uses message kind 2, with sender id 77 and a server name.
                w.Write((byte)2); w.Write(77L); w.Write("Old Server"); w.Flush();
                try
                {
                    while (true)
                    {
                        byte kind = r.ReadByte();
                        // Kind 4 messages carry three floats and are skipped.
                        if (kind == 4) { r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); continue; }
                        // Every other message holds two ids, a method hash and a length-prefixed
                        // payload, all read to stay aligned in the stream.
                        r.ReadInt64(); r.ReadInt64();
                        int method = r.ReadInt32();
                        r.ReadBytes(r.ReadInt32());
                        // Only the hello call gets an answer; all other calls are ignored.
                        if (method != "FulingHeckler_Hello".GetStableHashCode()) continue;
                        foreach (var look in looks)
                        {
                            var data = look.GetArray();
                            // Each look goes out as a kind 3 call from id 77 to the client, with a
                            // length-prefixed payload.
                            w.Write((byte)3); w.Write(77L); w.Write(client); w.Write("FulingHeckler_Look".GetStableHashCode());
                            w.Write(data.Length); w.Write(data); w.Flush();
                        }
                    }
                }
                catch (IOException) { /* the game closed */ }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}

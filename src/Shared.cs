using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FulingHeckler
{
    /// Sends what one goblin visit does to the other players who can see it,
    /// so their games can play it on a puppet of their own.
    internal class VisitCaster
    {
        // How hard someone is poking at the goblin.
        public const int PokeSpotted = 1;
        public const int PokeWatching = 2;
        public const int PokeClose = 3;

        private readonly FulingActor _actor;
        /// <summary>
        /// Range's upper bound is exclusive for ints, so ids fall in 1..int.MaxValue-1 and are
        /// never 0.
        /// </summary>
        public readonly int VisitId = UnityEngine.Random.Range(1, int.MaxValue);

        public VisitCaster(FulingActor actor) { _actor = actor; }

        public void State()
        {
            Send(Visits.MsgState, p => _actor.WriteState(p));
        }

        public void Move()
        {
            Send(Visits.MsgMove, p => _actor.WriteMove(p));
        }

        public void Trigger(string name)
        {
            Send(Visits.MsgTrigger, p => p.Write(name));
        }

        public void Bool(string name, bool v)
        {
            Send(Visits.MsgBool, p => { p.Write(name); p.Write(v); });
        }

        public void Emote(string clip)
        {
            // Null becomes an empty string, because the receiving side always reads a string at
            // this point.
            Send(Visits.MsgEmote, p => p.Write(clip ?? ""));
        }

        public void Say(string text, float seconds)
        {
            Send(Visits.MsgSay, p => { p.Write(text ?? ""); Pack.F(p, seconds); });
        }

        public void Sound(SoundMoment m, int mode, UnityEngine.Vector3 pos)
        {
            Send(Visits.MsgSound, p => { p.Write((int)m); p.Write(mode); Pack.V(p, pos); });
        }

        public void Poof(UnityEngine.Vector3 pos, string effects)
        {
            Send(Visits.MsgPoof, p => { Pack.V(p, pos); p.Write(effects ?? ""); });
        }

        public void End()
        {
            Send(Visits.MsgEnd, p => { });
        }

        private void Send(int type, Action<ZPackage> body)
        {
            try
            {
                var p = Visits.Begin(type, VisitId);
                // The body writes after the header from Begin, so the receiver reads kind and
                // visit id before the payload.
                body(p);
                Visits.Send(p);
            }
            catch (Exception e)
            {
                // A failed send is only logged. The local goblin carries on, and other players
                // just miss this one step.
                Plugin.DebugLog("Shared goblin: a message didn't go out (" + e.Message + ").");
            }
        }
    }

    /// The route between goblins.
    ///
    /// Visits go from whoever is playing an instance to everyone who can see
    /// it, through the server. On a dedicated server the server is the hop:
    /// everything it hears, it passes to the other modded players. On a
    /// listen game the host both plays and routes.
    internal static class Visits
    {
        internal const string RpcVisit = "FulingHeckler_Visit";

        // Message kinds, written after the echo-test flag and before the
        // visit id.
        public const int MsgState = 1;
        public const int MsgMove = 2;
        public const int MsgTrigger = 3;
        public const int MsgBool = 4;
        public const int MsgEmote = 5;
        public const int MsgSay = 6;
        public const int MsgSound = 7;
        public const int MsgPoof = 8;
        public const int MsgEnd = 9;

        // Tells the player running a visit that someone is paying attention
        // to it: the visit id, then how close they are.
        public const int MsgPoke = 10;

        private static bool _registered;
        private static bool _loggedNoId;

        // Peers farther than this from the goblin aren't sent its visit.
        private const float RelayRange = 250f;

        public static void Register()
        {
            // The flag is cleared first, so a failed re-registration leaves sharing off rather
            // than still marked as registered.
            _registered = false;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcVisit, OnVisit);
                _registered = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Shared goblin: couldn't set up (" + e.Message
                    + "); visits stay private.");
            }
        }

        private static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// Want this visit to go further than this machine? Asks the server
        /// on a client.
        public static bool ShouldBroadcast
        {
            get
            {
                if (!_registered || !Plugin.Enabled.Value || ZNet.instance == null
                    || ZRoutedRpc.instance == null)
                    return false;
                if (IsServer)
                    return Plugin.ShareLook.Value
                        && Player.m_localPlayer != null
                        && Net.ModPeerCount > 0;
                // A client can only send through a known, compatible server. After that, it shares
                // only if testing or if the server passes visits on.
                if (Net.ServerId == 0L || !Net.ServerCompatible)
                    return false;
                return EchoWanted || Net.ServerShares;
            }
        }

        /// The tester's own goblin comes back to them marked as a test.
        public static bool EchoWanted
        {
            get { return Plugin.EchoTest != null && Plugin.EchoTest.Value && !IsServer && Net.ServerCompatible; }
        }

        /// This game's network id.
        private static long _myId;
        private static object _myIdFor;

        public static long MyId()
        {
            // The id is cached per ZRoutedRpc instance, so a new session looks it up again. A
            // failed lookup returns 0, which is never kept, so every call retries.
            if (_myId != 0 && _myIdFor == ZRoutedRpc.instance)
            {
                return _myId;
            }
            _myId = LookUpMyId();
            _myIdFor = ZRoutedRpc.instance;
            return _myId;
        }

        private static long LookUpMyId()
        {
            try { return ZDOMan.GetSessionID(); }
            catch { }

            if (!_loggedNoId)
            {
                // The warning is written once per run, however many lookups fail.
                _loggedNoId = true;
                Plugin.Log.LogWarning("Shared goblin: couldn't find this game's network ID;"
                    + " other players can't nudge your goblin.");
            }
            return 0;
        }

        public static ZPackage Begin(int type, int visit)
        {
            var p = new ZPackage();
            // The echo flag is stamped when the message is built. Whether the server echoes it
            // depends on the setting at that moment.
            p.Write(EchoWanted);
            p.Write(type);
            p.Write(visit);
            return p;
        }

        public static void Send(ZPackage p)
        {
            if (IsServer)
            {
                var raw = p.GetArray();
                // On the server, a visit goes to every modded peer. Passing 0 as the exception
                // skips nobody. With no local player there's no position, so range isn't checked.
                Relay(raw, 0L, Player.m_localPlayer != null
                    ? (Vector3?)Player.m_localPlayer.transform.position : null);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(Net.ServerId, RpcVisit, new object[] { p });
            }
        }

        /// Re-post a message to every connection that's known to run this mod.
        private static void Relay(byte[] raw, long except, Vector3? near)
        {
            // The peer list is copied first, so a peer joining or leaving during the loop doesn't
            // disturb it.
            foreach (var peer in Net.ModPeers.ToList())
            {
                if (peer == except)
                    continue;
                if (near != null)
                {
                    // Peers too far away to see the goblin don't need it.
                    var connection = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
                    // A peer whose connection can't be found is still sent the message. Only a
                    // known position beyond RelayRange skips a peer.
                    if (connection != null && Vector3.Distance(connection.m_refPos, near.Value) > RelayRange)
                        continue;
                }
                // Each peer gets its own package built from the same bytes, so no two sends share
                // a read position.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcVisit, new object[] { new ZPackage(raw) });
            }
        }

        /// Tell whoever's playing a goblin that someone is paying attention.
        /// Only that one visit reacts.
        /// <paramref name="kind"/> is spotted, watching, or close.
        public static void SendPoke(long director, int visit, int kind)
        {
            try
            {
                // A director of 0 means the visit's owner is unknown, so there is no one to tell.
                if (director == 0)
                    return;
                // A poke for one of our own visits is handled here.
                if (director == MyId())
                {
                    FulingActor.ReceivePoke(visit, kind);
                    return;
                }
                var p = new ZPackage();
                // A poke never carries the test flag, so a receiver never filters it out as an
                // echo.
                p.Write(false);
                p.Write(Visits.MsgPoke);
                p.Write(visit);
                p.Write(kind);
                ZRoutedRpc.instance.InvokeRoutedRPC(director, Visits.RpcVisit, new object[] { p });
            }
            catch (Exception e)
            {
                Plugin.DebugLog("Shared goblin: nudge didn't go out (" + e.Message + ").");
            }
        }

        private static void OnVisit(long sender, ZPackage pkg)
        {
            try
            {
                // The whole message is captured before anything is read, so a relay or an echo
                // resends it from the start, header included, not from wherever the read position
                // ends up.
                var raw = pkg.GetArray();
                // These three reads must match the order Begin writes them in: echo-test flag,
                // message kind, visit id. SendPoke writes the same header by hand, with a false
                // flag.
                var test = pkg.ReadBool();
                int type = pkg.ReadInt();
                int visit = pkg.ReadInt();

                // The server passes on messages from other players, but not its own, which already
                // went out through Send. Pokes are never passed on because they are addressed
                // straight to the visit's director.
                if (IsServer && sender != MyId() && type != MsgPoke)
                {
                    // A test goes back only to the player who sent it and stops here, so other
                    // players and the server's own game never see it.
                    if (test)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcVisit, new object[] { new ZPackage(raw) });
                        return;
                    }
                    if (Plugin.ShareLook.Value)
                        Relay(raw, sender, ZNet.instance != null
                            ? (Vector3?)ZNet.instance.GetPeer(sender)?.m_refPos : null);
                }

                if (!Plugin.Enabled.Value || Player.m_localPlayer == null)
                    return;

                var mine = MyId();
                // Our own messages come back only as tests. When our id is unknown (0), nothing is
                // skipped here and the test flag decides.
                if (sender == mine && mine != 0)
                    return;
                // A rigged peer can't ask for tests; this peer only goes
                // exactly as far as it's set up for.
                if (test && !EchoWanted)
                    return;

                if (type == MsgPoke)
                {
                    FulingActor.ReceivePoke(visit, pkg.ReadInt());
                    return;
                }

                // The key pairs sender and visit id, so two players whose visits happen to roll
                // the same random id still get separate puppets.
                var key = sender.ToString() + ":" + visit;
                var puppet = FulingActor.FindPuppet(key);

                // A State message either creates the puppet or, if it already exists, marks it as
                // recently heard.
                if (type == MsgState)
                {
                    if (puppet == null)
                        FulingActor.SpawnPuppet(key, visit, pkg, test);
                    else
                        puppet.Heard();
                    return;
                }

                if (type == MsgPoof)
                {
                    var at = Pack.V(pkg);
                    var effects = pkg.ReadString();
                    // A poof belongs where the goblin is, not where the player is.
                    var offset = puppet != null ? puppet.Offset : (test ? new UnityEngine.Vector3(1.8f, 0f, 1.8f) : UnityEngine.Vector3.zero);
                    // Only visual effects, and only near this player: a peer
                    // running a rigged goblin can't set off anything else, or
                    // anywhere.
                    var player = Player.m_localPlayer;
                    var visuals = string.Join(",", NameList.Parse(effects)
                        .Where(n => n.StartsWith("vfx", StringComparison.OrdinalIgnoreCase)
                                 || n.StartsWith("fx", StringComparison.OrdinalIgnoreCase)).ToArray());
                    // The 150-unit limit is measured from where the poof would appear, after the
                    // offset, not from where the sender said.
                    if (player != null && visuals.Length > 0
                        && (at + offset - player.transform.position).magnitude < 150f)
                        Poof.At(at + offset, visuals);
                    return;
                }

                // Any other message for a visit whose State hasn't arrived yet is dropped. It is
                // never queued.
                if (puppet == null)
                    return;

                switch (type)
                {
                    case MsgMove:
                        // C# evaluates arguments left to right, so these reads follow the order
                        // WriteMove used: position, then three floats.
                        puppet.PuppetMove(Pack.V(pkg), Pack.F(pkg), Pack.F(pkg), Pack.F(pkg));
                        break;
                    case MsgTrigger:
                        puppet.PuppetTrigger(pkg.ReadString());
                        break;
                    case MsgBool:
                        // The name goes into a local first so it is read before the bool, which
                        // keeps the read order clear.
                        var bName = pkg.ReadString();
                        puppet.PuppetBool(bName, pkg.ReadBool());
                        break;
                    case MsgEmote:
                        puppet.PuppetEmote(pkg.ReadString());
                        break;
                    case MsgSay:
                        var text = pkg.ReadString();
                        puppet.PuppetSay(text, Pack.F(pkg));
                        break;
                    case MsgSound:
                        var moment = (SoundMoment)pkg.ReadInt();
                        int mode = pkg.ReadInt();
                        puppet.PuppetSound(moment, mode, Pack.V(pkg));
                        break;
                    case MsgEnd:
                        UnityEngine.Object.Destroy(puppet.gameObject);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.DebugLog("Shared goblin: couldn't read a message (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }
    }

    /// The Coin Thief's skills: taking coins off a player and dropping one.
    ///
    /// Coins are just a stackable item ("$item_coins", prefab "Coins"), so
    /// counting what a player carries and taking some off them uses Valheim's
    /// own inventory calls, and dropping one builds an item off the "Coins"
    /// prefab. Both are wrapped: a Valheim update that changes either call shouldn't
    /// take the goblin with it.
    internal static class CoinTheft
    {
        private const string CoinName = "$item_coins";   // shared.m_name for the Coins item
        private const string CoinPrefab = "Coins";        // the coin pile itself

        /// How many coins this player is carrying right now, across every
        /// stack. Zero if anything about this goes wrong, which reads the same
        /// as having nothing worth taking.
        public static int CoinsCarried(Player p)
        {
            try
            {
                // A quality of -1 counts every quality, and the true includes every stack the
                // player has.
                return p.GetInventory().CountItems(CoinName, -1, true);
            }
            catch { return 0; }
        }

        /// Takes this many coins off the player.
        public static void TakeCoins(Player p, int amount)
        {
            try
            {
                p.GetInventory().RemoveItem(CoinName, amount, -1, true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Coin Thief: couldn't take a coin (" + e.Message + ").");
            }
        }

        /// Sets one coin down at a spot near the player. Uses the Coins prefab
        /// from the game's own object list and the game's own drop call; what
        /// comes out is the same pile anything else would drop, and can be
        /// walked over.
        public static bool DropOneCoin(Vector3 position)
        {
            try
            {
                var prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(CoinPrefab) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                    return false;

                // Clone the prefab's own item data and drop a stack of one.
                var item = drop.m_itemData.Clone();
                // Only one coin drops, however large a stack the prefab's own data holds.
                item.m_stack = 1;
                var dropped = ItemDrop.DropItem(item, 1, position,
                    UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                return dropped != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Coin Thief: dropping a coin failed ("
                    + e.GetType().Name + ": " + e.Message + ").");
                return false;
            }
        }
    }

    /// Noticing the player's emotes.
    ///
    /// Every emote in the game passes through Player.StartEmote() with the
    /// clip's name: from the emote wheel, from typed commands, from any other
    /// mod calling the same function. Patching it is what makes a goblin react
    /// to an emote without listening for keys or polling the wheel.
    internal static class EmoteHook
    {
        /// Patched onto Player.StartEmote(string, bool). Only the local
        /// player's emotes count, and only the name is read.
        public static void Postfix(Player __instance, object[] __args)
        {
            try
            {
                // Emotes from other players' characters on this machine are ignored.
                if (__instance == null || __instance != Player.m_localPlayer)
                    return;
                // The name is read from the raw arguments, so only the first argument's type
                // matters.
                var name = __args != null && __args.Length > 0 ? __args[0] as string : null;
                if (!string.IsNullOrEmpty(name))
                    Plugin.RaiseEmote(name);
            }
            catch { /* nothing here is worth breaking an emote for */ }
        }
    }

    /// Gifts: dropping loot at the player's feet (or into their inventory).
    ///
    /// The loot table comes from a data file: weighted picks, and quantities
    /// for each. Item names are resolved against the game's own prefab list,
    /// so a typo in a mod file is a warning, not an exception thrown inside a
    /// patch.
    internal static class Gifts
    {
        // The crafter id stamped onto signed gifts.
        private const long FulingCrafterID = 77332166037063L;

        private static readonly HashSet<string> _warnedMissing =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// One thing to give, already resolved against the game's item list.
        /// Amount is the total across all stacks.
        public class Gift
        {
            // The loot entry this came from; gives its tier back for the
            // effects, which is all a plain prefab name loses.
            public LootEntry Entry;
            public GameObject Prefab;
            public int Amount;
        }

        /// Can this player be given something right now? <paramref name="why"/>
        /// explains a no if it returns false.
        public static bool HasRoom(Player p, out string why)
        {
            why = null;
            try
            {
                var inv = p.GetInventory();
                if (inv == null) { why = "no inventory"; return false; }
                int free = inv.GetEmptySlots();
                // Room is judged against the configured number of free slots. GiveTo still checks
                // each stack again as it goes.
                if (free < Plugin.GifterFreeSlots.Value)
                {
                    why = $"you need at least {Plugin.GifterFreeSlots.Value} empty inventory slots (you have {free})";
                    return false;
                }
                // A 15-unit margin below the carry limit leaves room for what the gift itself
                // weighs.
                if (inv.GetTotalWeight() > p.GetMaxCarryWeight() - 15f)
                {
                    why = "you're too close to your carry limit";
                    return false;
                }
                if (Plugin.Loot == null || Plugin.Loot.Entries.Count == 0)
                {
                    why = "the loot table is empty";
                    return false;
                }
                return true;
            }
            catch (Exception e) { why = "couldn't check your inventory (" + e.Message + ")"; return false; }
        }

        /// Rolls what a pair decides to give: between Plugin.GiftsMin and
        /// GiftsMax picks, each an amount between the entry's own Min and Max.
        public static List<Gift> Roll(System.Random rng)
        {
            var gifts = new List<Gift>();
            if (Plugin.Loot == null || ObjectDB.instance == null) return gifts;

            // If the settings are reversed, min and max are swapped: GiftsMin 3 with GiftsMax 1
            // still rolls 1 to 3 picks.
            var lo = Mathf.Min(Plugin.GiftsMin.Value, Plugin.GiftsMax.Value);
            var hi = Mathf.Max(Plugin.GiftsMin.Value, Plugin.GiftsMax.Value);
            // Next excludes its upper bound, so the +1 makes hi possible. A count of 0 gives an
            // empty list.
            int count = rng.Next(lo, hi + 1);
            for (int i = 0; i < count; i++)
            {
                var pick = Plugin.Loot.Pick(rng);
                // A null pick ends the roll early, so fewer gifts than rolled can come back.
                if (pick == null) break;
                var prefab = ObjectDB.instance.GetItemPrefab(pick.Item);
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                {
                    // Each missing name is warned about once per run, ignoring case. The pick is
                    // skipped and doesn't count toward the total.
                    if (_warnedMissing.Add(pick.Item))
                        Plugin.Log.LogWarning($"Loot file: there's no item called '{pick.Item}'. Use prefab names like Pukeberries or ArmorRagsChest.");
                    continue;
                }
                // Amount runs from Min to Max inclusive. An Amount of 0 or less makes no stacks at
                // all.
                gifts.Add(new Gift { Entry = pick, Prefab = prefab, Amount = rng.Next(pick.Min, pick.Max + 1) });
            }
            return gifts;
        }

        private static ItemDrop.ItemData MakeItem(Gift g, int stack)
        {
            var item = g.Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = g.Prefab;
            item.m_stack = stack;
            item.m_quality = 1;
            // Each gift starts at full durability, at quality 1, for the current world level.
            item.m_durability = item.GetMaxDurability();
            item.m_worldLevel = Game.m_worldLevel;
            // Single items carry the goblin's crafter id and name;
            // stackables don't get one.
            if (Plugin.SignGifts.Value && item.m_shared.m_maxStackSize <= 1)
            {
                item.m_crafterID = FulingCrafterID;
                item.m_crafterName = Look.Name;
            }
            return item;
        }

        /// Puts the gifts in the player's inventory, dropping anything that
        /// doesn't fit at their feet. Returns the strongest tier given (for
        /// the sound and flash) and the stack counts for the log.
        public static LootTier GiveTo(Player p, List<Gift> gifts, out int given, out int onGround)
        {
            given = 0; onGround = 0;
            var best = LootTier.Junk;
            var inv = p.GetInventory();
            if (inv == null) return best;

            foreach (var g in gifts)
            {
                bool gave = false;
                int left = g.Amount;
                while (left > 0)
                {
                    // Treating a stack size of 0 or less as 1 stops the loop from taking nothing
                    // forever. For example, 120 items with a stack size of 50 give stacks of 50,
                    // 50 and 20.
                    int max = Mathf.Max(1, g.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                    int take = Mathf.Min(left, max);
                    left -= take;
                    var item = MakeItem(g, take);

                    try
                    {
                        bool tooHeavy = inv.GetTotalWeight() + item.GetWeight(-1) > p.GetMaxCarryWeight();
                        // Adding stops while one slot or fewer is empty, so at least one slot
                        // stays free.
                        bool noRoom = inv.GetEmptySlots() <= 1; // keep one slot free; a full inventory is no fun
                        if (!tooHeavy && !noRoom && inv.AddItem(item))
                        {
                            given++; gave = true;
                            // This moves on to the next stack of the same gift, not to the next
                            // gift.
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Gifter: couldn't add " + g.Entry.Item + " (" + e.Message + "); dropping it instead.");
                    }
                    // Couldn't add (full, or no valid position): drop at feet.
                    if (Drop(item, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.8f))
                    {
                        onGround++; gave = true;
                    }
                }
                // A tier counts only if at least one stack of that gift reached the player or the
                // ground.
                if (gave && g.Entry.Tier > best) best = g.Entry.Tier;
            }
            return best;
        }

        /// Drops the gifts at a spot in the world, for whoever is standing
        /// nearest when the pair decides to drop something instead.
        /// Returns the number of separate stacks that landed.
        public static int DropAt(List<Gift> gifts, Vector3 position)
        {
            int stacks = 0;
            foreach (var g in gifts)
            {
                int left = g.Amount;
                while (left > 0)
                {
                    int max = Mathf.Max(1, g.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                    int take = Mathf.Min(left, max);
                    left -= take;
                    if (Drop(MakeItem(g, take), position)) stacks++;
                }
            }
            return stacks;
        }

        /// <summary>
        /// A failed drop is logged and returns false, so callers don't count the stack.
        /// </summary>
        private static bool Drop(ItemDrop.ItemData item, Vector3 position)
        {
            try
            {
                var drop = ItemDrop.DropItem(item, item.m_stack,
                    position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                return drop != null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gifter: dropping an item failed ("
                    + e.GetType().Name + ": " + e.Message + ").");
                return false;
            }
        }
    }
}

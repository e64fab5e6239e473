/*
 * Runs the mod. On load it binds every setting, loads quips, loot and death memory, attaches the
 * delivery, sound, scene and network components, and applies the Harmony patches. When the OnDeath
 * prefix reports a local death, OnLocalPlayerDied classifies it, bumps that character's tally,
 * asks the quip picker whether to speak, and hands any line to the Courier to wait out the
 * respawn. BindConfig then puts the settings in menu order through Tidy and, once, carries over
 * values still sitting under old section names. The hat-fitting sliders and the Saved Fits text
 * are kept in step by SettingChanged handlers, with a flag that stops slider loading from writing
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FulingHeckler
{
    /// <summary>
    /// Guid is also the Harmony id and is handed to the synced-settings object, so it names the mod
    /// in both of those places too.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "author.valheim.fulingheckler";
        public const string Name = "Fuling Heckler";
        public const string Version = "1.0.0";

        /// <summary>
        /// Both are set first thing in Awake. The OnDeath prefix does nothing while Instance is
        /// null, and Tidy reads Instance.Config, so they must exist before BindConfig runs.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // General
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read fresh into PickerSettings at every death, so a change applies from the next death
        /// on.
        /// </summary>
        internal static ConfigEntry<float> ChanceToComment;
        internal static ConfigEntry<bool> AlwaysCommentOnFirst;
        internal static ConfigEntry<float> CooldownSeconds;
        /// <summary>
        /// Read by Delivery.Deliver. Always, or SpecialOnly with a special decision, sends the
        /// actor; anything else, or a failed spawn, falls back to a text message.
        /// </summary>
        internal static ConfigEntry<DeliveryMode> DeliveryModeSetting;
        internal static ConfigEntry<float> BubbleSeconds;
        /// <summary>
        /// Used by Delivery.ShowLine. Off logs the line and shows nothing; Chat writes it into the
        /// chat window; Center and TopLeft use the HUD message areas.
        /// </summary>
        internal static ConfigEntry<TextPosition> TextPos;
        /// <summary>
        /// Delivery counts this from the first frame the respawned player is alive and not
        /// teleporting, and restarts the count whenever that stops being true.
        /// </summary>
        internal static ConfigEntry<float> DeliveryDelaySeconds;
        /// <summary>
        /// Kept as raw comma-separated text and parsed by PickerSettings.ParseMilestones at each
        /// death.
        /// </summary>
        internal static ConfigEntry<string> Milestones;

        // Look & personality
        internal static ConfigEntry<string> FulingType;
        internal static ConfigEntry<string> FulingName;
        internal static ConfigEntry<float> SayNameChance;
        internal static ConfigEntry<bool> ShareLook;
        internal static ConfigEntry<bool> EchoTest;
        internal static ConfigEntry<float> HelmetChance;
        internal static ConfigEntry<string> Helmets;
        internal static ConfigEntry<string> HelmetTestList;
        internal static ConfigEntry<string> OutfitItems;
        internal static ConfigEntry<float> OutfitPieceChance;
        /// <summary>
        /// Never survives a restart on: BindConfig switches it off after hooking its handler.
        /// </summary>
        internal static ConfigEntry<bool> FittingMode;
        internal static ConfigEntry<string> FitHelmet;
        internal static ConfigEntry<float> FitUp;
        internal static ConfigEntry<float> FitForward;
        internal static ConfigEntry<float> FitSide;
        internal static ConfigEntry<float> FitTilt;
        internal static ConfigEntry<float> FitTurn;
        internal static ConfigEntry<float> FitSize;
        /// <summary>
        /// The player's own fits. SavedFits lays them over BuiltInFitsText, and every slider change
        /// in fitting mode rewrites this text in full.
        /// </summary>
        internal static ConfigEntry<string> SavedFitsText;
        internal static ConfigEntry<bool> SoundsEnabled;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> Recolor;
        internal static ConfigEntry<float> SkinHue;
        internal static ConfigEntry<float> SkinSaturation;
        internal static ConfigEntry<float> SkinBrightness;
        internal static ConfigEntry<float> TorchAtNightChance;
        internal static ConfigEntry<string> TorchItem;
        internal static ConfigEntry<float> HeldItemSize;
        internal static ConfigEntry<bool> TorchPose;

        // Scenes
        internal static ConfigEntry<bool> RandomScenes;
        internal static ConfigEntry<bool> LurkerEnabled;
        internal static ConfigEntry<bool> RedLightEnabled;
        internal static ConfigEntry<bool> TombstoneDancer;
        internal static ConfigEntry<float> SceneMinutesMin;
        internal static ConfigEntry<float> SceneMinutesMax;
        internal static ConfigEntry<float> TombstoneChance;
        internal static ConfigEntry<float> LurkerPatience;
        internal static ConfigEntry<float> CreepSpeed;
        internal static ConfigEntry<float> TombstoneCatchDistance;
        internal static ConfigEntry<float> LurkerDistanceMin;
        internal static ConfigEntry<float> LurkerDistanceMax;
        internal static ConfigEntry<float> RedLightWatchAngle;
        internal static ConfigEntry<float> BooDistance;
        internal static ConfigEntry<float> LurkerNoticeDistance;
        internal static ConfigEntry<string> TombstoneDances;
        internal static ConfigEntry<bool> CopycatEnabled;
        internal static ConfigEntry<bool> CampfireEnabled;
        internal static ConfigEntry<bool> ThiefEnabled;
        internal static ConfigEntry<float> CopycatDuration;
        internal static ConfigEntry<float> CampfireChance;
        internal static ConfigEntry<float> CampfireCatchDistance;
        internal static ConfigEntry<float> ThiefCoinSpacing;
        internal static ConfigEntry<int> ThiefMinCoins;
        internal static ConfigEntry<int> ThiefAmount;
        internal static ConfigEntry<int> ThiefFee;
        internal static ConfigEntry<string> CampfirePoses;
        internal static ConfigEntry<string> ThiefGrabAnimation;
        internal static ConfigEntry<float> SeatUp;
        internal static ConfigEntry<float> SeatForward;
        internal static ConfigEntry<bool> GifterEnabled;
        internal static ConfigEntry<bool> SignGifts;
        internal static ConfigEntry<int> GiftsMin;
        internal static ConfigEntry<int> GiftsMax;
        internal static ConfigEntry<int> GifterFreeSlots;
        /// <summary>
        /// Filled by ReloadQuips at load, on each language change and from the Reload Quips button.
        /// </summary>
        internal static QuipBook Quips;
        /// <summary>
        /// Entries come only through UseLoot, the callback given to Synced for the "Loot" text. A
        /// server's table can therefore replace the local one.
        /// </summary>
        internal static LootTable Loot;
        /// <summary>
        /// The local loot file's text. Synced reads it through the getter registered in Awake.
        /// </summary>
        internal static string LootText;
        /// <summary>
        /// Created in Awake before BindConfig, because the synced settings are wrapped by its Add
        /// while they are bound. Update ticks it every frame.
        /// </summary>
        internal static HeaveHo.Shared.ServerSettings Synced;
        /// <summary>
        /// An event can only be invoked inside its own class, so RaiseEmote is how outside code
        /// passes a player emote name to listeners.
        /// </summary>
        internal static event Action<string> PlayerEmoted;
        internal static void RaiseEmote(string emote) { PlayerEmoted?.Invoke(emote); }
        internal static string LootFilePath =>
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "FulingHeckler.loot.txt");
        /// <summary>
        /// Tallies are kept per character name: OnLocalPlayerDied increments by name and Reset
        /// Memory wipes by name.
        /// </summary>
        internal static DeathMemory Memory;
        /// <summary>
        /// The Delivery component on the plugin's object. It holds a single pending decision, so a
        /// second queued line before the first is shown replaces it.
        /// </summary>
        internal static Delivery Courier;
        internal static ConfigEntry<float> PoofSize;
        internal static ConfigEntry<bool> PoofSound;
        internal static ConfigEntry<bool> PoofEnabled;
        internal static ConfigEntry<float> ExitRunDistance;
        internal static ConfigEntry<float> StopDistanceMin;
        internal static ConfigEntry<float> StopDistanceMax;
        internal static ConfigEntry<float> PersonalSpace;
        internal static ConfigEntry<string> ArrivalEffects;
        internal static ConfigEntry<string> ExitEffects;
        internal static ConfigEntry<string> TorchRunAnimation;
        internal static ConfigEntry<string> TorchIdleAnimation;
        internal static ConfigEntry<bool> HopOnArrival;
        internal static ConfigEntry<float> TauntChance;
        internal static ConfigEntry<float> PlayDeadChance;
        internal static ConfigEntry<bool> PlayDeadOnMilestones;
        internal static ConfigEntry<string> DeathImpressions;
        internal static ConfigEntry<bool> UsePlayerEmotes;
        internal static ConfigEntry<float> EmoteShare;
        internal static ConfigEntry<string> Emotes;

        /// <summary>
        /// Grows by one on every press and is used modulo the list length. It wraps round and stays
        /// in range even after the list is edited shorter.
        /// </summary>
        private int _emoteTestIndex;
        private Harmony _harmony;
        /// <summary>
        /// True only while LoadSlidersFor writes the six sliders, so OnSliderChanged ignores the
        /// events those writes raise.
        /// </summary>
        private bool _loadingSliders;
        /// <summary>
        /// Shared by the comment decision and the test line picks. Placeholder names use NameRng
        /// instead.
        /// </summary>
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Measured in realtimeSinceStartup seconds. Starting at -9999 makes the first gap passed
        /// to the picker about 10,000 s, more than the 900 s cap on Cooldown Seconds.
        /// </summary>
        private float _lastCommentTime = -9999f;

        // Deaths
        internal static ConfigEntry<bool> EvEnvironment;
        internal static ConfigEntry<bool> EvFalling;
        internal static ConfigEntry<bool> EvTrees;
        internal static ConfigEntry<bool> EvCreatures;
        internal static ConfigEntry<bool> EvFriendlyFire;
        internal static ConfigEntry<bool> EvOther;
        /// <summary>
        /// Bound late in BindConfig; DebugLog checks for null so an earlier call does not throw.
        /// </summary>
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Death tallies live in their own folder under the BepInEx config path, next to the quips
        /// and loot files.
        /// </summary>
        internal static string MemoryFolder =>
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "FulingHeckler_memory");
        internal static string QuipFilePath =>
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "FulingHeckler.quips.txt");

        /// <summary>
        /// The fits the mod ships, in FitBook's "name: six numbers | ..." form. It is the default
        /// for Saved Fits, and SavedFits always parses it underneath the player's text.
        /// </summary>
        internal const string BuiltInFitsText =
            "default: 0.082, 0.065, 0.014, -2.596, 180, 0.97 | " +
            "HelmetFishingHat: 0.039, 0.065, 0.014, -2.596, 180, 1.192 | " +
            "HelmetIron: 0, 0, 0, 0, 180, 2.323 | " +
            "HelmetLeather: 0.061, 0.065, -0.017, -33.75, 180, 1.444 | " +
            "HelmetMidsummerCrown: 0.048, 0.056, -0.012, -28.558, 0, 0.838 | " +
            "HelmetPointyHat: 0.074, 0.039, 0, -53.221, 180, 1 | " +
            "HelmetYule: 0.104, 0.073, 0, 0, 180, 1";

        /// <summary>
        /// The order matters. Logging and Synced come before binding, translations before quips,
        /// and the Harmony instance before PatchEmotes and Net.Patch, which both use it.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Takes the config file so the entries passed to Synced.Add later can be kept in step
            // with a server.
            Synced = new HeaveHo.Shared.ServerSettings(Guid, Config, Logger);
            BindConfig();
            // Loaded before ReloadQuips, which asks the translations for placeholder words.
            Melvorio.Shared.Translations.Load(this);

            Quips = new QuipBook();
            ReloadQuips();
            // Quips and placeholder words follow the game's language, so they are re-read on every
            // switch. OnDestroy unsubscribes.
            Localization.OnLanguageChange += ReloadQuips;
            Loot = new LootTable();
            ReloadLoot();
            // Registers the loot text under the key "Loot", with a getter for the local text and
            // UseLoot to apply whichever text ends up in force.
            Synced.AddText("Loot",
                () => LootText,
                UseLoot);

            Memory = new DeathMemory(MemoryFolder);
            Scenes.FindLoadedFires();
            // Delivery polls every frame for the respawned player before showing a queued line.
            Courier = gameObject.AddComponent<Delivery>();
            gameObject.AddComponent<Sounds>();
            gameObject.AddComponent<Scenes>();

            // PatchAll applies the attribute-marked patches in this assembly, the Player.OnDeath
            // prefix among them.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // Emotes are patched by hand instead, so a missing StartEmote only turns off copying
            // and does not stop loading.
            PatchEmotes();
            gameObject.AddComponent<Net>();
            Net.Patch(_harmony);
            // If the game's RPC router already exists, a game is already under way, so Net's start
            // step runs now.
            if (ZRoutedRpc.instance != null) Net.OnGameStart();
            Commands.Register();
            Log.LogInfo($"{Name} {Version} loaded. A Fuling is watching.");
        }

        /// <summary>
        /// Null-conditional, in case a frame runs with Synced not set.
        /// </summary>
        private void Update() => Synced?.Update();

        /// <summary>
        /// Tears down in roughly the reverse order of Awake: actors first, then network and
        /// commands, then components, events, sync and patches.
        /// </summary>
        private void OnDestroy()
        {
            FulingActor.RemoveAll();
            Net.Unregister();
            Commands.Unregister();
            // Each of these can be null if its component never started, so nulls are skipped
            // rather than passed to Destroy.
            foreach (var c in new MonoBehaviour[] { Courier, Sounds.Instance, Scenes.Instance, Net.Instance })
            {
                if (c != null) Destroy(c);
            }
            Localization.OnLanguageChange -= ReloadQuips;
            Melvorio.Shared.Translations.Unload();
            Synced?.Dispose();
            _harmony?.UnpatchSelf();
            // Fires is a static list, so it is cleared here or it would outlive this plugin
            // instance.
            Scenes.Fires.Clear();
        }

        // Watch the player's own emotes, so he can copy them.
        private void PatchEmotes()
        {
            try
            {
                // Looked up by name at runtime. A null result means the game has no such method,
                // and is handled below.
                var start = AccessTools.Method(typeof(Player), "StartEmote");
                if (start == null)
                {
                    Log.LogWarning("Copycat: couldn't find the game's emote function, so he can't copy you.");
                    return;
                }
                // A postfix, so the hook sees only emotes the game's own StartEmote has already
                // run.
                _harmony.Patch(start,
                    postfix: new HarmonyMethod(typeof(EmoteHook), nameof(EmoteHook.Postfix)));
            }
            catch (Exception e)
            {
                Log.LogWarning($"Copycat: couldn't hook emotes ({e.Message}), so he can't copy you.");
            }
        }

        /// <summary>
        /// The order numbers passed to Desc here are only provisional: Tidy overwrites Order and
        /// IsAdvanced for every setting named in Layout.
        /// </summary>
        private void BindConfig()
        {
            // Section names carry a numeric prefix so they sort in that order in the menu.
            Enabled = Config.Bind("1 - General", "Enabled", true, Desc("Turn the Fuling on or off.", 1000));
            ChanceToComment = Config.Bind("1 - General", "Chance To Comment", 0.6f, Desc(
                "Chance (0-1) that the Fuling comments on a repeat death. Lower = rarer, more surprising.", 980, new AcceptableValueRange<float>(0f, 1f)));
            AlwaysCommentOnFirst = Config.Bind("1 - General", "Always Comment On First Time", true, Desc(
                "The first time you die a new way, he always shows up (ignores chance and cooldown).", 970));
            CooldownSeconds = Config.Bind("1 - General", "Cooldown Seconds", 90f, Desc(
                "Minimum seconds between visits. First-time deaths and milestones ignore this.", 960, new AcceptableValueRange<float>(0, 900)));
            DeliveryModeSetting = Config.Bind("1 - General", "Delivery", DeliveryMode.SpecialOnly, Desc(
                "When he shows up in person instead of a text message.\nSpecialOnly: first-time deaths and milestones; repeats are a text message.\nAlways: every comment.\nTextOnly: never, text messages only.", 990));
            BubbleSeconds = Config.Bind("1 - General", "Bubble Seconds", 8f, Desc(
                "How long his speech bubble stays up before he runs off.", 930, new AcceptableValueRange<float>(4f, 30f)));
            TextPos = Config.Bind("1 - General", "Text Position", TextPosition.Chat, Desc(
                "Where his line goes when he doesn't come in person (see 'Delivery'). Chat: in the chat window, as if he'd typed it. TopLeft: the small messages corner. Center: big, mid-screen. Off: no message at all.", 920));
            DeliveryDelaySeconds = Config.Bind("1 - General", "Delay After Respawn", 7f, Desc(
                "Seconds after you respawn before he shows up.", 950, new AcceptableValueRange<float>(0f, 30f)));
            // Passed advanced = true, so the menu hides it unless advanced settings are shown.
            Milestones = Config.Bind("1 - General", "Milestones", "5,10,25,50,100", Desc(
                "Death counts (per death type) where he always shows up to celebrate. Comma separated.", 940, null, true));

            // AcceptableValueList limits the menu to these four body names.
            FulingType = Config.Bind("3 - Look", "Fuling Type", "Goblin", Desc(
                "Which goblin body to borrow.", 980, new AcceptableValueList<string>("Goblin", "GoblinShaman", "GoblinBrute", "GoblinArcher")));
            FulingName = Config.Bind("3 - Look", "Fuling Name", "Rocko", Desc(
                "Name shown on his speech bubble. Give him a name, he'd like that.", 1000));
            SayNameChance = Config.Bind("3 - Look", "Say His Name Chance", 0.5f, Desc(
                "When a line has {me} in it, the chance (0-1) he says his own name instead of just 'Fuling'. 0 = always 'Fuling', 1 = always his name. Only matters if you've renamed him.", 990, new AcceptableValueRange<float>(0f, 1f)));
            // Bound under "1 - General". A value saved under its old section is brought over by
            // CarryOverMovedSettings.
            ShareLook = Config.Bind("1 - General", "Share Goblin On My Server", true, Desc(
                "Only matters on a server (or when you host). Players who join with the mod get YOUR goblin (name, body, colour, hats, outfit, torch) and see each other's goblin visits: his heckles and scenes show up for everyone nearby, and anyone can spot or catch him. Their own look settings come back on other worlds. Off = everyone keeps their own goblin, and visits stay private.", 1000));
            PoofEnabled = Config.Bind("8 - Smoke & Sounds", "Smoke Puff", true, Desc(
                "He appears and vanishes in a puff of smoke (borrowed from the game's own effects).", 1000));
            ExitRunDistance = Config.Bind("5 - Visits", "Run Before Vanishing", 15f, Desc(
                "How far (metres) he runs off before he vanishes in smoke. Keep it short so you see the puff.", 900, new AcceptableValueRange<float>(2f, 25f)));
            PoofSound = Config.Bind("8 - Smoke & Sounds", "Smoke Puff Sound", true, Desc(
                "Play the effect's own sound, if it has one.", 980));
            ArrivalEffects = Config.Bind("8 - Smoke & Sounds", "Arrival Effects",
                "vfx_bush_leaf_puff, vfx_lootspawn, vfx_DraugrSpawn, fx_seeker_spawn", Desc(
                "Game effects played when he appears. List several (comma separated) and they all play at once, layered. The log line 'Effects you could use' lists real names, e.g. vfx_bush_leaf_puff, vfx_ghost_death, vfx_spawn_large.", 970));
            ExitEffects = Config.Bind("8 - Smoke & Sounds", "Exit Effects",
                "vfx_bush_leaf_puff, vfx_lootspawn, vfx_DraugrSpawn, fx_seeker_spawn", Desc(
                "Game effects played when he vanishes. Same rules as 'Arrival Effects'.", 960));
            PoofSize = Config.Bind("8 - Smoke & Sounds", "Smoke Puff Size", 1f, Desc(
                "Size multiplier for the puff.", 990, new AcceptableValueRange<float>(0.2f, 3f), true));

            StopDistanceMin = Config.Bind("5 - Visits", "Stop Distance Min", 5f, Desc(
                "Closest he stops to talk to you, in metres. Each visit picks a spot between min and max.", 1000, new AcceptableValueRange<float>(2f, 15f)));
            StopDistanceMax = Config.Bind("5 - Visits", "Stop Distance Max", 8f, Desc(
                "Furthest he stops to talk to you, in metres.", 990, new AcceptableValueRange<float>(2f, 15f)));
            PersonalSpace = Config.Bind("5 - Visits", "Personal Space", 2.5f, Desc(
                "Walk closer than this (metres) while he's talking and he cuts himself off with a 'Gotta go!' and runs. 0 = never.", 980, new AcceptableValueRange<float>(0f, 6f)));
            HelmetChance = Config.Bind("3 - Look", "Helmet Chance", 1f, Desc(
                "Chance (0-1) he turns up wearing something on his head.", 930, new AcceptableValueRange<float>(0f, 1f)));
            // A comma-separated list, parsed elsewhere with NameList.Parse, as the Test Outfit
            // button does.
            Helmets = Config.Bind("3 - Look", "Helmet Items", "HelmetFishingHat", Desc(
                "Comma-separated item names he picks from for his head. The log line 'Goblin can carry:' lists the Fuling's own gear. Gear made for Fulings fits; player gear is made for a different skeleton and will probably look broken.", 920));
            HelmetTestList = Config.Bind("4 - Hat Fitting", "Helmet Test List",
                "GoblinHelmet, HelmetMidsummerCrown, HelmetYule, HelmetPointyHat, HelmetFishingHat, HelmetLeather, HelmetTrollLeather, HelmetBronze, HelmetIron, HelmetDrake, HelmetPadded, HelmetFenring, HelmetRoot, HelmetDverger, HelmetOdin, HelmetMage", Desc(
                "Helmets listed in the Hat Fitting dropdown. Restart the game after changing this.", 890, null, true));
            OutfitPieceChance = Config.Bind("3 - Look", "Outfit Piece Chance", 1f, Desc(
                "Chance (0-1), per piece, that he wears each item in 'Outfit Items'. 0 = always naked (apart from the helmet).", 910, new AcceptableValueRange<float>(0f, 1f)));
            OutfitItems = Config.Bind("3 - Look", "Outfit Items", "GoblinLegband", Desc(
                "Goblin armour pieces he might wear. Fuling gear fits his body; player armour won't.", 900));
            TorchAtNightChance = Config.Bind("3 - Look", "Torch At Night Chance", 0.5f, Desc(
                "Chance (0-1) he carries a torch when it's night.", 890, new AcceptableValueRange<float>(0f, 1f)));
            TorchItem = Config.Bind("3 - Look", "Torch Item", "GoblinTorch", Desc(
                "What he carries at night. Fuling items fit his hand best: 'GoblinTorch', 'GoblinClub', 'GoblinSpear', 'GoblinSword'.", 880, null, true));
            HeldItemSize = Config.Bind("3 - Look", "Held Item Size", 1f, Desc(
                "Size multiplier for what he holds (the torch). 1 = the item's real size.", 870, new AcceptableValueRange<float>(0.1f, 3f), true));
            TorchPose = Config.Bind("3 - Look", "Torch Pose", true, Desc(
                "When he carries a torch, he uses the player's torch-carrying run and idle so he holds it up properly.", 860));
            TorchRunAnimation = Config.Bind("3 - Look", "Torch Run Animation", "Run New Torch Right", Desc(
                "Player animation used for running with the torch. Names are in the 'Player animations' log line.", 850, null, true));
            TorchIdleAnimation = Config.Bind("3 - Look", "Torch Idle Animation", "Standing Torch Idle right", Desc(
                "Player animation used for standing with the torch.", 840, null, true));

            HopOnArrival = Config.Bind("5 - Visits", "Hop On Arrival", false, Desc(
                "He does a little jump when he reaches you.", 970));
            TauntChance = Config.Bind("5 - Visits", "Taunt Chance", 1f, Desc(
                "Chance (0-1) of a mock swing, stagger or throw after his line.", 960, new AcceptableValueRange<float>(0f, 1f)));
            PlayDeadChance = Config.Bind("5 - Visits", "Play Dead Chance", 0.12f, Desc(
                "Chance (0-1) he acts out your death: an impression of how you died (see 'Death Impressions'), or he flops over and gets back up.", 920, new AcceptableValueRange<float>(0f, 1f)));
            // A "|"-separated list of "kind: animation, animation" entries, the same shape the
            // description gives players.
            DeathImpressions = Config.Bind("5 - Visits", "Death Impressions",
                "fall: hard landing, slipping on ice | drowning: swimming, treading water | burning: despair, cry | lava: despair, cry | incinerator: shrug, despair | freezing: cower, despair | poison: dying backwards, despair | smoke: cower, dying backwards | tree: slipping on ice, dying backwards | stalactite: hard landing, cower | self: shrug, despair | friend: point, nonono | boss: kneeldeath, cower | enemy: dying backwards, kneeldeath, cower | generic: dying backwards, kneeldeath", Desc(
                "How he acts out each kind of death: 'kind: animation, animation | ...'. Kinds are the same as the quips file's events (enemy:troll, boss, enemy, fall, drowning, burning, tree, friend, self... generic). The most specific match wins. Leave a kind out and he falls back to the next one, ending at 'generic'.", 915, null, true));
            PlayDeadOnMilestones = Config.Bind("5 - Visits", "Play Dead On Milestones", true, Desc(
                "Always act out your death on milestone deaths.", 910));

            UsePlayerEmotes = Config.Bind("5 - Visits", "Use Player Emotes", true, Desc(
                "He can perform the player's emotes (laugh, point...) as taunts.", 950));
            EmoteShare = Config.Bind("5 - Visits", "Emote Share", 1f, Desc(
                "When he taunts, chance (0-1) it's a player emote rather than one of his own moves (swing, stagger, throw).", 940, new AcceptableValueRange<float>(0f, 1f)));
            Emotes = Config.Bind("5 - Visits", "Emote Names", "laugh, point, cheer, flex, thumbsup, headbang, challenge, blowkiss, bow, shrug, nonono, lisa dance, toast, love you, kickstep, comehere", Desc(
                "Which player animations he taunts with (picked at random). These are animation names, not emote commands: some emotes (like /vibe or /relax) use animations with different names. Any part of a name works. The log line 'Player animations' lists every name; 'Test next emote' (9 - Tools) tries them one by one.", 930));

            EvEnvironment = Config.Bind("2 - Deaths", "Environment", true, Desc(
                "Drowning, burning, freezing, poison, smoke, the edge of the world, and other things nature does to you.", 910));
            EvFalling = Config.Bind("2 - Deaths", "Falling", true, Desc("Fall damage deaths.", 900));
            EvTrees = Config.Bind("2 - Deaths", "Trees", true, Desc("Death by your own lumberjacking.", 890));
            EvCreatures = Config.Bind("2 - Deaths", "Creatures", true, Desc("Killed by creatures, from deer to bosses.", 880));
            EvFriendlyFire = Config.Bind("2 - Deaths", "Friendly Fire", true, Desc("Killed by another player (or yourself).", 870));
            EvOther = Config.Bind("2 - Deaths", "Other", true, Desc(
                "Carts, boats, collapsing buildings, and anything unrecognised.", 860));

            // Button settings store an empty string. The key only gives the menu a row to draw the
            // button in, and clicking it runs the action.
            Config.Bind("9 - Tools", "Reload Quips", "", Button(
                "Re-read the quips file after editing it. No restart needed.", 930, "Reload quips file",
                () => { ReloadQuips(); ShowToolFeedback($"Loaded {Quips.Count} quips."); }));
            // Summon Fuling, Test Torch and Emote Test all go through TestSummon, differing only
            // in the emote-test flag and the forced torch.
            Config.Bind("9 - Tools", "Test Fuling", "", Button(
                "Make the Fuling run over and heckle you right now.", 1000, "Summon Fuling",
                () => TestSummon(false, null)));
            Config.Bind("9 - Tools", "Test Torch", "", Button(
                "Summon him carrying his torch, day or night.", 990, "Summon Fuling with torch",
                () => TestSummon(false, true)));
            Config.Bind("9 - Tools", "Emote Test", "", Button(
                "Experiment: can he play the player's emotes? He tries the player's wave. Results go in the log.", 960, "Run emote test",
                () => TestSummon(true, null)));
            Config.Bind("9 - Tools", "Test Next Emote", "", Button(
                "Summons him and performs the next name from 'Emote Names', in order, with no dice. The log says which one.", 970, "Test next emote",
                TestNextEmote));
            Config.Bind("9 - Tools", "Test Poof", "", Button(
                "Plays the 'Arrival Effects' a few metres in front of you, to preview them.", 950, "Test arrival puff",
                () => TestPuff(ArrivalEffects.Value)));
            Config.Bind("9 - Tools", "Test Exit Poof", "", Button(
                "Plays the 'Exit Effects' a few metres in front of you, to preview them.", 940, "Test exit puff",
                () => TestPuff(ExitEffects.Value)));
            Config.Bind("9 - Tools", "Test Outfit", "", Button(
                "Summon him wearing every outfit piece, a helmet and a torch.", 980, "Summon in full outfit",
                () => { var p = Player.m_localPlayer; if (p == null) { ShowToolFeedback("Load into a world first."); return; }
                    var hats = NameList.Parse(Helmets.Value);
                    // Positional arguments: special, not a milestone, no emote test, torch forced
                    // on, a test (so he always spawns), no forced emote, the first Helmet Items
                    // entry or none, full outfit forced, not fitting, and no death chain.
                    Courier.Deliver(p, "Fuling dressed up! Fuling fancy!", true, false, false, true, true, null, hats.Count > 0 ? hats[0] : null, true, false, null); }));
            Config.Bind("9 - Tools", "Reset Memory", "", Button(
                "Wipe the Fuling's death tallies for your current character. Every death becomes a first again.", 920, "Make Fuling forget",
                () => { var p = Player.m_localPlayer; if (p == null) { ShowToolFeedback("Load into a world first."); return; }
                    // Resets by character name, the same key OnLocalPlayerDied uses to increment.
                    Memory.Reset(p.GetPlayerName()); ShowToolFeedback("The Fuling has forgotten everything. He looks confused."); }, true));

            DebugLogging = Config.Bind("9 - Tools", "Debug Logging", false, Desc(
                "Log every death classification and dice roll to the BepInEx console.", 910, null, true));
            EchoTest = Config.Bind("9 - Tools", "Echo Test", false, Desc(
                "For testing server sharing alone. On a server that has the mod, the server sends your own goblin's messages back to you, so a second copy marked '(echo)' appears beside him, doing exactly what your friends would see. Looking at or walking up to the echo copy counts as a friend spotting him. While it's on, real friends DON'T see your goblin. Turn off when done.", 990, null, true));

            FittingMode = Config.Bind("4 - Hat Fitting", "Fitting Mode", false, Desc(
                "Tick to have him walk up and stand still in front of you. Untick when you're done and he runs off.", 1000));
            // The Helmet list is fixed when it is bound, so edits to Helmet Test List only show
            // after a restart. An empty list falls back to GoblinHelmet so the list is never
            // empty.
            var helmetOptions = NameList.Parse(HelmetTestList.Value);
            if (helmetOptions.Count == 0) helmetOptions.Add("GoblinHelmet");
            // Defaults to the fishing hat when listed, else the first option. Distinct keeps
            // duplicates out of the dropdown.
            FitHelmet = Config.Bind("4 - Hat Fitting", "Helmet",
                helmetOptions.Contains("HelmetFishingHat") ? "HelmetFishingHat" : helmetOptions[0],
                Desc(
                "The helmet he's wearing while you fit it. Pick one and he puts it on. (List comes from 'Helmet Test List'; restart to refresh it.)",
                990, new AcceptableValueList<string>(helmetOptions.Distinct().ToArray())));
            // Six sliders for the fit of the helmet in FitHelmet. In fitting mode each change is
            // written to Saved Fits by OnSliderChanged.
            FitUp = Config.Bind("4 - Hat Fitting", "Up", 0f, Desc(
                "Move the helmet up (+) or down (-), in metres. Saves automatically.", 980, new AcceptableValueRange<float>(-0.6f, 0.6f)));
            FitForward = Config.Bind("4 - Hat Fitting", "Forward", 0f, Desc(
                "Move it forward (+) or back (-). Saves automatically.", 970, new AcceptableValueRange<float>(-0.6f, 0.6f)));
            FitSide = Config.Bind("4 - Hat Fitting", "Side", 0f, Desc(
                "Move it to his left (-) or right (+). Saves automatically.", 960, new AcceptableValueRange<float>(-0.4f, 0.4f)));
            FitTilt = Config.Bind("4 - Hat Fitting", "Tilt", 0f, Desc(
                "Tip it forward or back, in degrees. Saves automatically.", 950, new AcceptableValueRange<float>(-180f, 180f)));
            FitTurn = Config.Bind("4 - Hat Fitting", "Turn", 0f, Desc(
                "Turn it left or right, in degrees. Saves automatically.", 940, new AcceptableValueRange<float>(-180f, 180f)));
            FitSize = Config.Bind("4 - Hat Fitting", "Size", 1f, Desc(
                "Make it bigger or smaller. Saves automatically.", 930, new AcceptableValueRange<float>(0.2f, 3f)));
            // SaveFit writes the sliders as the "default" fit, which For uses for any helmet with
            // no fit of its own.
            Config.Bind("4 - Hat Fitting", "Use For All", "", Button(
                "Copy this helmet's fit to every helmet that hasn't been fitted yet. Most player helmets are off by the same amount, so fit one, then press this.", 920, "Use this fit for all other helmets",
                () => SaveFit(asDefault: true)));
            Config.Bind("4 - Hat Fitting", "Reset This", "", Button(
                "Forget this helmet's own fit, so it goes back to the shared one.", 910, "Reset this helmet",
                ClearFit));
            // Defaults to the built-in fits. Because SavedFits always layers this over them,
            // emptying it still leaves the shipped fits in force.
            SavedFitsText = Config.Bind("4 - Hat Fitting", "Saved Fits", BuiltInFitsText, Desc(
                "Saved helmet fits: 'name: up, forward, side, tilt, turn, size | ...'. Written automatically; can be shared with friends. The mod's own fits (fishing hat etc.) always sit underneath, so emptying this brings them back.", 900, null, true));
            SoundsEnabled = Config.Bind("8 - Smoke & Sounds", "His Voice", true, Desc(
                "Play his voice: the recordings in his sounds folder (arrive, taunt, poof, flee...). It comes with the mod's own; change them there.", 950));
            SoundVolume = Config.Bind("8 - Smoke & Sounds", "Voice Volume", 1f, Desc(
                "Volume of his voice (on top of the game's own volume).", 940, new AcceptableValueRange<float>(0f, 2f)));
            Config.Bind("8 - Smoke & Sounds", "Open Sounds Folder", "", Button(
                "Opens the sounds folder. Its README.txt lists every folder (arrive, taunt, poof, flee, dance, spotted, boo...).", 930, "Open sounds folder", () =>
                {
                    // The folder is created first so there is always something to open.
                    // Backslashes become forward slashes to form a file URL.
                    System.IO.Directory.CreateDirectory(Sounds.Folder);
                    Application.OpenURL("file:///" + Sounds.Folder.Replace('\\', '/'));
                }));
            Config.Bind("8 - Smoke & Sounds", "Reload Sounds", "", Button(
                "Re-read the sounds folder after adding or changing recordings. No restart needed.", 920, "Reload sounds",
                () => { Sounds.Instance?.Reload(); ShowToolFeedback($"Reloading sounds... (the log lists how many loaded)"); }));
            // Recolour and the three skin sliders are among the LookSettings shown to other
            // players when the look is shared.
            Recolor = Config.Bind("3 - Look", "Recolour", true, Desc(
                "Change his skin colour. Tick 'Fitting Mode' in 4 - Hat Fitting to have him stand still while you adjust.", 970));
            SkinHue = Config.Bind("3 - Look", "Hue", 0.364f, Desc(
                "Shift his colour around the colour wheel.", 960, new AcceptableValueRange<float>(-0.5f, 0.5f)));
            SkinSaturation = Config.Bind("3 - Look", "Saturation", -0.158f, Desc(
                "More colourful (+) or greyer (-).", 950, new AcceptableValueRange<float>(-1f, 1f)));
            SkinBrightness = Config.Bind("3 - Look", "Brightness", 0f, Desc(
                "Lighter (+) or darker (-).", 940, new AcceptableValueRange<float>(-1f, 1f)));

            RandomScenes = Config.Bind("6 - Scenes", "Random Scenes", true, Desc(
                "Every so often he turns up uninvited (Lurker, Red Light Green Light). Never during fights, on boats, in water or dungeons.", 1000));
            SceneMinutesMin = Config.Bind("6 - Scenes", "Minutes Between (Min)", 20f, Desc(
                "Shortest wait between random scenes, in minutes of play.", 990, new AcceptableValueRange<float>(1f, 180f)));
            SceneMinutesMax = Config.Bind("6 - Scenes", "Minutes Between (Max)", 40f, Desc(
                "Longest wait between random scenes, in minutes of play.", 980, new AcceptableValueRange<float>(1f, 180f)));

            LurkerEnabled = Config.Bind("6 - Scenes", "Lurker", true, Desc(
                "He stares at you from off to the side. Look right at him and he flinches and bolts.", 970));
            LurkerDistanceMin = Config.Bind("6 - Scenes", "Lurker Distance (Min)", 22f, Desc(
                "Closest the Lurker appears, in metres.", 960, new AcceptableValueRange<float>(5f, 60f)));
            LurkerDistanceMax = Config.Bind("6 - Scenes", "Lurker Distance (Max)", 30f, Desc(
                "Furthest the Lurker appears, in metres.", 950, new AcceptableValueRange<float>(5f, 60f)));
            LurkerNoticeDistance = Config.Bind("6 - Scenes", "Lurker Notice Distance", 25f, Desc(
                "You only 'spot' the Lurker within this many metres, looking right at him with nothing in the way. Lower it if he bolts before you could really see him. (Walking within 7 m always spooks him.)", 940, new AcceptableValueRange<float>(8f, 60f)));
            RedLightEnabled = Config.Bind("6 - Scenes", "Red Light Green Light", true, Desc(
                "He creeps up behind you, freezing mid-pose whenever you look. If he reaches you: BOO.", 910));
            TombstoneDancer = Config.Bind("6 - Scenes", "Tombstone Dancer", true, Desc(
                "When you head back to where you died, he might be dancing on your grave.", 830));
            TombstoneChance = Config.Bind("6 - Scenes", "Tombstone Dancer Chance", 0.6f, Desc(
                "Chance (0-1) he's there when you go back for your things.", 820, new AcceptableValueRange<float>(0f, 1f)));
            LurkerPatience = Config.Bind("6 - Scenes", "Lurker Patience", 45f, Desc(
                "Seconds the Lurker waits to be noticed before he gets bored and leaves.", 930, new AcceptableValueRange<float>(10f, 180f), true));
            BooDistance = Config.Bind("6 - Scenes", "BOO Distance", 2.5f, Desc(
                "In Red Light Green Light, how close (metres) he gets before he's ready to BOO you.", 900, new AcceptableValueRange<float>(1.5f, 10f)));
            RedLightWatchAngle = Config.Bind("6 - Scenes", "Red Light Watch Angle", 60f, Desc(
                "In Red Light Green Light, he counts as 'watched' (and freezes) when he's within this many degrees of where your character faces. Smaller = you have to face him more directly.", 890, new AcceptableValueRange<float>(20f, 90f), true));
            CreepSpeed = Config.Bind("6 - Scenes", "Creep Speed", 5f, Desc(
                "How fast he moves in Red Light Green Light (metres per second).", 880, new AcceptableValueRange<float>(1f, 10f), true));
            TombstoneCatchDistance = Config.Bind("6 - Scenes", "Tombstone Catch Distance", 10f, Desc(
                "How close you get to the dancing Fuling before he notices you and runs.", 810, new AcceptableValueRange<float>(3f, 20f), true));
            TombstoneDances = Config.Bind("6 - Scenes", "Tombstone Dances", "Dance, Dance 2, Dance 3, Headbang, Lisa Dance", Desc(
                "Player animations he dances with on your grave.", 800, null, true));
            CopycatEnabled = Config.Bind("6 - Scenes", "Copycat", true, Desc(
                "He appears and copies your emotes from a distance. Always leaves on his own after a while. Don't point at him.", 860));
            CopycatDuration = Config.Bind("6 - Scenes", "Copycat Time Limit", 40f, Desc(
                "Seconds before the Copycat waves goodbye and leaves, no matter what.", 850, new AcceptableValueRange<float>(10f, 180f)));
            CampfireEnabled = Config.Bind("6 - Scenes", "Campfire Squatter", true, Desc(
                "At night, he might be sitting by a lit fire as you come back to it. He bolts when you get close.", 780));
            CampfireChance = Config.Bind("6 - Scenes", "Campfire Squatter Chance", 0.4f, Desc(
                "Chance (0-1) he's there when you approach a lit fire at night (checked at most once every 20 minutes).", 770, new AcceptableValueRange<float>(0f, 1f)));
            CampfireCatchDistance = Config.Bind("6 - Scenes", "Campfire Catch Distance", 12f, Desc(
                "How close you get before he notices you and runs.", 760, new AcceptableValueRange<float>(3f, 25f), true));
            CampfirePoses = Config.Bind("6 - Scenes", "Campfire Poses", "Sitting idle", Desc(
                "Player animations he uses while sitting on the ground by the fire (with no seat nearby).", 750, null, true));
            SeatUp = Config.Bind("6 - Scenes", "Seat Height", 0.1f, Desc(
                "On a seat by the fire: how far (metres) above the seat's own spot he sits. The sitting pose was made for a player, who is taller. Changes show live while he's sitting.", 740, new AcceptableValueRange<float>(-0.5f, 0.5f), true));
            SeatForward = Config.Bind("6 - Scenes", "Seat Forward", 0.1f, Desc(
                "On a seat by the fire: how far (metres) forward from the seat's own spot he sits. Changes show live while he's sitting.", 730, new AcceptableValueRange<float>(-0.5f, 0.5f), true));

            // Off by default. Its test button still works, provided the player carries coins.
            ThiefEnabled = Config.Bind("7 - Thief & Gifter", "Coin Thief", false, Desc(
                "OFF by default. He grabs some of your coins and runs, dropping them one by one behind him so you can get them back. The dropped coins are real items that other players can see and pick up.", 1000));
            ThiefMinCoins = Config.Bind("7 - Thief & Gifter", "Coin Thief Minimum", 50, Desc(
                "He only tries it if you're carrying at least this many coins.", 990, new AcceptableValueRange<int>(1, 1000)));
            ThiefAmount = Config.Bind("7 - Thief & Gifter", "Coin Thief Amount", 10, Desc(
                "How many coins he grabs (and drops along his path).", 980, new AcceptableValueRange<int>(1, 50)));
            // Wrapped by Synced.Add, as are Gifter, Gifts Min and Gifts Max. Synced.Add returns
            // the entry it is given, so the field is assigned as usual.
            ThiefFee = Synced.Add(Config.Bind("7 - Thief & Gifter", "Coin Thief Fee", 0, Desc(
                        "Coins he keeps for himself at the end. 0 = he drops every coin back. [Synced with Server]", 970, new AcceptableValueRange<int>(0, 50))));
            ThiefGrabAnimation = Config.Bind("7 - Thief & Gifter", "Thief Grab Animation", "Interact_forward", Desc(
                "What he does as he snatches your coins (and as the Gifter slips things into your pockets). 'none' = nothing; 'jump', 'stagger', 'swing_longsword' or 'spear_throw' = his own moves; or any player animation name from the 'Player animations' log line (e.g. Interact_forward, Laugh 2, Cheer, Pickaxe...). Changes apply on his next visit; use 'Test Coin Thief' to try them.", 960));
            ThiefCoinSpacing = Config.Bind("7 - Thief & Gifter", "Coin Trail Spacing", 3f, Desc(
                "Metres between dropped coins.", 950, new AcceptableValueRange<float>(1f, 8f), true));
            GifterEnabled = Synced.Add(Config.Bind("7 - Thief & Gifter", "Gifter", false, Desc(
                        "OFF by default. He sneaks up from behind and slips a few things into your pockets: mostly junk, now and then something nice. Turn around and catch him and he drops them on the ground and bolts. What he gives is in FulingHeckler.loot.txt (on a server with the mod, the server's loot table). [Synced with Server]", 930)));
            GiftsMin = Synced.Add(Config.Bind("7 - Thief & Gifter", "Gifter Gifts Min", 1, Desc(
                "Fewest things he slips you per visit. [Synced with Server]", 920, new AcceptableValueRange<int>(1, 6))));
            GiftsMax = Synced.Add(Config.Bind("7 - Thief & Gifter", "Gifter Gifts Max", 3, Desc(
                "Most things he slips you per visit. [Synced with Server]", 910, new AcceptableValueRange<int>(1, 6))));
            GifterFreeSlots = Config.Bind("7 - Thief & Gifter", "Gifter Free Slots Needed", 5, Desc(
                "He only visits if you have at least this many empty inventory slots, so he never fills you up. He also stays away while you're heading back to your grave, and never pushes you over your carry weight.", 900, new AcceptableValueRange<int>(1, 20)));
            SignGifts = Config.Bind("7 - Thief & Gifter", "Sign His Gifts", true, Desc(
                "Equipment he gives you says 'Crafted by' his name. (Only equipment; stackable things can't carry a signature.)", 890));
            // The message notes when the server's loot table is in force, since the reloaded local
            // file then has no effect.
            Config.Bind("7 - Thief & Gifter", "Reload Loot Table", "", Button(
                "Re-read FulingHeckler.loot.txt (in BepInEx/config) after editing it. Delete the file to get the defaults back.", 880, "Reload loot table",
                () => { ReloadLoot(); ShowToolFeedback($"Loot table: {Loot.Entries.Count} entries" +
                    (Loot.Warnings.Count > 0 ? $", {Loot.Warnings.Count} problem line(s) (see log)." : ".") +
                    (Synced.TextFromServer("Loot") ? " This server uses its own loot table, though." : "")); }));

            // Each scene test goes through TestScene, which clears any current actor and checks
            // the scene's own preconditions first.
            Config.Bind("6 - Scenes", "Test Lurker", "", Button(
                "Start the Lurker now. He appears off to your side; turn and look right at him.", 920, "Test Lurker",
                () => TestScene(SceneKind.Lurker)));
            Config.Bind("6 - Scenes", "Test Red Light", "", Button(
                "Start Red Light Green Light now. He appears behind you. Close the menu and keep walking!", 870, "Test Red Light Green Light",
                () => TestScene(SceneKind.RedLight)));
            Config.Bind("6 - Scenes", "Test Tombstone", "", Button(
                "He dances on a pretend grave 30 m in front of you. Walk up to him.", 790, "Test Tombstone Dancer",
                () => TestScene(SceneKind.Tombstone)));
            Config.Bind("6 - Scenes", "Test Copycat", "", Button(
                "Start the Copycat now. Use emotes (/wave, /dance, /flex...) and watch him copy you.", 840, "Test Copycat",
                () => TestScene(SceneKind.Copycat)));
            Config.Bind("6 - Scenes", "Test Campfire", "", Button(
                "He sits by the nearest lit fire (within 60 m), or a pretend one 20 m ahead. Walk up to him.", 740, "Test Campfire Squatter",
                () => TestScene(SceneKind.Campfire)));
            Config.Bind("7 - Thief & Gifter", "Test Thief", "", Button(
                "Start the Coin Thief now (works even if Coin Thief is off, but you need coins). Your coins drop along his path.", 940, "Test Coin Thief",
                () => TestScene(SceneKind.CoinThief)));
            Config.Bind("7 - Thief & Gifter", "Test Gifter", "", Button(
                "Start the Gifter now (works even if Gifter is off). He appears behind you: keep walking to get gifts, or turn around to catch him.", 870, "Test Gifter",
                () => TestScene(SceneKind.Gifter)));
            // Runs after every Bind so the new keys exist, and before the handlers are attached,
            // so carried-over slider values do not fire OnSliderChanged and rewrite Saved Fits.
            CarryOverMovedSettings();

            // The six sliders share one handler. It only saves while fitting mode is on and no
            // slider load is in progress.
            FittingMode.SettingChanged += (_, _) => OnFittingModeChanged();
            FitHelmet.SettingChanged += (_, _) => OnFitHelmetChanged();
            foreach (var s in new[] { FitUp, FitForward, FitSide, FitTilt, FitTurn, FitSize })
                s.SettingChanged += (_, _) => OnSliderChanged();
            // Done after its handler is attached, so switching it off runs OnFittingModeChanged's
            // off branch, which only calls EndFitting on an existing actor.
            if (FittingMode.Value) FittingMode.Value = false;
            // Last, so every setting bound above, plus anything carried over, takes its menu order
            // before the file is re-sorted and saved.
            Tidy();
        }

        private const string ServerMark = " [Synced with Server]";

        // The order the settings appear in the menu; a trailing * marks an
        // advanced one, hidden unless "show advanced" is on.
        private static readonly string[] Layout =
        {
            "1 - General/Enabled", "1 - General/Delivery", "1 - General/Text Position",
            "1 - General/Chance To Comment", "1 - General/Cooldown Seconds", "1 - General/Share Goblin On My Server",
            "1 - General/Always Comment On First Time*", "1 - General/Delay After Respawn*", "1 - General/Bubble Seconds*", "1 - General/Milestones*",
            "2 - Deaths/Environment", "2 - Deaths/Falling", "2 - Deaths/Trees", "2 - Deaths/Creatures",
            "2 - Deaths/Friendly Fire", "2 - Deaths/Other",
            "3 - Look/Fuling Name", "3 - Look/Say His Name Chance", "3 - Look/Fuling Type", "3 - Look/Recolour", "3 - Look/Hue", "3 - Look/Saturation", "3 - Look/Brightness",
            "3 - Look/Helmet Chance", "3 - Look/Helmet Items",
            "3 - Look/Outfit Piece Chance", "3 - Look/Outfit Items",
            "3 - Look/Torch At Night Chance", "3 - Look/Torch Item", "3 - Look/Held Item Size*",
            "3 - Look/Torch Pose*", "3 - Look/Torch Run Animation*", "3 - Look/Torch Idle Animation*",
            "4 - Hat Fitting/Fitting Mode", "4 - Hat Fitting/Helmet", "4 - Hat Fitting/Up", "4 - Hat Fitting/Forward",
            "4 - Hat Fitting/Side", "4 - Hat Fitting/Tilt", "4 - Hat Fitting/Turn", "4 - Hat Fitting/Size",
            "4 - Hat Fitting/Use For All", "4 - Hat Fitting/Reset This", "4 - Hat Fitting/Saved Fits*", "4 - Hat Fitting/Helmet Test List*",
            "5 - Visits/Personal Space", "5 - Visits/Taunt Chance", "5 - Visits/Hop On Arrival",
            "5 - Visits/Play Dead Chance", "5 - Visits/Play Dead On Milestones",
            "5 - Visits/Stop Distance Min*", "5 - Visits/Stop Distance Max*", "5 - Visits/Run Before Vanishing*",
            "5 - Visits/Use Player Emotes*", "5 - Visits/Emote Share*", "5 - Visits/Emote Names*", "5 - Visits/Death Impressions*",
            "6 - Scenes/Random Scenes", "6 - Scenes/Minutes Between (Min)", "6 - Scenes/Minutes Between (Max)",
            "6 - Scenes/Lurker", "6 - Scenes/Test Lurker", "6 - Scenes/Lurker Distance (Min)*", "6 - Scenes/Lurker Distance (Max)*", "6 - Scenes/Lurker Notice Distance*", "6 - Scenes/Lurker Patience*",
            "6 - Scenes/Red Light Green Light", "6 - Scenes/Test Red Light", "6 - Scenes/BOO Distance*", "6 - Scenes/Red Light Watch Angle*", "6 - Scenes/Creep Speed*",
            "6 - Scenes/Copycat", "6 - Scenes/Test Copycat", "6 - Scenes/Copycat Time Limit*",
            "6 - Scenes/Tombstone Dancer", "6 - Scenes/Test Tombstone", "6 - Scenes/Tombstone Dancer Chance",
            "6 - Scenes/Tombstone Catch Distance*", "6 - Scenes/Tombstone Dances*",
            "6 - Scenes/Campfire Squatter", "6 - Scenes/Test Campfire", "6 - Scenes/Campfire Squatter Chance", "6 - Scenes/Campfire Catch Distance*", "6 - Scenes/Campfire Poses*", "6 - Scenes/Seat Height*", "6 - Scenes/Seat Forward*",
            "7 - Thief & Gifter/Coin Thief", "7 - Thief & Gifter/Test Thief", "7 - Thief & Gifter/Coin Thief Minimum",
            "7 - Thief & Gifter/Coin Thief Amount", "7 - Thief & Gifter/Coin Thief Fee",
            "7 - Thief & Gifter/Gifter", "7 - Thief & Gifter/Test Gifter", "7 - Thief & Gifter/Gifter Gifts Min", "7 - Thief & Gifter/Gifter Gifts Max", "7 - Thief & Gifter/Gifter Free Slots Needed", "7 - Thief & Gifter/Reload Loot Table", "7 - Thief & Gifter/Sign His Gifts*",
            "7 - Thief & Gifter/Thief Grab Animation*", "7 - Thief & Gifter/Coin Trail Spacing*",
            "8 - Smoke & Sounds/Smoke Puff", "8 - Smoke & Sounds/Smoke Puff Sound",
            "8 - Smoke & Sounds/His Voice", "8 - Smoke & Sounds/Voice Volume", "8 - Smoke & Sounds/Open Sounds Folder", "8 - Smoke & Sounds/Reload Sounds",
            "8 - Smoke & Sounds/Arrival Effects*", "8 - Smoke & Sounds/Exit Effects*", "8 - Smoke & Sounds/Smoke Puff Size*",
            "9 - Tools/Test Fuling", "9 - Tools/Reload Quips", "9 - Tools/Reset Memory", "9 - Tools/Debug Logging*", "9 - Tools/Echo Test*",
            "9 - Tools/Test Torch*", "9 - Tools/Test Outfit*", "9 - Tools/Test Poof*", "9 - Tools/Test Exit Poof*",
            "9 - Tools/Test Next Emote*", "9 - Tools/Emote Test*",
        };

        // Gives every setting its place and advanced flag from the Layout, then
        // reorders the file's entries so the sections come out in that order too.
        private static void Tidy()
        {
            // Counts the settings placed so far in each section, giving each setting its position
            // within its own section.
            var perSection = new Dictionary<string, int>();
            var ordered = new List<ConfigDefinition>();
            foreach (string line in Layout)
            {
                // A Layout entry is "Section/Key", with an optional trailing "*" that marks it
                // advanced and is stripped before lookup.
                bool advanced = line.EndsWith("*");
                string path = advanced ? line.Substring(0, line.Length - 1) : line;
                int slash = path.IndexOf('/');
                var def = new ConfigDefinition(path.Substring(0, slash), path.Substring(slash + 1));
                // A Layout entry with no bound setting is logged and skipped, so a renamed key
                // does not break the rest of the ordering.
                if (!Instance.Config.ContainsKey(def))
                {
                    Log.LogWarning($"Menu layout names a setting that isn't there: {path}");
                    continue;
                }
                ordered.Add(def);
                // TryGetValue leaves index at 0 for a section's first setting.
                perSection.TryGetValue(def.Section, out int index);
                perSection[def.Section] = index + 1;
                foreach (var tag in Instance.Config[def].Description?.Tags ?? new object[0])
                {
                    if (tag is ConfigurationManagerAttributes attrs)
                    {
                        // Position 0 gets 1000, position 1 gets 990, and so on: "1 -
                        // General/Delivery", second in its section, becomes 990. Higher orders
                        // list first.
                        attrs.Order = 1000 - index * 10;
                        attrs.IsAdvanced = advanced;
                    }
                }
            }

            try
            {
                // The file's entry dictionary is fetched by reflection. If it cannot be found,
                // ordering stops here and the menu orders set above still apply.
                var entries = AccessTools.Property(typeof(ConfigFile), "Entries")?
                    .GetValue(Instance.Config) as Dictionary<ConfigDefinition, ConfigEntryBase>;
                if (entries == null) return;
                // Settings named in Layout come first, in Layout order. Any bound setting left out
                // of Layout follows, in its existing order.
                var sorted = ordered.Where(entries.ContainsKey)
                    .Concat(entries.Keys.Except(ordered).ToList())
                    .Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, entries[d]))
                    .ToList();
                // Rebuilt by Clear and then re-adding entries, and saved, so the file's sections
                // follow the same order as the menu.
                entries.Clear();
                foreach (var kv in sorted) entries.Add(kv.Key, kv.Value);
                // Saved straight away so the file on disk takes the new order.
                Instance.Config.Save();
            }
            catch (Exception e)
            {
                // Any failure here only costs the file's order; the settings and their menu order
                // are unaffected.
                Log.LogWarning($"Couldn't put the settings in menu order ({e.Message}); they still all work.");
            }
        }

        // Most settings have a better place than where they were. These are
        // carried over once, on the first start after an update, from whichever
        // tab they used to be in: the file saves a setting's value next to its
        // tab's name, so a setting that stays put keeps its value and one that's
        // moved loses it.
        private static readonly (string OldSection, string OldKey, string NewSection, string NewKey)[] Moved =
        {
            ("8 - Server", "Share Goblin On My Server", "1 - General", "Share Goblin On My Server"),
            ("1 - General", "Comment On Environment", "2 - Deaths", "Environment"),
            ("1 - General", "Comment On Falling", "2 - Deaths", "Falling"),
            ("1 - General", "Comment On Trees", "2 - Deaths", "Trees"),
            ("1 - General", "Comment On Creatures", "2 - Deaths", "Creatures"),
            ("1 - General", "Comment On Friendly Fire", "2 - Deaths", "Friendly Fire"),
            ("1 - General", "Comment On Other", "2 - Deaths", "Other"),
            ("2 - Look", "Fuling Name", "3 - Look", "Fuling Name"),
            ("2 - Look", "Say His Name Chance", "3 - Look", "Say His Name Chance"),
            ("2 - Look", "Fuling Type", "3 - Look", "Fuling Type"),
            ("2 - Look", "Recolour", "3 - Look", "Recolour"),
            ("2 - Look", "Hue", "3 - Look", "Hue"),
            ("2 - Look", "Saturation", "3 - Look", "Saturation"),
            ("2 - Look", "Brightness", "3 - Look", "Brightness"),
            ("2 - Look", "Helmet Chance", "3 - Look", "Helmet Chance"),
            ("2 - Look", "Helmet Items", "3 - Look", "Helmet Items"),
            ("2 - Look", "Outfit Piece Chance", "3 - Look", "Outfit Piece Chance"),
            ("2 - Look", "Outfit Items", "3 - Look", "Outfit Items"),
            ("2 - Look", "Torch At Night Chance", "3 - Look", "Torch At Night Chance"),
            ("2 - Look", "Night Item", "3 - Look", "Torch Item"),
            ("2 - Look", "Held Item Size", "3 - Look", "Held Item Size"),
            ("2 - Look", "Torch Pose", "3 - Look", "Torch Pose"),
            ("2 - Look", "Torch Run Animation", "3 - Look", "Torch Run Animation"),
            ("2 - Look", "Torch Idle Animation", "3 - Look", "Torch Idle Animation"),
            ("3 - Hat Fitting", "Fitting Mode", "4 - Hat Fitting", "Fitting Mode"),
            ("3 - Hat Fitting", "Helmet", "4 - Hat Fitting", "Helmet"),
            ("3 - Hat Fitting", "Up", "4 - Hat Fitting", "Up"),
            ("3 - Hat Fitting", "Forward", "4 - Hat Fitting", "Forward"),
            ("3 - Hat Fitting", "Side", "4 - Hat Fitting", "Side"),
            ("3 - Hat Fitting", "Tilt", "4 - Hat Fitting", "Tilt"),
            ("3 - Hat Fitting", "Turn", "4 - Hat Fitting", "Turn"),
            ("3 - Hat Fitting", "Size", "4 - Hat Fitting", "Size"),
            ("3 - Hat Fitting", "Use For All", "4 - Hat Fitting", "Use For All"),
            ("3 - Hat Fitting", "Reset This", "4 - Hat Fitting", "Reset This"),
            ("3 - Hat Fitting", "Saved Fits", "4 - Hat Fitting", "Saved Fits"),
            ("3 - Hat Fitting", "Helmet Test List", "4 - Hat Fitting", "Helmet Test List"),
            ("4 - Heckling", "Personal Space", "5 - Visits", "Personal Space"),
            ("4 - Heckling", "Taunt Chance", "5 - Visits", "Taunt Chance"),
            ("4 - Heckling", "Hop On Arrival", "5 - Visits", "Hop On Arrival"),
            ("4 - Heckling", "Play Dead Chance", "5 - Visits", "Play Dead Chance"),
            ("4 - Heckling", "Play Dead On Milestones", "5 - Visits", "Play Dead On Milestones"),
            ("4 - Heckling", "Stop Distance Min", "5 - Visits", "Stop Distance Min"),
            ("4 - Heckling", "Stop Distance Max", "5 - Visits", "Stop Distance Max"),
            ("4 - Heckling", "Run Before Vanishing", "5 - Visits", "Run Before Vanishing"),
            ("4 - Heckling", "Use Player Emotes", "5 - Visits", "Use Player Emotes"),
            ("4 - Heckling", "Emote Share", "5 - Visits", "Emote Share"),
            ("4 - Heckling", "Emote Names", "5 - Visits", "Emote Names"),
            ("4 - Heckling", "Death Impressions", "5 - Visits", "Death Impressions"),
            ("5 - Puffs & Sounds", "Smoke Puff", "8 - Smoke & Sounds", "Smoke Puff"),
            ("5 - Puffs & Sounds", "Smoke Puff Sound", "8 - Smoke & Sounds", "Smoke Puff Sound"),
            ("5 - Puffs & Sounds", "Play Sounds", "8 - Smoke & Sounds", "His Voice"),
            ("5 - Puffs & Sounds", "Volume", "8 - Smoke & Sounds", "Voice Volume"),
            ("8 - Smoke & Sounds", "Custom Sounds", "8 - Smoke & Sounds", "His Voice"),
            ("8 - Smoke & Sounds", "Custom Sounds Volume", "8 - Smoke & Sounds", "Voice Volume"),
            ("5 - Puffs & Sounds", "Open Folder", "8 - Smoke & Sounds", "Open Sounds Folder"),
            ("5 - Puffs & Sounds", "Reload", "8 - Smoke & Sounds", "Reload Sounds"),
            ("5 - Puffs & Sounds", "Arrival Effects", "8 - Smoke & Sounds", "Arrival Effects"),
            ("5 - Puffs & Sounds", "Exit Effects", "8 - Smoke & Sounds", "Exit Effects"),
            ("5 - Puffs & Sounds", "Smoke Puff Size", "8 - Smoke & Sounds", "Smoke Puff Size"),
            ("8 - Server", "Echo Test", "9 - Tools", "Echo Test"),
        };

        /// <summary>
        /// OrphanedEntries holds values from the file that no Bind claimed, such as those still
        /// under an old section name.
        /// </summary>
        private void CarryOverMovedSettings()
        {
            try
            {
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
                    .GetValue(Config) as Dictionary<ConfigDefinition, string>;
                // Nothing orphaned means nothing to carry and no file write.
                if (orphans == null || orphans.Count == 0) return;
                int moved = 0;
                foreach (var m in Moved)
                {
                    var oldDef = new ConfigDefinition(m.OldSection, m.OldKey);
                    var newDef = new ConfigDefinition(m.NewSection, m.NewKey);
                    // A value moves only if the old entry is in the file and the new setting is
                    // bound. Both "Custom Sounds" and "Play Sounds" map to "His Voice", so when
                    // both exist the later row in Moved wins.
                    if (!orphans.TryGetValue(oldDef, out var value) || !Config.ContainsKey(newDef)) continue;
                    // Given as serialized text, so the new entry parses it exactly as if read from
                    // its own line.
                    Config[newDef].SetSerializedValue(value);
                    moved++;
                }
                // Every orphan is dropped, not just the moved ones, so keys no longer bound vanish
                // from the file when it is saved.
                int removed = orphans.Count;
                orphans.Clear();
                Config.Save();
                Log.LogInfo($"Settings file tidied: {moved} setting(s) moved to their new place, {removed} old entr(ies) removed.");
            }
            catch (Exception e)
            {
                Log.LogWarning($"Couldn't tidy the settings file ({e.Message}); everything still works.");
            }
        }

        // Order and 'advanced' flag, so the sliders list in a tidy order and the
        // rarely-needed ones are hidden unless "show advanced" is on. Orders are
        // set afterwards (see Tidy) so the sections appear in the right order too.
        private static ConfigDescription Desc(string text, int order, AcceptableValueBase range = null, bool advanced = false)
        {
            // ConfigurationManagerAttributes is passed as a tag; Tidy later finds it among the
            // tags and updates it.
            return new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced });
        }

        // A button rendered inside the config menu (used by the Tools section).
        private static ConfigDescription Button(string text, int order, string label, Action onClick, bool advanced = false)
        {
            // HideDefaultButton drops the reset-to-default button, which means nothing for a
            // button row, and CustomDrawer replaces the value editor.
            return new ConfigDescription(text, null, new ConfigurationManagerAttributes
            {
                Order = order,
                IsAdvanced = advanced,
                HideDefaultButton = true,
                CustomDrawer = _ =>
                {
                    // The drawer runs each time the menu draws, and GUILayout.Button returns true
                    // on the click, so onClick fires once per click.
                    if (GUILayout.Button(label, GUILayout.ExpandWidth(true))) onClick();
                }
            });
        }

        internal static string FillMe(string text)
        {
            // The name and name chance come from Look, not from FulingName and SayNameChance
            // directly. NameRng supplies the dice.
            return Placeholders.FillMe(text, Look.Name, Look.SayNameChance, NameRng);
        }

        // The settings that decide what he looks like.
        internal static ConfigEntryBase[] LookSettings()
        {
            // The fifteen settings that make up his appearance, from name and body to hats,
            // outfit, torch, colour and saved fits.
            return new ConfigEntryBase[]
            {FulingName, SayNameChance, FulingType, HelmetChance, Helmets, OutfitItems, OutfitPieceChance, TorchAtNightChance, TorchItem, HeldItemSize,
             Recolor, SkinHue, SkinSaturation, SkinBrightness, SavedFitsText};
        }

        /// <summary>
        /// Static because FillMe is static and may run without an instance.
        /// </summary>
        private static readonly System.Random NameRng = new System.Random();

        internal static FitBook SavedFits()
        {
            // Built-in fits go in first, then each saved entry overwrites its key. Keys compare
            // without case, so a saved "helmetiron" replaces the built-in "HelmetIron".
            FitBook book = FitBook.Parse(BuiltInFitsText);
            foreach (var f in FitBook.Parse(SavedFitsText?.Value).Fits) book.Fits[f.Key] = f.Value;
            return book;
        }

        /// <summary>
        /// Writes the shipped list to the file if it is missing, then reads it. Any I/O error falls
        /// back to the embedded text, and Synced is told either way.
        /// </summary>
        internal static void ReloadLoot()
        {
            try
            {
                if (!System.IO.File.Exists(LootFilePath))
                {
                    System.IO.File.WriteAllText(LootFilePath, LootTable.ReadDefault());
                    Log.LogInfo($"Wrote default loot table to {LootFilePath}");
                }
                LootText = System.IO.File.ReadAllText(LootFilePath);
            }
            catch (Exception e)
            {
                Log.LogError($"Couldn't load the loot table, using built-in defaults: {e.Message}");
                LootText = LootTable.ReadDefault();
            }
            Synced.TextChanged("Loot");
        }

        /// <summary>
        /// Splits on '\n' only. A trailing '\r' from Windows line endings is removed by Load's
        /// Trim.
        /// </summary>
        private static void UseLoot(string text)
        {
            Loot.Load((text ?? "").Split('\n'));
            foreach (var w in Loot.Warnings) Log.LogWarning($"Loot file: {w}");
            Log.LogInfo(Synced.TextFromServer("Loot")
                ? $"Using the server's loot table: {Loot.Entries.Count} entries."
                : $"Loaded {Loot.Entries.Count} loot entries.");
        }

        /// <summary>
        /// Writes the shipped quips if the file is missing, sets the translated placeholder words,
        /// then loads quips. On any error it loads the built-in lines for the current language, or
        /// the shipped English file if there are none.
        /// </summary>
        internal static void ReloadQuips()
        {
            try
            {
                if (!System.IO.File.Exists(QuipFilePath))
                {
                    System.IO.File.WriteAllText(QuipFilePath, QuipBook.ReadDefaultQuips());
                    Log.LogInfo($"Wrote default quips to {QuipFilePath}");
                }

                // The words the tokens stand for follow the game's own language.
                bool english = Language == "English";
                // The two placeholder words are fetched from the translations each load, so they
                // switch along with the game's language.
                Placeholders.TallOne = Melvorio.Shared.Translations.T("fulingheckler_tallone");
                Placeholders.Something = Melvorio.Shared.Translations.T("fulingheckler_something");
                // Left null in English; otherwise each ordinal number is looked up through the
                // translations.
                Placeholders.OrdinalWord = english ? null :
                    new Func<int, string>(n => Melvorio.Shared.Translations.T("fulingheckler_ordinal", n));

                // An untouched stock file counts as no edits, so the built-in lines for the game's
                // language are used. Any edit makes the file's own text win.
                string fileText = System.IO.File.ReadAllText(QuipFilePath);
                // The default file is the mod's own lines, written out. When it's
                // still that, use the same lines in the game's own language instead.
                bool stock = QuipBook.SameText(fileText, QuipBook.ReadDefaultQuips());
                // If there are no built-in lines for the language this is null, and the file's
                // text is used.
                string instead = stock ? QuipBook.ReadBuiltInQuips(Language) : null;

                // Split on '\n', like the loot file.
                Quips.Load((instead ?? fileText).Split('\n'));
                foreach (var w in Quips.Warnings) Log.LogWarning($"Quips file: {w}");
                Log.LogInfo(instead != null
                    ? $"Loaded {Quips.Count} built-in quips ({Language})."
                    : $"Loaded {Quips.Count} quips from {System.IO.Path.GetFileName(QuipFilePath)}.");
            }
            catch (Exception e)
            {
                Log.LogError($"Couldn't load quips file, using built-in defaults: {e.Message}");
                Quips.Load((QuipBook.ReadBuiltInQuips(Language) ?? QuipBook.ReadDefaultQuips()).Split('\n'));
            }
        }

        internal static string Language
        {
            // Falls back to "English" when there is no localization instance or the lookup throws,
            // so quip loading always has a language.
            get { try { return Localization.instance?.GetSelectedLanguage() ?? "English"; } catch { return "English"; } }
        }

        /// <summary>
        /// Called by the OnDeath prefix for the local player. The work happens now; only the
        /// showing waits, since the Courier holds the line until after respawn.
        /// </summary>
        internal void OnLocalPlayerDied(Player player, DeathInfo info)
        {
            if (!Enabled.Value) return;
            // The position is recorded for the scenes whether or not a line follows.
            Scenes.Instance?.RecordDeath(player.transform.position);

            DeathEvent ev = DeathClassifier.Classify(info);
            string name = player.GetPlayerName();
            // Incremented before the decision, so count already includes this death when
            // milestones and first-time rules are checked.
            int count = Memory.Increment(name, ev.Key);

            // Rebuilt at every death, so changes to chance, cooldown or milestones apply without a
            // restart.
            var settings = new PickerSettings
            {
                ChanceToComment = ChanceToComment.Value,
                AlwaysCommentOnFirst = AlwaysCommentOnFirst.Value,
                CooldownSeconds = CooldownSeconds.Value,
                Milestones = PickerSettings.ParseMilestones(Milestones.Value)
            };

            float now = Time.realtimeSinceStartup;
            // The picker gets the seconds since the last spoken line, and whether this death's
            // category is switched on, alongside the tally.
            Decision d = QuipPicker.Decide(Quips, ev, count, settings,
                now - _lastCommentTime, IsCategoryEnabled(ev.Category), _rng);

            // Logged whether or not he speaks, with the picker's own reason.
            DebugLog($"Death: hitType={info.HitType} killer={info.KillerPrefab ?? "-"} -> {ev.Key} ({ev.Category}), count={count}, {d.Reason}");

            // When the picker stays silent, the cooldown clock is left alone.
            if (d.Line == null) return;

            _lastCommentTime = now;
            // Fills the player's name, the killer's name and the tally into the line before
            // queueing it.
            d.Line = Placeholders.Fill(d.Line, name, ev.KillerName, count);
            // The dead player is passed so Delivery waits for a living player that is not that
            // body.
            Courier.QueueAfterRespawn(player, d);
        }

        /// <summary>
        /// Every category not named, Other included, uses the Other switch.
        /// </summary>
        private static bool IsCategoryEnabled(DeathCategory c) => c switch
        {
            DeathCategory.Environment => EvEnvironment.Value,
            DeathCategory.Falling => EvFalling.Value,
            DeathCategory.Trees => EvTrees.Value,
            DeathCategory.Creatures => EvCreatures.Value,
            DeathCategory.FriendlyFire => EvFriendlyFire.Value,
            _ => EvOther.Value
        };

        /// <summary>
        /// A test line is passed with isTest true, so Deliver always tries to spawn him, whatever
        /// the Delivery setting.
        /// </summary>
        internal void TestSummon(bool emoteTest, bool? forceTorch, string forcedEmote = null)
        {
            var player = Player.m_localPlayer;
            if (player == null) { ShowToolFeedback("Load into a world first."); return; }

            // A random line from the quips with no rules applied. Null only when there are no
            // lines.
            string line = QuipPicker.PickForTest(Quips, _rng);
            if (line == null) { ShowToolFeedback("No lines in the quips file."); return; }
            // Fixed sample values: "a test" as killer and 3 as the death count.
            line = Placeholders.Fill(line, player.GetPlayerName(), "a test", 3);

            Courier.Deliver(player, line, true, false, emoteTest, forceTorch, true, forcedEmote, null, false, false, null);
        }

        // Tests one name from the Emote Names list in order, with no dice rolls:
        // the way to find out which is which.
        private void TestNextEmote()
        {
            var player = Player.m_localPlayer;
            if (player == null) { ShowToolFeedback("Load into a world first."); return; }
            var names = NameList.Parse(Emotes.Value);
            if (names.Count == 0) { ShowToolFeedback("'Emote Names' is empty."); return; }
            // Example with 16 names and the index at 17: name 1 is played, the index becomes 18,
            // and the message reads "2/16".
            string name = names[_emoteTestIndex % names.Count];
            _emoteTestIndex++;
            ShowToolFeedback($"Emote test {(_emoteTestIndex - 1) % names.Count + 1}/{names.Count}: {name}");
            // The name goes in as the forced emote, so that clip is tried rather than a random
            // pick.
            Courier.Deliver(player, $"Watch! Fuling do '{name}'!", true, false, false, null, true, name, null, false, false, null);
        }

        internal static Fit SliderFit()
        {
            // The six sliders read as one Fit, in the same field order FitBook stores.
            return new Fit
            {
                Up = FitUp.Value,
                Forward = FitForward.Value,
                Side = FitSide.Value,
                Tilt = FitTilt.Value,
                Turn = FitTurn.Value,
                Size = FitSize.Value
            };
        }

        /// <summary>
        /// Each assignment raises that slider's SettingChanged, so callers set _loadingSliders
        /// first, as LoadSlidersFor does.
        /// </summary>
        private static void LoadSliders(Fit f)
        {
            FitUp.Value = f.Up;
            FitForward.Value = f.Forward;
            FitSide.Value = f.Side;
            FitTilt.Value = f.Tilt;
            FitTurn.Value = f.Turn;
            FitSize.Value = f.Size;
        }

        /// <summary>
        /// Turning on needs a loaded player, loads the sliders for the chosen helmet, and summons a
        /// standing fitting actor. Turning off ends fitting on the current actor.
        /// </summary>
        private void OnFittingModeChanged()
        {
            if (FittingMode.Value)
            {
                var player = Player.m_localPlayer;
                if (player == null)
                {
                    ShowToolFeedback("Load into a world first.");
                    // Switching back off raises SettingChanged again and takes the off branch
                    // below.
                    FittingMode.Value = false;
                    return;
                }
                // The sliders are loaded before he appears, so they show the fit he will arrive
                // wearing.
                LoadSlidersFor(FitHelmet.Value);
                // isTest so he always spawns, the chosen helmet forced, and fitting true so he
                // walks up and stays put.
                Courier.Deliver(player, "Fuling can't come right now.", true, false, false, null, true, null, FitHelmet.Value, false, true, null);
                ShowToolFeedback($"Fitting {FitHelmet.Value}. Drag the sliders; changes save automatically.");
                return;
            }
            // Null-conditional: with no actor there is nothing to end.
            FulingActor.Current?.EndFitting();
        }

        private void OnFitHelmetChanged()
        {
            // The sliders follow the helmet even outside fitting mode, so they always show the fit
            // that helmet would use.
            LoadSlidersFor(FitHelmet.Value);
            var actor = FulingActor.Current;
            // The helmet is swapped live only on a fitting actor that is on the scene.
            if (FittingMode.Value && actor != null && actor.IsFitting)
            {
                actor.WearHelmet(FitHelmet.Value, true);
                ShowToolFeedback(SavedFits().HasOwn(FitHelmet.Value)
                    ? $"{FitHelmet.Value}: using its own saved fit."
                    : $"{FitHelmet.Value}: using the shared fit. Move a slider to give it its own.");
            }
        }

        /// <summary>
        /// Saves the whole slider set as the selected helmet's own entry. The first move on a
        /// helmet that inherits the default gives it its own fit.
        /// </summary>
        private void OnSliderChanged()
        {
            if (_loadingSliders || !FittingMode.Value) return;
            var book = SavedFits();
            book.Fits[FitHelmet.Value] = SliderFit();
            // ToString rewrites the whole book, default first, and the built-in entries merged by
            // SavedFits are written out too.
            SavedFitsText.Value = book.ToString();
        }

        private void LoadSlidersFor(string helmet)
        {
            // Without the flag, each of the six loads would save a half-updated fit under the
            // helmet and give it an entry of its own.
            _loadingSliders = true;
            try
            {
                LoadSliders(SavedFits().For(helmet));
            }
            finally
            {
                // In finally, so a failed load cannot leave slider saving switched off.
                _loadingSliders = false;
            }
        }

        private void SaveFit(bool asDefault)
        {
            // Only while fitting, so the sliders certainly hold a fit the player was adjusting.
            if (!FittingMode.Value) { ShowToolFeedback("Tick 'Fitting Mode' first."); return; }
            var book = SavedFits();
            // Only "default" is replaced; helmets with their own fit keep them.
            book.Fits["default"] = SliderFit();
            SavedFitsText.Value = book.ToString();
            ShowToolFeedback($"{FitHelmet.Value}'s fit is now the shared fit for every helmet without its own.");
        }

        private void ClearFit()
        {
            string helmet = FitHelmet.Value;
            var book = SavedFits();
            // Checked separately because SavedFits always layers the built-ins back in, so
            // removing a built-in helmet's entry would not change its fit.
            var builtIn = FitBook.Parse(BuiltInFitsText);
            if (builtIn.HasOwn(helmet))
            {
                // Writing the shipped fit back over the saved one is the only way to undo a
                // player's edit to a built-in helmet.
                book.Fits[helmet] = builtIn.Fits[helmet];
                SavedFitsText.Value = book.ToString();
                LoadSlidersFor(helmet);
                ShowToolFeedback($"{helmet} is back on the fit the mod ships with.");
                return;
            }
            // Remove returns false when the helmet had no entry of its own, so there is nothing to
            // save.
            if (!book.Fits.Remove(helmet))
            {
                ShowToolFeedback($"{helmet} was already using the shared fit.");
                return;
            }
            SavedFitsText.Value = book.ToString();
            // Reloads the sliders so they show the fit now inherited, the default or the identity
            // fit.
            LoadSlidersFor(helmet);
            ShowToolFeedback($"{helmet} is back on the shared fit.");
        }

        private static void TestPuff(string effects)
        {
            var player = Player.m_localPlayer;
            if (player == null) { ShowToolFeedback("Load into a world first."); return; }
            // Flattened so the puff lands 4 m ahead at the player's height, even while looking up
            // or down.
            var ahead = player.transform.forward;
            ahead.y = 0f;
            Poof.At(player.transform.position + ahead.normalized * 4f, effects);
            ShowToolFeedback($"Puff: {effects}");
        }

        internal void TestScene(SceneKind kind)
        {
            var player = Player.m_localPlayer;
            if (player == null) { ShowToolFeedback("Load into a world first."); return; }
            // Any current actor is removed so the test can start its own.
            if (FulingActor.Current != null) Destroy(FulingActor.Current.gameObject);

            var ahead = player.transform.forward;
            ahead.y = 0f;
            ahead.Normalize();

            bool started;
            // Tombstone always uses a spot 30 m ahead. Campfire uses the nearest lit fire within
            // 60 m, or a spot 20 m ahead.
            if (kind == SceneKind.Tombstone)
            {
                started = Scenes.Instance != null
                    && Scenes.Instance.StartTombstone(player, player.transform.position + ahead * 30f);
            }
            else if (kind == SceneKind.Campfire)
            {
                started = Scenes.Instance != null
                    && Scenes.Instance.StartCampfire(player, Scenes.NearestLitFire(player, 60f) ?? player.transform.position + ahead * 20f);
            }
            else
            {
                // The coin check needs at least one coin here, below the Coin Thief Minimum that
                // random visits use.
                if (kind == SceneKind.CoinThief && CoinTheft.CoinsCarried(player) < 1)
                {
                    ShowToolFeedback("Coin Thief: you're not carrying any coins.");
                    return;
                }
                // The gifter checks run in order, permission, then server rules, then inventory
                // room, and the first failure is reported with its reason.
                if (kind == SceneKind.Gifter && !Rules.CanTestGifts)
                {
                    ShowToolFeedback("Gifter: on someone else's server the test needs the game's cheats on (devcommands), since he hands out real items.");
                    return;
                }
                if (kind == SceneKind.Gifter && Rules.Waiting)
                {
                    ShowToolFeedback("Gifter: still waiting to hear the server's rules. Try again in a few seconds.");
                    return;
                }
                if (kind == SceneKind.Gifter && !Gifts.HasRoom(player, out string why))
                {
                    ShowToolFeedback($"Gifter: {why}.");
                    return;
                }
                // Stage returns false when no spot could be found for him, which feeds the message
                // below.
                started = Scenes.Instance != null && Scenes.Instance.Stage(player, kind);
            }
            ShowToolFeedback(started
                ? $"{kind}: started. Close the menu!"
                : $"{kind}: couldn't find a spot for him here. Try somewhere more open.");
        }

        /// <summary>
        /// Always logs the message, and shows it on screen only when a player is loaded, since the
        /// HUD is only of use in a world.
        /// </summary>
        private static void ShowToolFeedback(string msg)
        {
            Log.LogInfo(msg);
            if (Player.m_localPlayer == null) return;
            try
            {
                Delivery.ShowPlainText(msg);
            }
            catch (Exception e)
            {
                // A failure to draw the message is only logged, so a button press never throws.
                Log.LogWarning($"Couldn't show message: {e.Message}");
            }
        }

        internal static void DebugLog(string msg)
        {
            // Checks for null too, so a call before BindConfig has bound the setting just logs
            // nothing.
            if (DebugLogging != null && DebugLogging.Value) Log.LogInfo(msg);
        }
    }
}

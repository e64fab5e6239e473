using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FulingHeckler
{
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerOnDeathPatch
    {
        private static Player _lastHandled;

        private static void Prefix(Player __instance)
        {
            try
            {
                // The whole body is in a try, so a failure here is logged and never stops the
                // game's own death handling.
                if (Plugin.Instance == null || __instance == null) return;
                if (__instance != Player.m_localPlayer) return;
                // OnDeath can fire more than once for the same body; only the first call counts. A
                // respawn creates a new Player, which clears this.
                if (__instance == _lastHandled) return;
                _lastHandled = __instance;

                var info = new DeathInfo();
                // m_lastHit is private, so it is read by reflection; it can be null, and then only
                // an empty DeathInfo is passed on.
                var hit = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>();
                if (hit != null)
                {
                    info.HitType = hit.m_hitType.ToString();
                    var attacker = hit.GetAttacker();
                    if (attacker != null)
                    {
                        // A self-kill is still marked KillerIsPlayer, with KillerIsSelf set as
                        // well.
                        if (attacker is Player p) { info.KillerIsPlayer = true; info.KillerIsSelf = p == __instance; info.KillerName = p.GetPlayerName(); }
                        else { info.KillerPrefab = Utils.GetPrefabName(attacker.gameObject); info.KillerName = Localization.instance != null ? Localization.instance.Localize(attacker.m_name) : attacker.m_name; }
                    }
                }

                Plugin.Instance.OnLocalPlayerDied(__instance, info);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Fuling couldn't read that death: " + e.Message); }
        }
    }

    internal class Delivery : MonoBehaviour
    {
        private Decision _pending;
        private Player _deadBody;
        private float _aliveSince = -1f;

        /// <summary>
        /// A newer death replaces any line not yet delivered, and the alive timer restarts.
        /// </summary>
        public void QueueAfterRespawn(Player deadBody, Decision d) { _pending = d; _deadBody = deadBody; _aliveSince = -1f; }

        private void Update()
        {
            if (_pending == null) return;
            Player p = Player.m_localPlayer;
            // The dead body counts as not alive, so delivery waits for the respawned Player rather
            // than the corpse.
            bool alive = p != null && p != _deadBody && !p.IsDead() && !p.IsTeleporting();
            // Any dead or teleporting frame resets the timer, so the delay counts unbroken time
            // alive.
            if (!alive) { _aliveSince = -1f; return; }
            if (_aliveSince < 0f) _aliveSince = Time.time;
            if (Time.time - _aliveSince < Plugin.DeliveryDelaySeconds.Value) return;

            // Cleared before delivering, so a throw in Deliver cannot make it repeat every frame.
            var d = _pending; _pending = null;
            Deliver(p, d.Line, d.IsSpecial, d.IsMilestone, deathChain: d.DeathChain);
        }

        // Spawn Fuling to deliver the line, or — if the scene isn't set/placed, the actor missed its mark, or the
        // mode is ChatBubbles — show it as a text message instead. A test or emote test always spawns.
        public void Deliver(Player p, string line, bool special, bool milestone, bool emoteTest = false, bool? forceTorch = null,
            bool isTest = false, string forcedEmote = null, string forcedHelmet = null, bool forceOutfit = false, bool fitting = false,
            List<string> deathChain = null)
        {
            var mode = Plugin.DeliveryModeSetting.Value;
            // Tests and forced torch always try the model, whatever the mode is.
            bool useModel = isTest || emoteTest || forceTorch.HasValue ||
                            mode == DeliveryMode.Always || (mode == DeliveryMode.SpecialOnly && special);
            if (useModel)
            {
                var perf = new Performance
                {
                    Line = line, IsMilestone = milestone, DeathChain = deathChain,
                    EmoteTest = emoteTest, ForceTorch = forceTorch,
                    ForcedEmote = forcedEmote, ForcedHelmet = forcedHelmet, ForceOutfit = forceOutfit, Fitting = fitting,
                    FallbackToText = ShowLine
                };
                // If TrySpawn fails it falls through to text. FallbackToText covers failures that
                // happen after the spawn.
                if (FulingActor.TrySpawn(p, perf)) return;
            }
            ShowLine(line);
        }

        internal static void ShowLine(string text)
        {
            var pos = Plugin.TextPos.Value;
            if (pos == TextPosition.Off) { Plugin.Log.LogInfo("Fuling's line by text: none (Text Position is Off)."); return; }
            string filled = Plugin.FillMe(text);
            Plugin.Log.LogInfo($"Fuling's line by text ({pos}): {filled}");
            if (pos == TextPosition.Chat && Chat.instance != null)
            {
                Chat.instance.AddString(Look.Name, filled, Talker.Type.Normal, false);
                // Zeroing the private hide timer keeps the chat window showing the new line; if
                // the field can't be reached, the line is still added.
                try { ChatHideTimer(Chat.instance) = 0f; } catch { }
                return;
            }
            if (MessageHud.instance == null) return;
            string html = $"<color=#E07A3A><b>{Look.Name}:</b></color> {filled}";
            var kind = pos == TextPosition.Center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
            MessageHud.instance.ShowMessage(kind, html, 0, null, false, true);
        }

        public static void ShowPlainText(string text)
        {
            if (MessageHud.instance == null) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }

        private static readonly AccessTools.FieldRef<Chat, float> ChatHideTimer = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");
    }

    // ---- Animations: play one of the player's own animation clips on Fuling ----
    // His model shares Valheim's humanoid skeleton, so a clip that drives armor/cape/torch bones still reads
    // right the moment it leaves the player. A temporary copy of his animator is made: his own clips are swapped
    // for whatever his pose needs that a player doesn't have (a running or idling version of his torch carry),
    // one slot is repurposed to play the emote, and the copy is dropped when the clip is done. Failing all that
    // — borrowing needs a player in view at session start, and a rubric hard-wired to one player's moves may not
    // suit another's — one of Fuling's own animations is borrowed instead.

    internal class EmotePlayer
    {
        private readonly Animator _animator;
        private readonly RuntimeAnimatorController _original;
        private readonly AnimationClip _stagger;
        private readonly Dictionary<AnimationClip, AnimationClip> _base = new Dictionary<AnimationClip, AnimationClip>();
        private static bool _loggedOwnClips;

        // Ready only once his animator and the stagger slot an emote borrows were both found.
        public bool Ready => _original != null && _stagger != null;

        public EmotePlayer(Animator fuling)
        {
            _animator = fuling;
            _original = fuling != null ? fuling.runtimeAnimatorController : null;
            if (_original == null) return;
            // Emotes play through this stagger slot, triggered by "stagger". Without it, Ready
            // stays false and no emote is borrowed.
            _stagger = _original.animationClips.FirstOrDefault(c => c != null && c.name.IndexOf("stagger", StringComparison.OrdinalIgnoreCase) >= 0);
            if (_stagger == null) Plugin.Log.LogWarning("Emotes: couldn't find the Fuling's stagger animation to borrow; he'll use his own moves.");
            // Static flag: the clip list is logged once per session, not once per spawn.
            if (!_loggedOwnClips)
            {
                _loggedOwnClips = true;
                Plugin.Log.LogInfo("Fuling's own animations: " + string.Join(", ",
                    _original.animationClips.Where(c => c != null).Select(c => c.name).Distinct()
                        .OrderBy(n => n).ToArray()));
            }
        }

        // The torch is held through whatever he is doing, and animation drives the arms — so these point his
        // torch-carry clips at animations the player actually has; without it he hoists a torch that lies flat
        // in his hand the moment he walks. Of his clips, those named for running play the player's run clip and
        // those named for idling play the idle; attack, sleep and death clips are left as they are.
        public void SetTorchPose(string runName, string idleName)
        {
            if (_original == null) return;
            AnimationClip run = Find(runName), idle = Find(idleName);
            var swapped = new List<string>();
            foreach (AnimationClip c in _original.animationClips.Where(c => c != null).Distinct())
            {
                // Splitting on non-alphanumerics gives whole words, so a name like "Attack_run" is
                // held back by "attack" before "run" is checked.
                var words = new HashSet<string>(Regex.Split(c.name.ToLowerInvariant(), "[^a-z0-9]+"));
                if (words.Contains("attack") || words.Contains("sleep") || words.Contains("dead") || words.Contains("death")) continue;
                // Run is checked before idle, so a clip named for both plays the run.
                if (run != null && words.Contains("run")) { _base[c] = run; swapped.Add(c.name + "->" + run.name); continue; }
                if (idle != null && words.Any(w => w == "idle" || w.StartsWith("idle")))
                { _base[c] = idle; swapped.Add(c.name + "->" + idle.name); }
            }
            Plugin.Log.LogInfo(swapped.Count > 0
                ? "Torch pose: " + string.Join(", ", swapped.ToArray())
                : $"Torch pose: nothing to swap (run '{runName}' found={run != null}, idle '{idleName}' found={idle != null}).");
            // Applies the torch swaps at once, with no emote.
            Apply(null);
        }

        private void Apply(AnimationClip emote)
        {
            if (_original == null) return;
            // With nothing to override, the original controller is put back rather than building
            // an empty override copy.
            if (_base.Count == 0 && emote == null) { if (_animator.runtimeAnimatorController != _original) _animator.runtimeAnimatorController = _original; return; }
            // A fresh override controller each time, so an earlier emote's slot never carries
            // over; the torch swaps in _base are added again.
            var oc = new AnimatorOverrideController(_original);
            foreach (var kv in _base) oc[kv.Key] = kv.Value;
            if (emote != null && _stagger != null) oc[_stagger] = emote;
            _animator.runtimeAnimatorController = oc;
        }

        private static List<AnimationClip> _playerClips;
        private static bool _loggedClips;

        // The player's own animation clips — deduped by name, the first of each kept, sorted by name. Read once
        // found, then kept: no sense walking the clip list every emote.
        public static List<AnimationClip> PlayerClips()
        {
            // An empty result isn't kept, so a call before the player's animator exists tries
            // again next time.
            if (_playerClips != null && _playerClips.Count > 0) return _playerClips;
            var clips = new List<AnimationClip>();
            var p = Player.m_localPlayer;
            var a = p != null ? p.GetComponentInChildren<Animator>() : null;
            if (a != null && a.runtimeAnimatorController != null)
                clips = a.runtimeAnimatorController.animationClips.Where(c => c != null).GroupBy(c => c.name)
                         .Select(g => g.First()).OrderBy(c => c.name).ToList();
            if (!_loggedClips && clips.Count > 0)
            {
                _loggedClips = true;
                Plugin.Log.LogInfo($"Player animations ({clips.Count}): " + string.Join(", ", clips.Select(c => c.name).ToArray()));
            }
            _playerClips = clips;
            return clips;
        }

        // Player movesets name their hand signals a little differently (GetOverHere vs come, ChallengeAccepted
        // vs challenge), and a hard-coded name in a fine list would otherwise miss on someone else's character.
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string> { { "comehere", "GetOverHere" }, { "challenge", "ChallengeAccepted" } };
        private static string Norm(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        public static AnimationClip Find(string wanted)
        {
            if (string.IsNullOrEmpty(wanted)) return null;
            string alias;
            // Names are normalized before the alias lookup, so "Come Here" and "come_here" both
            // map to GetOverHere.
            if (Aliases.TryGetValue(Norm(wanted), out alias)) wanted = alias;
            string w = Norm(wanted);
            // A substring match, so "wave" also finds longer names that contain it.
            var all = PlayerClips().Where(c => Norm(c.name).Contains(w)).ToList();
            if (all.Count == 0) return null;
            return all.FirstOrDefault(c => Norm(c.name) == w)                 // exact beats an emote variant beats the shortest
                ?? all.FirstOrDefault(c => c.name.IndexOf("emote", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? all.OrderBy(c => c.name.Length).First();
        }

        // Play one of the wanted animations if the player has it; choose at random among those they do.
        public AnimationClip TryPlay(IList<string> wanted, System.Random rng)
        {
            if (!Ready || wanted == null || wanted.Count == 0) return null;
            // Two wanted names can resolve to one clip; Distinct keeps that clip from getting
            // double odds.
            var found = wanted.Select(Find).Where(c => c != null).Distinct().ToList();
            if (found.Count == 0) { Plugin.Log.LogInfo("Emotes: none of [" + string.Join(", ", wanted) + "] matched a player animation. See the 'Player animations' log line for names."); return null; }
            var clip = found[rng.Next(found.Count)];
            Apply(clip);
            // Sets the trigger after the override is in place, so the stagger state plays the
            // emote clip.
            _animator.SetTrigger("stagger");
            Plugin.DebugLog("Fuling performs " + clip.name + ".");
            return clip;
        }

        public void Restore() => Apply(null);
    }

    // One-off experiment: compares bone names and tries the player's animation clips on Fuling, to learn how the
    // player's skeleton is built (whether his clips can drive Fuling's torso).
    internal static class EmoteExperiment
    {
        public static void Run(Animator fuling, EmotePlayer emotes, System.Random rng)
        {
            var log = Plugin.Log;
            var player = Player.m_localPlayer;
            var pa = player != null ? player.GetComponentInChildren<Animator>() : null;
            if (fuling == null || pa == null) { log.LogWarning("Emote test: no Fuling or no player."); return; }

            // Includes inactive transforms, so bones under hidden gear are counted too.
            var pBones = new HashSet<string>(pa.GetComponentsInChildren<Transform>(true).Select(t => t.name));
            var fBones = new HashSet<string>(fuling.GetComponentsInChildren<Transform>(true).Select(t => t.name));
            log.LogInfo($"Emote test: player rig humanoid={pa.isHuman}, Fuling rig humanoid={fuling.isHuman}. "
                + $"Bone names in common: {pBones.Count(fBones.Contains)} of the player's {pBones.Count}.");

            // Called first so the player's clip list gets logged even if the wave can't play.
            EmotePlayer.PlayerClips();
            var playing = emotes == null ? null : emotes.TryPlay(new[] { "wave" }, rng);
            log.LogInfo(playing != null ? "Emote test: playing '" + playing.name + "'." : "Emote test: couldn't play a wave.");
        }
    }

    // Everything BuildActor needs to put Fuling where he'll be seen: a camera to be out of, and — for Play
    // Space — where the player is, where they're looking, and what scene they're in.
    internal class Performance
    {
        public SceneKind Scene;
        public Vector3? SpawnAt;          // marked spot, or null for "wherever the camera line lands"
        public Vector3? FacePoint;        // where the player is looking (hit point, or a point out ahead)
        public Quaternion? SpawnRotation; // Play Space only: aim exactly where the player was looking
        public string SeatPose;           // Play Space only: adopt this seat pose on landing
        public string Line;
        public bool IsMilestone;
        public List<string> DeathChain;
        public bool EmoteTest;
        public bool? ForceTorch;             // emote test only: override SpawnWithTorch for this one
        public string ForcedEmote;                   // /fuling emote: this clip by name, not a random one
        public string ForcedHelmet;                  // /fuling costume: this helmet, not his own
        public bool ForceOutfit;                     // /fuling costume: the costume's model cosmetics, even the part set
        public bool Fitting;                         // the fitting rig's actor: own helmet and torch, no other cosmetic; Fuling stands
        public Action<string> FallbackToText;  // if this didn't work out
        public bool Puppet;                        // built by the asset poser: build him exactly as asked, don't load or save a grouping
        public string PuppetHelmet;                // the model to put on his head — "none", or "" for bare — when Puppet
        public List<string> PuppetOutfit;                // part prefab names for the set he wears when Puppet
        public bool PuppetTorch;                         // whether he holds his torch when Puppet
    }
}

/*
 * Drives the Fuling scenes for the local player from a per-frame Update. Each frame it checks, in
 * order, a one-time tombstone dance near a recorded death spot, a campfire check every five
 * seconds at night, and the random-scene timer, which picks among the enabled scene kinds. Every
 * path passes CanStage before spawning and hands a Performance to FulingActor.TrySpawn; Stage,
 * StartTombstone and StartCampfire each work out where the Fuling should stand. Fireplaces are
 * tracked in a static set filled by a Harmony patch on Fireplace.Awake and by FindLoadedFires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FulingHeckler
{
    internal class Scenes : MonoBehaviour
    {
        public static Scenes Instance;
        /// <summary>
        /// Used for the chance rolls and the random scene pick; spawn offsets use
        /// UnityEngine.Random instead.
        /// </summary>
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Negative means nothing is scheduled yet; the first Update with a local player schedules
        /// the first scene.
        /// </summary>
        private float _nextSceneAt = -1f;

        /// <summary>
        /// Matched against the faction enum's name, case-insensitively; creatures of these factions
        /// never count as enemies.
        /// </summary>
        private static readonly HashSet<string> CalmFactions = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Players", "AnimalsVeg", "PlayerSpawned", "Dverger", "TrainingDummy",
        };

        /// Nearby creatures that are alerted or have a target. Tamed creatures and calm factions don't count.
        private static bool EnemiesNearby(Player p, float range)
        {
            try
            {
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c == p || c is Player || c.IsDead()) continue;
                    if (Vector3.Distance(c.transform.position, p.transform.position) > range) continue;
                    if (c.IsTamed()) continue;
                    if (CalmFactions.Contains(c.GetFaction().ToString())) continue;
                    var ai = c.GetBaseAI();
                    if (ai == null) continue;
                    // A creature counts only when its AI is alerted or has a target; idle hostiles
                    // in range don't block a scene.
                    if (ai.IsAlerted() || ai.HaveTarget()) return true;
                }
            }
            catch { }
            // Any exception during the scan is treated as no enemies.
            return false;
        }

        /// Whether a Fuling may appear right now; if not, why not.
        public bool CanStage(Player p, out string reason)
        {
            // Checks run in this order and the first that fails supplies the reason; a dead player
            // who is also swimming reports "dead or teleporting".
            reason = null;
            if (FulingActor.Current != null) { reason = "a Fuling is already out"; return false; }
            if (FulingActor.PuppetNear(p.transform.position, 100f)) { reason = "another player's goblin is out nearby"; return false; }
            if (p.IsDead() || p.IsTeleporting()) { reason = "dead or teleporting"; return false; }
            // Any position above 1000 m height is treated as a dungeon.
            if (p.transform.position.y > 1000f) { reason = "in a dungeon"; return false; }
            if (p.IsSwimming()) { reason = "swimming"; return false; }
            if (p.InBed()) { reason = "in bed"; return false; }
            if (p.IsAttached()) { reason = "sitting, on a cart or at a ship's helm"; return false; }
            if (p.GetStandingOnShip() != null) { reason = "on a boat"; return false; }
            if (EnemiesNearby(p, 35f)) { reason = "enemies nearby"; return false; }
            return true;
        }

        private void Awake() => Instance = this;

        /// A random gap between the configured min and max minutes.
        private void ScheduleNext()
        {
            // Min and max are sorted first, so swapped settings still work: min 10 and max 4 give
            // a gap of 4 to 10 minutes, i.e. 240 to 600 seconds from now.
            var lo = Mathf.Min(Plugin.SceneMinutesMin.Value, Plugin.SceneMinutesMax.Value);
            var hi = Mathf.Max(Plugin.SceneMinutesMin.Value, Plugin.SceneMinutesMax.Value);
            _nextSceneAt = Time.time + UnityEngine.Random.Range(lo, hi) * 60f;
            Plugin.DebugLog($"Next random scene in {(_nextSceneAt - Time.time) / 60f:0.0} minutes.");
        }

        /// The death scene calls this so the tombstone has somewhere to be.
        public void RecordDeath(Vector3 position)
        {
            // A new death replaces the old spot and re-arms the tombstone check, even if the
            // previous one never fired.
            _deathPos = position;
            _deathTime = Time.time;
            _tombstoneTried = false;
        }

        /// A Fuling's on its way to the grave: gifts hold off until it's had its say there.
        public bool HeadingBackToGrave => _deathPos.HasValue && Time.time - _deathTime < 1800f && !_tombstoneTried;

        /// <summary>
        /// Set by RecordDeath and cleared by Update after 1800 seconds; the tombstone logic only
        /// runs while it has a value.
        /// </summary>
        private Vector3? _deathPos;
        private float _deathTime;
        /// <summary>
        /// Set the first time the player enters the 22–45 m ring, so each death gets at most one
        /// roll.
        /// </summary>
        private bool _tombstoneTried;

        private float _nextCampfireCheck;
        /// <summary>
        /// No campfire scene starts before this time; a qualifying fire pushes it 1200 seconds
        /// ahead.
        /// </summary>
        private float _campfireCooldownUntil;

        private void Update()
        {
            if (!Plugin.Enabled.Value) return;
            var p = Player.m_localPlayer;
            if (p == null) return;

            if (_nextSceneAt < 0f) ScheduleNext();

            // Only while the player is alive, so lying dead near the spot triggers nothing.
            if (_deathPos.HasValue && !_tombstoneTried && !p.IsDead())
            {
                // After 1800 seconds the death spot is forgotten, which also turns
                // HeadingBackToGrave false.
                if (Time.time - _deathTime > 1800f) _deathPos = null;
                else
                {
                    var d = Vector3.Distance(p.transform.position, _deathPos.Value);
                    // Both ends are exclusive: at 22 m or closer, or at 45 m or farther, nothing
                    // happens.
                    if (d < 45f && d > 22f)
                    {
                        // The flag is set before the chance roll and CanStage, so a failed roll or
                        // a blocked stage still uses up this death's chance.
                        _tombstoneTried = true;
                        if (Plugin.TombstoneDancer.Value && _rng.NextDouble() < Plugin.TombstoneChance.Value && CanStage(p, out _))
                            StartTombstone(p, _deathPos.Value);
                        else Plugin.DebugLog("Tombstone Dancer skipped this time.");
                    }
                }
            }

            // Campfire Squatter: at night, a lit campfire within 50 m but more than 25 m from the player.
            if (Plugin.CampfireEnabled.Value && Time.time >= _nextCampfireCheck)
            {
                // The throttle advances on every check, even when the rest is skipped, so the fire
                // search runs at most once every five seconds.
                _nextCampfireCheck = Time.time + 5f;
                if (Time.time >= _campfireCooldownUntil && FulingActor.IsNight() && !p.IsDead())
                {
                    var fire = NearestLitFire(p, 50f);
                    if (fire.HasValue && Vector3.Distance(p.transform.position, fire.Value) > 25f)
                    {
                        _campfireCooldownUntil = Time.time + 1200f; // 20 min whether it stands or not
                        if (_rng.NextDouble() < Plugin.CampfireChance.Value && CanStage(p, out _))
                            StartCampfire(p, fire.Value);
                        else Plugin.DebugLog("Campfire Squatter skipped this time.");
                    }
                }
            }

            // Random scenes wait for their timer; the tombstone and campfire checks above run
            // regardless of it.
            if (!Plugin.RandomScenes.Value || Time.time < _nextSceneAt) return;
            if (!CanStage(p, out var reason))
            {
                Plugin.DebugLog("Random scene postponed: " + reason + ".");
                // A blocked scene retries in 30 seconds rather than waiting a whole new gap.
                _nextSceneAt = Time.time + 30f;
                return;
            }

            var available = new List<SceneKind>();
            if (Plugin.LurkerEnabled.Value) available.Add(SceneKind.Lurker);
            if (Plugin.RedLightEnabled.Value) available.Add(SceneKind.RedLight);
            if (Plugin.CopycatEnabled.Value) available.Add(SceneKind.Copycat);
            // The coin thief is offered only when CoinTheft.CoinsCarried reports at least
            // ThiefMinCoins.
            if (Plugin.ThiefEnabled.Value && CoinTheft.CoinsCarried(p) >= Plugin.ThiefMinCoins.Value) available.Add(SceneKind.CoinThief);
            // The gifter also needs room on the player, per Gifts.HasRoom, and no pending grave
            // visit.
            if (Rules.GifterEnabled && Gifts.HasRoom(p, out _) && !HeadingBackToGrave) available.Add(SceneKind.Gifter);
            // Each available kind is equally likely; with none available nothing is staged, but
            // the next gap is still scheduled.
            if (available.Count > 0) Stage(p, available[_rng.Next(available.Count)]);
            // Rescheduled whether or not Stage found a spot or the spawn succeeded.
            ScheduleNext();
        }


        /// Every fireplace that has woken up, registered by a patch rather than found by scanning each time.
        internal static readonly HashSet<Fireplace> Fires = new HashSet<Fireplace>();

        [HarmonyPatch(typeof(Fireplace), "Awake")]
        private static class FireplaceAwake
        {
            /// <summary>
            /// Every fireplace is added as it wakes; destroyed ones remain in the set until
            /// NearestLitFire prunes them.
            /// </summary>
            private static void Postfix(Fireplace __instance) => Fires.Add(__instance);
        }

        /// Picks up the fireplaces that are already loaded.
        internal static void FindLoadedFires()
        {
            // Adds fireplaces already in the scene; the set ignores any that the Awake postfix
            // already added.
            foreach (var f in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)) Fires.Add(f);
        }

        /// A fire piece that isn't hung from a ceiling.
        private static bool IsCampfire(Fireplace f)
        {
            var piece = f.GetComponentInParent<Piece>();
            // A fire with no Piece in its parents, or whose comfort group isn't Fire, is rejected.
            if (piece == null || piece.m_comfortGroup != Piece.ComfortGroup.Fire) return false;
            var name = Utils.GetPrefabName(piece.gameObject);
            // Pieces whose prefab name contains "ceiling", in any case, are excluded.
            return name.IndexOf("ceiling", StringComparison.OrdinalIgnoreCase) < 0;
        }


        /// The nearest fire that's lit and worth squatting at, within the given distance.
        public static Vector3? NearestLitFire(Player p, float range)
        {
            try
            {
                Vector3? best = null;
                // Starting the best distance at range limits results to fires within range; fires
                // met at 40 m and then at 30 m end with the 30 m one.
                var bestDist = range;
                // Destroyed Unity objects compare equal to null, so their entries are dropped
                // before the loop.
                Fires.RemoveWhere(f => f == null);
                foreach (var f in Fires)
                {
                    var d = Vector3.Distance(f.transform.position, p.transform.position);
                    // Distance is full 3D; a fire at exactly the current best distance replaces
                    // it, since only greater distances are skipped.
                    if (d > bestDist || !f.IsBurning() || !IsCampfire(f)) continue;
                    best = f.transform.position;
                    bestDist = d;
                }
                return best;
            }
            catch { return null; }
        }

        /// Finds a spot around the player for the given scene and spawns the Fuling there.
        public bool Stage(Player p, SceneKind kind)
        {
            Vector3 spawnAt;
            bool found;
            // Each kind passes FindPointAround its own first pair of numbers and a second pair;
            // Lurker's second pair comes from the LurkerDistance settings, sorted so swapped
            // values still work, while the others are fixed.
            switch (kind)
            {
                case SceneKind.Lurker:
                    var lo = Mathf.Min(Plugin.LurkerDistanceMin.Value, Plugin.LurkerDistanceMax.Value);
                    var hi = Mathf.Max(Plugin.LurkerDistanceMin.Value, Plugin.LurkerDistanceMax.Value);
                    found = FulingActor.FindPointAround(p, 70f, 140f, lo, hi, out spawnAt);
                    break;
                case SceneKind.RedLight:
                    found = FulingActor.FindPointAround(p, 155f, 180f, 22f, 28f, out spawnAt);
                    break;
                case SceneKind.Copycat:
                    found = FulingActor.FindPointAround(p, 0f, 30f, 12f, 18f, out spawnAt);
                    break;
                case SceneKind.Gifter:
                    found = FulingActor.FindPointAround(p, 150f, 180f, 18f, 24f, out spawnAt);
                    break;
                case SceneKind.CoinThief:
                    found = FulingActor.FindPointAround(p, 60f, 120f, 14f, 20f, out spawnAt);
                    break;
                // Tombstone and Campfire have their own Start methods and fall through to false
                // here.
                default: return false;
            }
            if (!found) { Plugin.DebugLog(kind + ": no dry ground to stand on nearby."); return false; }
            Plugin.Log.LogInfo("Scene: " + kind + ".");
            // The result is TrySpawn's; Line is always empty for these scenes.
            return FulingActor.TrySpawn(p, new Performance { Scene = kind, SpawnAt = spawnAt, Line = "" });
        }


        /// The dance on the player's own grave, a step away from it.
        public bool StartTombstone(Player p, Vector3 grave)
        {
            // A step from the grave, dropped onto the ground below.
            var ring = UnityEngine.Random.insideUnitCircle.normalized * 1.2f;
            // The point lies 1.2 m from the grave horizontally, in a random direction.
            var at = grave + new Vector3(ring.x, 0f, ring.y);
            // Cast from 1.5 m above down to 15 m onto solid layers; with no hit the point keeps
            // the grave's height.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 15f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
                at = hit.point;
            Plugin.Log.LogInfo("Scene: Tombstone Dancer.");
            return FulingActor.TrySpawn(p, new Performance { Scene = SceneKind.Tombstone, SpawnAt = at, Line = "" });
        }


        private const float SeatRange = 4.5f;

        /// The campfire squat: on a seat near the fire if there is one, with the seat's own pose;
        /// otherwise standing a little off to the side of the fire, facing it.
        public bool StartCampfire(Player p, Vector3 fire)
        {
            // A seat takes priority; rotation and pose come from the chair, and no face point is
            // set.
            if (FindSeat(fire, out var seat, out var facing, out var pose))
            {
                Plugin.Log.LogInfo("Scene: Campfire Squatter, on a seat (" + pose + ").");
                return FulingActor.TrySpawn(p, new Performance { Scene = SceneKind.Campfire, SpawnAt = seat, SpawnRotation = facing, SeatPose = pose, ForceTorch = false, Line = "" });
            }

            // Horizontal vector from the fire toward the player.
            var away = p.transform.position - fire; away.y = 0f;
            // With the player within 0.1 m of the fire horizontally (square under 0.01), world
            // forward is used instead.
            var dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            // Turned up to 60° either way and placed 1.7 m out, then dropped to the ground: a
            // player due north of the fire gets a spot within 60° of north.
            dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f) * dir;
            var at = fire + dir * 1.7f;
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 15f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
                at = hit.point;
            Plugin.Log.LogInfo("Scene: Campfire Squatter.");
            return FulingActor.TrySpawn(p, new Performance { Scene = SceneKind.Campfire, SpawnAt = at, FacePoint = fire, ForceTorch = false, Line = "" });
        }


        /// The nearest free chair or throne within SeatRange of the fire and roughly level with it:
        /// its position, the way it's facing and which pose, or false.
        private static bool FindSeat(Vector3 fire, out Vector3 seat, out Quaternion facing, out string pose)
        {
            // Outputs are reset, so a false return leaves zeros and a null pose.
            seat = Vector3.zero; facing = Quaternion.identity; pose = null;
            var best = float.MaxValue;
            // A chair with several colliders turns up several times; the set lets each be judged
            // once.
            var found = new HashSet<Chair>();
            try
            {
                foreach (var col in Physics.OverlapSphere(fire, SeatRange, LayerMask.GetMask("piece", "piece_nonsolid", "Default")))
                {
                    var chair = col != null ? col.GetComponentInParent<Chair>() : null;
                    // Chairs with no attach point, on a ship or in use are skipped.
                    if (chair == null || !found.Add(chair) || chair.m_attachPoint == null || chair.m_inShip || chair.IsInUse()) continue;
                    var animation = SeatAnimation(chair.m_attachAnimation);
                    if (animation == null) continue;
                    var p = chair.m_attachPoint.position;
                    // Distance is horizontal; height only counts through the 2 m check below.
                    var d = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(fire.x, 0f, fire.z));
                    // A seat must be 0.8 to 4.5 m out and within 2 m of the fire's height; a chair
                    // 3 m out and 0.5 m higher beats one 4 m out.
                    if (d < 0.8f || d > SeatRange || Mathf.Abs(p.y - fire.y) > 2f || d >= best) continue;
                    best = d;
                    seat = p;
                    // Only the attach point's yaw is kept, so the Fuling sits upright even on a
                    // tilted chair.
                    facing = Quaternion.Euler(0f, chair.m_attachPoint.rotation.eulerAngles.y, 0f);
                    pose = animation;
                }
            }
            catch (Exception e) { Plugin.DebugLog("Campfire Squatter: couldn't look for seats (" + e.Message + ")."); }
            // pose is set only alongside a winning seat, so it doubles as the success flag.
            return pose != null;
        }

        /// <summary>
        /// Maps a chair's attach animation to the pose to play; any other animation yields null and
        /// the chair is skipped.
        /// </summary>
        private static string SeatAnimation(string attach)
        {
            switch (attach)
            {
                case "attach_chair": return "Player_Sit_Chair";
                case "attach_throne": return "Sit_Throne_Idle";
                default: return null;
            }
        }
    }
}

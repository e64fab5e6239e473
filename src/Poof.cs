/*
 * Plays smoke-puff effects at a position by copying effect prefabs from the scene's prefab
 * registry. At takes a name list, logs once the effect names that look usable, and hands each name
 * to PlayOne, which builds the copy under a hidden staging object, moves it into the world, starts
 * its particles and optional sound, and schedules its destruction. Unknown names and failures are
 * logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FulingHeckler
{
    /// A puff of smoke at a position, made from one or more named effect prefabs.
    /// Each copy is instantiated under an inactive staging object and stripped before it is
    /// released into the world, so it never wakes up as the live prefab would.
    internal static class Poof
    {
        /// <summary>
        /// Seconds each copy lives before Destroy removes it, whether or not its particles have
        /// finished.
        /// </summary>
        private const float Lifetime = 8f;
        /// <summary>
        /// Created on first use, kept inactive and carried across scene loads, so every copy made
        /// under it starts out inactive.
        /// </summary>
        private static GameObject _staging;
        /// <summary>
        /// Names already warned about, case-insensitively, so a bad name logs one warning rather
        /// than one per puff.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool _loggedCandidates;

        public static void At(Vector3 position, string effectList)
        {
            if (!Plugin.PoofEnabled.Value) return;
            LogCandidatesOnce();
            // Each name plays on its own; a missing or failing effect doesn't stop the rest of the
            // list.
            foreach (var effect in NameList.Parse(effectList)) PlayOne(effect, position);
        }

        private static void PlayOne(string name, Vector3 position)
        {
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null)
                {
                    if (_warned.Add(name)) Plugin.Log.LogWarning("Smoke puff: no effect called '" + name + "'. See the 'Effects you could use' log line for real names.");
                    return;
                }
                if (_staging == null)
                {
                    _staging = new GameObject("FulingHeckler_PoofStaging");
                    _staging.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_staging);
                }
                // Instantiating under the inactive parent keeps the copy inactive, so its
                // components don't run Awake or OnEnable before Gear.Strip is applied.
                var fx = UnityEngine.Object.Instantiate(prefab, _staging.transform, /*worldPositionStays:*/ false);
                Gear.Strip(fx);
                // Detaching from the staging object puts the copy into the scene; position,
                // rotation and scale are then set explicitly rather than inherited.
                fx.transform.SetParent(null, false);
                fx.transform.position = position;
                fx.transform.rotation = Quaternion.identity;
                // Size scales the prefab's own scale: a prefab at (1,1,1) with PoofSize 2 plays at
                // (2,2,2).
                fx.transform.localScale = prefab.transform.localScale * Plugin.PoofSize.Value;
                foreach (var particles in fx.GetComponentsInChildren<ParticleSystem>(true)) particles.Play(true);
                foreach (var audio in fx.GetComponentsInChildren<AudioSource>(true))
                {
                    // With sound off each source is disabled; with it on each is played
                    // explicitly.
                    audio.enabled = Plugin.PoofSound.Value;
                    if (audio.enabled) audio.Play();
                }
                UnityEngine.Object.Destroy(fx, Lifetime);
                Plugin.DebugLog("Smoke puff: " + prefab.name + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Smoke puff '" + name + "' failed (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        /// Once per session, list the effect prefabs the world knows, so a wrong name is cheap to fix.
        private static void LogCandidatesOnce()
        {
            if (_loggedCandidates || ZNetScene.instance == null) return;
            // The flag is set before the lookup, so the list is attempted only once even if it
            // throws; it stays unset only while ZNetScene doesn't exist yet.
            _loggedCandidates = true;
            try
            {
                var prefabs = ZNetScene.instance.m_prefabs;
                if (prefabs == null) return;
                var keys = new[] { "odin", "smoke", "poof", "puff", "spawn", "despawn", "teleport", "ghost", "vanish" };
                // Keeps names starting with "vfx" or "fx" that contain any keyword, all
                // case-insensitive, then removes duplicates and sorts them.
                var names = prefabs
                    .Where(p => p != null)
                    .Select(p => p.name)
                    .Where(n => (n.StartsWith("vfx", StringComparison.OrdinalIgnoreCase) || n.StartsWith("fx", StringComparison.OrdinalIgnoreCase))
                                && keys.Any(k => n.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToArray();
                Plugin.Log.LogInfo("Effects you could use in 'Arrival Effects' / 'Exit Effects': " + (names.Length > 0 ? string.Join(", ", names) : "none found"));
            }
            catch { }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace FulingHeckler
{
    /// The world sounds. His voice is recorded by a human; nothing here makes a computer do it. Put .ogg/.wav/.mp3
    /// files into a folder under the mod's sounds folder and he picks one at random when that moment happens.
    /// Empty folders stay quiet. Press "Reload Sounds" in the F1 menu after changing files.
    ///
    /// FulingHeckler_sounds/ (next to the mod's DLL)
    ///   arrive      he yells one of these as he runs over
    ///   taunt       when he does his bit (emote, swing, play dead)
    ///   flee        when you get too close
    ///   poof        he vanishes in smoke
    ///   dance       while he dances on your grave
    ///   caught      you catch him dancing or by your fire   (falls back to flee)
    ///   spotted     you spot the Lurker                  (falls back to flee)
    ///   bored       the Lurker giving up
    ///   boo         the Red Light Green Light BOO          (falls back to taunt)
    ///   steal       the coin thief grabs your coins       (falls back to taunt)
    ///   coin_drop   each coin hitting the ground while he runs  (falls back to the game's own coin sound)
    ///   gift        the gifter giggles as he slips things into your pockets  (falls back to nothing)
    internal class Sounds : MonoBehaviour
    {
        /// One folder per moment, one file per sound you want him to have. An empty folder means silence, unless the
        /// game has a sound that means the same thing, which he borrows.
        public static Sounds Instance;

        /// <summary>
        /// Filled only by LoadAll. A moment with no entry, as before the first load ends, is
        /// treated the same as an empty folder.
        /// </summary>
        private readonly Dictionary<SoundMoment, List<AudioClip>> _clips = new Dictionary<SoundMoment, List<AudioClip>>();
        private readonly System.Random _rng = new System.Random();
        private UnityEngine.Audio.AudioMixerGroup _sfxGroup;
        private bool _lookedForMixer;
        /// <summary>
        /// Set for the whole of LoadAll, so a Reload pressed while files are still loading is
        /// dropped rather than queued.
        /// </summary>
        private bool _loading;

        // The game's own clips, which he borrows when the player hasn't made one of his own. Once found they are kept.
        private static readonly Dictionary<SoundMoment, AudioClip[]> _gameClips = new Dictionary<SoundMoment, AudioClip[]>();

        public static string  Folder
        {
            // Worked out once and kept, so a folder created later in another candidate place is
            // not picked up until the next start.
            get { return _folder ?? (_folder = FindFolder()); }
        }
        private static string _folder;

        private void Awake()
        {
            Instance = this;
            // Folders are made before loading so every moment has a place to look, even on first
            // start.
            EnsureFolders();
            Reload();
        }

        /// The folder one kind of moment's sounds live in. Coin drop's folder is "coin_drop"; every other one is its
        /// enum name, lowercased.
        public static string FolderFor(SoundMoment m)
        {
            return Path.Combine(Folder, FolderName(m));
        }

        /// The folder the mod's sounds live in: "FulingHeckler_sounds" next to its DLL, under BepInEx/scripts or
        /// anywhere under the plugins folder, whichever exists first. If none exists, the one next to the DLL is used,
        /// and BepInEx/config only when the DLL's location is unknown.
        private static string FindFolder()
        {
            // Kept apart from the candidates so the folder next to the DLL is still the answer
            // when none of them exist yet.
            string shipped = null;
            var candidates = new List<string>();
            try
            {
                var dllPath = Plugin.Instance != null ? Plugin.Instance.Info.Location : null;
                if (string.IsNullOrEmpty(dllPath)) dllPath = typeof(Sounds).Assembly.Location;
                if (!string.IsNullOrEmpty(dllPath)) candidates.Add(shipped = Path.Combine(Path.GetDirectoryName(dllPath), "FulingHeckler_sounds"));
            }
            catch { }
            try
            {
                candidates.Add(Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "scripts"), "FulingHeckler_sounds"));
                // Searched through every subfolder; if several match, the first one the file
                // system lists wins.
                if (Directory.Exists(BepInEx.Paths.PluginPath)) candidates.AddRange(Directory.GetDirectories(BepInEx.Paths.PluginPath, "FulingHeckler_sounds", SearchOption.AllDirectories));
            }
            catch { }
            // Candidates are tried in order: next to the DLL, BepInEx/scripts, then under plugins.
            return candidates.FirstOrDefault(Directory.Exists) ?? shipped ?? Path.Combine(BepInEx.Paths.ConfigPath, "FulingHeckler_sounds");
        }

        private static string[] AudioFiles(string dir)
        {
            if (dir == null || !Directory.Exists(dir)) return new string[0];
            // Files with other extensions are skipped. Sorting keeps the load order and log the
            // same from run to run.
            return Directory.GetFiles(dir).Where(f => TypeFor(f) != AudioType.UNKNOWN).OrderBy(f => f).ToArray();
        }

        private static string FolderName(SoundMoment m)
        {
            // Spelled out because lowercasing the enum name would give "coindrop".
            return m == SoundMoment.CoinDrop ? "coin_drop" : m.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Fallbacks go one level only: Flee and Taunt have none, so Pick cannot loop.
        /// </summary>
        private static SoundMoment? FallbackFor(SoundMoment m)
        {
            switch (m)
            {
                case SoundMoment.Caught: case SoundMoment.Spotted: return SoundMoment.Flee;
                case SoundMoment.Boo: case SoundMoment.Steal: return SoundMoment.Taunt;
                default: return null;
            }
        }

        /// Folders he can ship with, so you can see where to put things without opening anything else
        private static void EnsureFolders()
        {
            try
            {
                // Every enum value gets a folder, so a new moment's folder appears on the next
                // start.
                foreach (SoundMoment m in Enum.GetValues(typeof(SoundMoment)))
                    Directory.CreateDirectory(FolderFor(m));
                // Rewritten on every start, so edits made to this file are lost.
                File.WriteAllText(Path.Combine(Folder, "README.txt"),
                    "His voice. The mod comes with its author's recordings here; to change them, replace or add files (.ogg, .wav or .mp3;\n" +
                    "short, mono, trimmed tight works best). An empty folder = silence (or the one in brackets below).\n" +
                    "Keep a copy of your own: updating the mod in a mod manager puts its original recordings back.\n" +
                    "Several files in a folder = he picks one at random each time.\n" +
                    "After adding or changing files, press 'Reload Sounds' in the F1 menu (8 - Smoke & Sounds). No restart needed.\n" +
                    "\n" +
                    "  arrive/     he yells one of these as he runs over\n" +
                    "  taunt/      when he does his bit (emote, swing, play dead)\n" +
                    "  poof/       as he vanishes in smoke\n" +
                    "  flee/       when you get too close and he bolts\n" +
                    "\n" +
                    "Scenes (if a folder is empty, the one in brackets is used instead):\n" +
                    "  dance/      while he dances on your grave; clips play one after another (music, humming...)\n" +
                    "  caught/     when you catch him dancing or by your fire     [flee]\n" +
                    "  spotted/    when you spot the Lurker                         [flee]\n" +
                    "  bored/      when the Lurker gives up and leaves\n" +
                    "  boo/        the Red Light Green Light BOO                   [taunt]\n" +
                    "\n" +
                    "Coin thief:\n" +
                    "  steal/      when he grabs your coins                        [taunt]\n" +
                    "  coin_drop/  each coin hitting the ground as he runs           [the game's own coin sound]\n" +
                    "\n" +
                    "Gifter:\n" +
                    "  gift/       his giggle as he slips things into your pockets\n" +
                    "  (caught/ is used when you catch him)\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't create the sounds folder: " + e.Message); }
        }

        public void Reload()
        {
            if (_loading) return;
            StartCoroutine(LoadAll());
        }

        private IEnumerator LoadAll()
        {
            _loading = true;
            // Built apart and swapped in at the end, so sounds keep playing from the old set while
            // files load over several frames.
            var fresh = new Dictionary<SoundMoment, List<AudioClip>>();
            int total = 0;
            foreach (SoundMoment m in Enum.GetValues(typeof(SoundMoment)))
            {
                var list = new List<AudioClip>();
                foreach (var file in AudioFiles(FolderFor(m)))
                {
                    var type = TypeFor(file);
                    // UnityWebRequest needs an absolute file URI; going through Uri also escapes
                    // spaces in the path.
                    using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(Path.GetFullPath(file)).AbsoluteUri, type))
                    {
                        yield return req.SendWebRequest();
                        if (!string.IsNullOrEmpty(req.error))
                        {
                            Plugin.Log.LogWarning("Sound '" + Path.GetFileName(file) + "' couldn't be loaded: " + req.error);
                            // One bad file is skipped and the rest of the folder still loads;
                            // leaving the using block disposes the request.
                            continue;
                        }
                        var clip = DownloadHandlerAudioClip.GetContent(req);
                        // A clip of zero length counts as a failure, not as silence.
                        if (clip == null || clip.length <= 0f) { Plugin.Log.LogWarning("Sound '" + Path.GetFileName(file) + "' is empty or not a supported format."); continue; }
                        // Named after the file so the debug log shows which recording played.
                        clip.name = Path.GetFileNameWithoutExtension(file);
                        list.Add(clip);
                    }
                }
                fresh[m] = list;
                total += list.Count;
            }
            // The old clips are destroyed only once the new set is complete.
            foreach (var clip in _clips.Values.SelectMany(l => l)) if (clip != null) Destroy(clip);
            _clips.Clear();
            foreach (var kv in fresh) _clips[kv.Key] = kv.Value;
            // Example: "Sounds loaded: arrive 2, flee 1 (in …)", or "none" when every folder is
            // empty.
            Plugin.Log.LogInfo("Sounds loaded: " + string.Join(", ", _clips.Where(kv => kv.Value.Count > 0).Select(kv => FolderName(kv.Key) + " " + kv.Value.Count).DefaultIfEmpty("none").ToArray()) + " (in " + Folder + ").");
            _loading = false;
            if (total == 0) Plugin.DebugLog("No custom sounds yet; he stays quiet.");
        }

        private static AudioType TypeFor(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        private AudioClip Pick(SoundMoment m)
        {
            List<AudioClip> list;
            // Order: own clips, then the fallback folder, then the game's clip. Example: caught
            // empty, flee has 3, so one of flee's 3 is picked.
            if (_clips.TryGetValue(m, out list) && list.Count > 0) return list[_rng.Next(list.Count)];
            var fallback = FallbackFor(m);
            if (fallback.HasValue) return Pick(fallback.Value);
            // Nothing of his own for this moment: the game's version of the same sound, if there is one.
            var game = GameClips(m);
            return game != null && game.Length > 0 ? game[_rng.Next(game.Length)] : null;
        }

        /// The game's own clips for a moment, straight off the game's prefab, or null when there aren't any. (Before
        /// the game has loaded there's nothing to look at, so this is checked again next time the same moment comes
        /// round rather than being remembered as "none".)
        private static AudioClip[] GameClips(SoundMoment m)
        {
            // CoinDrop is the only moment with a game counterpart; the rest return null here.
            var name = m == SoundMoment.CoinDrop ? "sfx_coins_placed" : null;
            if (name == null) return null;
            AudioClip[] clips;
            // Once the prefab is found, its result is remembered, even an empty one.
            if (_gameClips.TryGetValue(m, out clips)) return clips;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            var sfx = prefab != null ? prefab.GetComponent<ZSFX>() : null;
            if (sfx == null) return null; // not loaded yet, or renamed; look again later
            // An empty array rather than null, so "the game has none" is remembered and not looked
            // up again.
            return _gameClips[m] = sfx.m_audioClips ?? new AudioClip[0];
        }

        /// Keeps one of his clips playing on an AudioSource of its own under whoever makes the noise: while a clip is
        /// still playing nothing happens, so a coroutine can call this again and again to play clip after clip.
        public void KeepPlaying(GameObject who, SoundMoment m)
        {
            if (!Plugin.SoundsEnabled.Value || who == null) return;
            var src = LoopSource(who);
            // The clip lives on its own child source, so one-shots from PlayOn on the same object
            // never make it look busy.
            if (src.isPlaying) return; // still going: don't restart it
            var clip = Pick(m);
            if (clip == null) return;
            src.clip = clip;
            // Volume is read on each play, so a change takes effect from the next clip.
            src.volume = Plugin.SoundVolume.Value;
            src.Play();
        }

        public void StopLoop(GameObject who)
        {
            var t = who != null ? who.transform.Find("FulingHeckler_LoopAudio") : null;
            var src = t != null ? t.GetComponent<AudioSource>() : null;
            if (src != null) src.Stop();
        }

        private AudioSource LoopSource(GameObject who)
        {
            // Found by name, so each object gets at most one loop source, which is reused.
            var t = who.transform.Find("FulingHeckler_LoopAudio");
            if (t == null)
            {
                var go = new GameObject("FulingHeckler_LoopAudio");
                // Local position kept at zero, so the source sits on the object and moves with it.
                go.transform.SetParent(who.transform, false);
                var src = go.AddComponent<AudioSource>();
                Setup(src);
                return src;
            }
            return t.GetComponent<AudioSource>();
        }

        /// Plays a clip from whoever is making the noise, on an AudioSource attached to him, so it moves with him and
        /// goes through the game's effects channel.
        public void PlayOn(GameObject who, SoundMoment m)
        {
            if (!Plugin.SoundsEnabled.Value || who == null) return;
            var clip = Pick(m);
            if (clip == null) return;
            // Whatever AudioSource the object already has is reused and given the settings below.
            var src = who.GetComponent<AudioSource>();
            if (src == null) src = who.AddComponent<AudioSource>();
            Setup(src);
            // PlayOneShot lets overlapping clips finish instead of cutting each other off.
            src.PlayOneShot(clip, Plugin.SoundVolume.Value);
            Plugin.DebugLog("Sound (" + m + "): " + clip.name);
        }

        public void PlayAt(Vector3 position, SoundMoment m)
        {
            if (!Plugin.SoundsEnabled.Value) return;
            var clip = Pick(m);
            if (clip == null) return;
            // A standalone object, so the sound stays where it happened.
            var go = new GameObject("FulingHeckler_Sound");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            Setup(src);
            src.PlayOneShot(clip, Plugin.SoundVolume.Value);
            // Half a second past the clip's end, then the object is removed.
            Destroy(go, clip.length + 0.5f);
            Plugin.DebugLog("Sound (" + m + "): " + clip.name);
        }

        private void Setup(AudioSource src)
        {
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            // Linear falloff: full volume within 4 m, silent past 45 m. Example: at 24.5 m it
            // plays at half, (45 − 24.5) / (45 − 4).
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 4f;
            src.maxDistance = 45f;
            // No pitch shift when he runs past.
            src.dopplerLevel = 0f;
            var group = SfxGroup();
            // With no group found, the source keeps whatever output it already had.
            if (group != null) src.outputAudioMixerGroup = group;
        }

        /// The channel the game's own sound effects come out of, taken from the first of the game's 'sfx_' prefabs that
        /// has one. Looked for once the game has loaded; null if nothing could be found, in which case the clip simply
        /// plays at the ordinary master volume.
        private AudioMixerGroup SfxGroup()
        {
            if (_lookedForMixer) return _sfxGroup;
            // Nothing is remembered yet, so the search runs again once the game's scene exists.
            if (ZNetScene.instance == null) return null; // try again next time, once the game has loaded
            // Set before searching, so a failed or fruitless search is not repeated and the log
            // line below is written once.
            _lookedForMixer = true;
            try
            {
                var prefabs = ZNetScene.instance.m_prefabs;
                if (prefabs != null)
                    foreach (var p in prefabs.Where(p => p != null && p.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Inactive children are searched too, since prefabs are not active objects
                        // in the scene.
                        var src = p.GetComponentInChildren<AudioSource>(true);
                        if (src != null && src.outputAudioMixerGroup != null) { _sfxGroup = src.outputAudioMixerGroup; break; }
                    }
            }
            catch { }
            Plugin.Log.LogInfo(_sfxGroup != null
                ? "Custom sounds use the game's '" + _sfxGroup.name + "' volume channel."
                : "Custom sounds couldn't find the game's effects channel; they follow master volume only.");
            return _sfxGroup;
        }
    }

    /// The moments he has a sound for; each has a folder of its own.
    public enum SoundMoment { Arrive, Taunt, Poof, Flee, Dance, Caught, Spotted, Bored, Boo, Steal, CoinDrop, Gift }
}

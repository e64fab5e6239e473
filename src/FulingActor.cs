/*
 * Puts a local-only, animated goblin visitor into the scene: a copy of a creature prefab's
 * Animator subtree, reparented under a fresh wrapper object that carries this component. The
 * static _current holds the one visitor of your own, and the Puppets table holds copies that
 * mirror other players' visitors. TrySpawn finds a spot, builds the copy, dresses it and prepares
 * the animator. Unity then calls Start, which sets a lifetime, may open a VisitCaster broadcast,
 * and launches one scene coroutine that moves through MoveToward and speaks through TrySayLine;
 * the Set*, Sfx* and emote helpers act locally and also forward to _net. LateUpdate streams
 * WriteMove and WriteState, while puppets ease toward what their Puppet* methods receive and send
 * pokes back that ReceivePoke stamps as times for RemoteSaw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FulingHeckler
{
    /// <summary>
    /// The Fuling itself. It's a copy of the game's own goblin model (with every weapon,
    /// shield and cape taken off), so it comes with the real skeleton and animations.
    ///
    /// The copy is deliberately NOT a network object: it has no ZNetView, so other players,
    /// saves and the server never see it. It only exists in your own game.
    /// </summary>
    internal class FulingActor : MonoBehaviour
    {
        /// <summary>
        /// Radius of the first ring of spawn candidates; the second ring in SpawnCandidates sits at
        /// 8 * 1.35 = 10.8 m.
        /// </summary>
        private const float SpawnDistance = 18f;
        /// <summary>
        /// Metres per second for the heckle's approach and the default animation speed MoveToward
        /// reports through forward_speed.
        /// </summary>
        private const float RunSpeed = 6f;
        /// <summary>
        /// Exit run length in Perform when the poof option is off; with it on, ExitRunDistance from
        /// the config is used instead.
        /// </summary>
        private const float LeaveDistance = 28f;
        /// <summary>
        /// Seconds before a heckle is destroyed regardless of where it is in its coroutine; the
        /// other non-rehearsal scenes get 240 s in Start.
        /// </summary>
        private const float MaxLifetime = 60f;
        private const float BubbleHeight = 2.1f; // speech bubble floats this high above the feet
        private const float BubbleCullDistance = 30f; // hide his bubble when the player is further away than this
        private const float TurnSpeed = 540f; // degrees per second when facing the player

        /// <summary>
        /// The visitor of your own. TrySpawn destroys any previous one before making a new one,
        /// OnDestroy clears this when it points at the dying actor, and ReceivePoke only ever
        /// reaches this one.
        /// </summary>
        private static FulingActor _current;
        public static FulingActor Current
        {
            get { return _current; }
        }

        /// <summary>What this one is wearing on its head, or null.</summary>
        public string HelmetName
        {
            get { return _helmet != null ? _helmet.name : null; }
        }

        /// <summary>
        /// One generator shared by every actor for the dice rolls (helmet, outfit, torch, bits,
        /// lines); positions and jitter use UnityEngine.Random instead.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>What he says when you get close, if the quips file has no flee lines.</summary>
        private static readonly string[] BuiltInFleeLines =
        {
            "Gotta go!",
            "Too close! {me} go!",
            "Personal space! Bye!",
            "NOPE!",
            "{me} not touch you! Bye bye!",
        };

        /// <summary>
        /// Found on the copied visual in InitAnimator; may stay null, and every animator call below
        /// checks for that.
        /// </summary>
        private Animator _animator;
        private Performance _show;
        /// <summary>
        /// Static so the animator parameter list is logged once per session, not once per goblin or
        /// puppet.
        /// </summary>
        private static bool _loggedAnimatorParams;
        private EmotePlayer _emotes;

        /// <summary>Whether he's holding a torch.</summary>
        private bool _hasTorch;

        // The goblin prefab and both visuals, kept for finding attachment points on the copy.
        private GameObject _prefab;
        private Transform _sourceVisual;
        private Transform _copyVisual;

        private SkinnedMeshRenderer _body;
        private GameObject _helmet;
        private HelmetFitter _fitter;

        /// <summary>
        /// Set by EndFitting; the fitting wait loop in Perform and the IsFitting property both read
        /// it.
        /// </summary>
        private bool _endFitting;

        /// <summary>
        /// Built from the copy's renderers before any gear is attached, so only the body's own
        /// renderers are in it.
        /// </summary>
        private SkinColor _skin;

        /// <summary>
        /// Re-applies the skin tint every frame, and during a dress rehearsal pushes the current
        /// slider values into the helmet fitter so changes show at once.
        /// </summary>
        private void Update()
        {
            if (_skin != null) _skin.Apply();

            if (IsFitting && _fitter != null)
            {
                _fitter.Apply(Plugin.SliderFit());
            }
        }


        /// <summary>
        /// An inactive parent kept across scene loads. A copy instantiated under it is inactive in
        /// the hierarchy, so its components don't wake while Gear.Strip and the network check run
        /// on it.
        /// </summary>
        private static GameObject _staging; // a parked prefab, never part of a scene

        /// <summary>
        /// Returns false, and logs, on any failure including exceptions, so the caller can fall
        /// back to text. On success the new actor becomes _current; Start runs on a later frame.
        /// </summary>
        public static bool TrySpawn(Player player, Performance show)
        {
            try
            {
                if (player == null || ZNetScene.instance == null) return false;

                // Destroy only takes effect after the current frame's updates, so the old actor's
                // OnDestroy runs once _current already points at the new one and leaves it alone.
                if (_current != null) Destroy(_current.gameObject);

                // Always the same creature. You chose which one it is, and nothing you do can
                // change it.
                string type = Look.Type;

                // The prefab is looked up by the configured creature name; a wrong name ends the
                // spawn here with a warning.
                GameObject prefab = ZNetScene.instance.GetPrefab(type);
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("No creature called '" + type
                        + "' in this game. Check 'Fuling Type' in the config.");
                    return false;
                }

                // Either a spot another player decided on, or one found right now.
                Vector3 spawn;
                // A position handed over with the show wins; otherwise one is searched around the
                // player and a failed search means no goblin.
                if (show.SpawnAt.HasValue) spawn = show.SpawnAt.Value;
                else if (!FindSpawnPoint(player, out spawn))
                {
                    Plugin.DebugLog("No dry ground nearby for the Fuling; using text instead.");
                    return false;
                }

                // Copy the goblin's visual (mesh + skeleton + animations), take every weapon
                // off the copy, and never let it near the network.
                Animator sourceAnim = prefab.GetComponentInChildren<Animator>(true);
                // Returns the wrapper object; the Animator's transform on the prefab is kept for
                // mapping bones from the prefab onto the copy.
                GameObject visualRoot = BuildVisualCopy(prefab, sourceAnim, spawn);
                if (visualRoot == null) return false;

                // The component sits on the wrapper, so transform below means the wrapper, and the
                // child named Visual in BuildVisualCopy is the copied model.
                FulingActor actor = visualRoot.AddComponent<FulingActor>();
                actor._show = show;
                actor._prefab = prefab;
                actor._sourceVisual = sourceAnim.transform;
                actor._copyVisual = visualRoot.transform.Find("Visual");

                // Taken before DressUp, so helmet, outfit and torch renderers added later are not
                // tinted.
                actor._skin = new SkinColor(
                    actor._copyVisual.GetComponentsInChildren<Renderer>(true));
                actor._skin.Apply();

                // DressUp must come before InitAnimator: it sets _hasTorch, which InitAnimator
                // reads to choose the torch poses.
                actor.DressUp();

                // Called here so _emotes exists straight away; Start calls it again, but the
                // _animReady guard makes the second call do nothing.
                actor.InitAnimator();

                // Only set once every step above has succeeded.
                _current = actor;
                return true;
            }
            catch (Exception e)
            {
                // Exceptions end here with only the type and message logged, and the caller sees
                // false.
                Plugin.Log.LogWarning("Couldn't summon the Fuling (" + e.GetType().Name
                    + ": " + e.Message + "). Using text instead.");
                return false;
            }
        }

        /// <summary>
        /// Copy the creature's animated visual into a new, network-free object at the given
        /// position. Returns null if there's nothing to copy or the copy isn't safe.
        /// </summary>
        private static GameObject BuildVisualCopy(GameObject prefab, Animator sourceAnim, Vector3 position)
        {
            // Without an Animator there is no skeleton or clips to copy.
            if (sourceAnim == null)
            {
                Plugin.Log.LogWarning("'" + prefab.name + "' has no animated model to borrow.");
                return null;
            }

            // Created lazily once; RemoveAll destroys it and the next copy recreates it.
            if (_staging == null)
            {
                _staging = new GameObject("FulingHeckler_Staging");
                _staging.SetActive(false); // never contributes to a scene
                DontDestroyOnLoad(_staging);
            }

            // Pull the goblin's visual object (the one with the Animator) out of his prefab.
            GameObject copy = Instantiate(sourceAnim.gameObject, _staging.transform, false);
            // TrySpawn and SpawnPuppet both look the copied model up under this exact name.
            copy.name = "Visual";

            // Runs while the copy is still inactive under the staging parent.
            Gear.Strip(copy);

            // Safety: the copy must never carry anything network-related.
            if (copy.GetComponentInChildren<ZNetView>(true) != null)
            {
                // The copy is discarded at once and the caller receives null, which TrySpawn
                // treats as a failed spawn and SpawnPuppet records as a failed key.
                Plugin.Log.LogError(
                    "Safety check failed: the Fuling copy still had network components. Not spawning.");
                DestroyImmediate(copy);
                return null;
            }

            // A new root placed at the spawn point; the actor component is added to it by the
            // caller.
            GameObject wrapper = new GameObject("FulingHeckler_Fuling");
            wrapper.transform.position = position;

            // Parenting without keeping world position, then zeroing, puts the model exactly at
            // the wrapper's origin and takes it out of the inactive staging parent.
            copy.transform.SetParent(wrapper.transform, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;

            return wrapper;
        }

        /// <summary>
        /// Put a helmet on the copy, replacing any it already wears.
        /// </summary>
        public bool WearHelmet(string name, bool logResult)
        {
            // The fitter lives on the old piece, so destroying the piece removes it too; the
            // fields are cleared to match.
            if (_helmet != null) { Destroy(_helmet); _helmet = null; _fitter = null; }

            // Cleared before trying so a failed attach leaves no helmet name for WriteState to
            // report.
            _helmetItem = null;

            // The slot is found on the copy by the prefab's slot name and may be null, in which
            // case TryAttach decides where the piece goes.
            Transform helmetSlot = Gear.FindSlotOnCopy(_prefab, _sourceVisual, _copyVisual, "m_helmet");
            string why;
            GameObject piece;
            Vector3 naturalScale;
            // Scale 1; naturalScale comes back from TryAttach and is what the fitter scales from.
            bool ok = Gear.TryAttach(name, helmetSlot, _body, _copyVisual, 1f, out why, out piece, out naturalScale);
            if (ok)
            {
                // Both are set only on success; _helmetItem is the name sent to other players in
                // WriteState.
                _helmet = piece;
                _helmetItem = name;

                // Only an item that sits on the helmet slot gets the fitting tools: anything
                // else bends with the body and needs nothing.
                if (helmetSlot != null && piece.transform.parent == helmetSlot)
                {
                    // Only a piece parented straight to the helmet slot gets a fitter; a piece
                    // bound elsewhere is left alone.
                    _fitter = piece.AddComponent<HelmetFitter>();
                    _fitter.ItemName = name;
                    // Initial fit: a rehearsal starts from the fits saved in the plugin, any other
                    // show from Look's fits, each looked up by item name.
                    _fitter.Init(transform, helmetSlot, naturalScale);
                    // Start from the saved fit for this helmet.
                    _fitter.Apply((_show.Fitting ? Plugin.SavedFits() : Look.Fits()).For(name));
                }
            }

            // With logResult the outcome is always logged; without it only a failure is, so random
            // helmets stay quiet when they work.
            if (logResult)
            {
                Plugin.Log.LogInfo(ok
                    ? "Helmet: wearing " + name
                      + (_fitter != null ? "" : " (bends with the body, no fitting needed)") + "."
                    : "Helmet: couldn't wear " + name + ": " + why);
            }
            else if (!ok)
            {
                Plugin.Log.LogInfo("Fuling couldn't wear " + name + ": " + why);
            }

            return ok;
        }

        /// <summary>Let the Fuling go (only used by the dress rehearsal).</summary>
        public void EndFitting() { _endFitting = true; }

        /// <summary>True while it's standing still waiting to be dressed.</summary>
        public bool IsFitting { get { return _show != null && _show.Fitting && !_endFitting; } }

        /// <summary>
        /// Dresses the copy. Puppets copy exactly what the host sent; otherwise a forced helmet or
        /// a random one, each outfit item on its own roll, and a torch that is forced or rolled at
        /// night.
        /// </summary>
        private void DressUp()
        {
            // Logged once per prefab, going by the method's name and comment.
            Gear.LogOwnGearOnce(_prefab); // a list of what real goblins of this type wear, for pasting

            // Everything he wears has to bind to the copy's own skeleton.
            _body = Gear.FindBodyOnCopy(_prefab, _sourceVisual, _copyVisual);

            // When a host tells us what a show is wearing, dress exactly like that and roll no
            // dice of our own on top.
            if (_show.Puppet) { DressAsTold(); return; }

            // A show can force a particular helmet.
            string wantHelmet = _show.ForcedHelmet;
            // The helmet roll only happens when none is forced; for example HelmetChance 0.25
            // wears one on about a quarter of visits.
            if (wantHelmet == null && Rng.NextDouble() < Look.HelmetChance)
            {
                List<string> helmets = NameList.Parse(Look.Helmets);
                // An empty helmet list means no helmet even when the roll succeeds.
                if (helmets.Count > 0) wantHelmet = helmets[Rng.Next(helmets.Count)];
            }

            // A forced helmet logs its result; a random one only logs a failure.
            if (wantHelmet != null) WearHelmet(wantHelmet, _show.ForcedHelmet != null);

            // The rest of the outfit (a shield, a cape...). A show can force all of it on.
            foreach (string item in NameList.Parse(Look.OutfitItems))
            {
                // Each item rolls on its own unless the show forces the whole outfit; with chance
                // 0.5 and three items, any number from none to three can be worn.
                if (!_show.ForceOutfit && Rng.NextDouble() >= Look.OutfitPieceChance) continue;

                string why;
                // A null slot lets TryAttach bind the item to the body; failures are logged and
                // the rest of the outfit still goes on.
                if (Gear.TryAttach(item, null, _body, _copyVisual, 1f, out why))
                {
                    // Worn items are remembered so WriteState can tell other players exactly what
                    // he has on.
                    _outfitWorn.Add(item);
                    Plugin.DebugLog("Fuling is wearing " + item + ".");
                }
                else Plugin.Log.LogInfo("Fuling couldn't wear " + item + ": " + why);
            }

            // A torch instead of fists. It goes in the right hand because that's where the
            // goblin's animations expect it (that's how the real ones hold their torches).
            bool withTorch = _show.ForceTorch ?? (IsNight() && Rng.NextDouble() < Look.TorchAtNightChance);
            // ForceTorch is nullable: true or false decides outright, null falls back to a
            // night-only roll.
            if (withTorch)
            {
                Transform rightHand = Gear.FindSlotOnCopy(_prefab, _sourceVisual, _copyVisual, "m_rightHand");
                string torchWhy;
                // HeldItemSize scales the torch in the hand; _hasTorch is set only when it
                // attached.
                if (Gear.TryAttach(Look.TorchItem, rightHand, _body, _copyVisual, Look.HeldItemSize, out torchWhy))
                {
                    Plugin.DebugLog("Fuling brought a torch.");
                    _hasTorch = true;
                }
                else Plugin.Log.LogInfo("Fuling couldn't hold " + Look.TorchItem + ": " + torchWhy);
            }
        }

        /// <summary>True when the game says it's night.</summary>
        internal static bool IsNight()
        {
            // Any exception from the environment manager counts as daytime.
            try { return EnvMan.instance != null && EnvMan.IsNight(); }
            catch { return false; }
        }

        /// <summary>
        /// Find a dry spot with ground under it in front of the player, preferably one he can
        /// walk to the player from.
        /// </summary>
        private static bool FindSpawnPoint(Player player, out Vector3 spawn)
        {
            // Candidates are tried in SpawnCandidates' order and PickSpot chooses among them.
            return PickSpot(player, SpawnCandidates(player), out spawn);
        }

        /// <summary>Places to try, roughly where the player is looking: straight ahead first,
        /// then further to the sides, first at the full distance and then closer.</summary>
        private static IEnumerable<Vector3> SpawnCandidates(Player player)
        {
            // A lazy sequence: each point is built only when PickSpot asks for the next one.
            Vector3 origin = player.transform.position;
            Vector3 look = ViewForward(player);

            // Straight ahead first, then alternating right and left, widening out to 110 degrees,
            // which is just behind the player's shoulder.
            float[] angles = { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 110f, -110f };
            // Full distance first, then a closer ring of 10.8 m, giving 18 candidates in all.
            float[] distances = { SpawnDistance, 8f * 1.35f };

            // Distance is the outer loop, so every angle is tried far away before any close one;
            // each angle gets up to 10 degrees of random jitter.
            foreach (float dist in distances)
                foreach (float a in angles)
                    yield return origin + Quaternion.Euler(0f, a + UnityEngine.Random.Range(-10f, 10f), 0f)
                        * look * dist;
        }

        /// <summary>Where you're looking, flattened out, so height of your camera never counts as distance.</summary>
        private static Vector3 ViewForward(Player player)
        {
            // The camera's view wins over the player's body facing when there is a main camera.
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            Vector3 fwd = cam != null ? cam.forward : player.transform.forward;
            fwd.y = 0f;
            // A near-vertical view flattens to almost nothing, so a fixed world direction is used
            // rather than normalising a tiny vector.
            if (fwd.sqrMagnitude < 0.01f) return Vector3.forward; // really looking straight up
            return fwd.normalized;
        }

        /// <summary>True when the point is below the sea surface.</summary>
        private static bool IsUnderwater(Vector3 p)
        {
            float seaLevel = 30f; // Valheim's, when asking isn't possible
            try { if (ZoneSystem.instance != null) seaLevel = ZoneSystem.instance.m_waterLevel; }
            catch { }
            // Needs 0.3 m of water above the point: with the sea at 30, y 29.8 is dry and y 29.6
            // is underwater.
            return p.y < seaLevel - 0.3f;
        }

        /// <summary>
        /// Guarded by _animReady because TrySpawn, SpawnPuppet and Start all call it.
        /// </summary>
        private void InitAnimator()
        {
            if (_animReady) return;
            _animReady = true;

            _animator = GetComponentInChildren<Animator>(true);
            if (_animator != null)
            {
                // Animate in place: his own code controls where he is and how he faces, and
                // letting the clips move him at the same time produced running in place.
                _animator.applyRootMotion = false;
                // Keeps animating when off screen, so pose and timing stay right when the camera
                // turns back to him.
                _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Animation events are turned off; the setter is wrapped in a try so a failure
                // there can't stop the rest of the setup.
                try { _animator.fireEvents = false; } catch { }

                // Cached names let SetBool, SetTrigger, SetSpeed and the puppet handlers skip any
                // parameter this controller lacks instead of calling the animator with it.
                foreach (AnimatorControllerParameter p in _animator.parameters)
                    _animParams.Add(p.name);

                // Emotes are driven through this helper; it stays null when there is no animator,
                // and PlayEmote and RestoreEmote check for that.
                _emotes = new EmotePlayer(_animator);

                // With a torch in hand, use the torch-holding poses when the config asks for it.
                if (_hasTorch && Plugin.TorchPose.Value)
                    _emotes.SetTorchPose(Plugin.TorchRunAnimation.Value, Plugin.TorchIdleAnimation.Value);

                // Static flag, so the list is written to the log the first time any goblin gets an
                // animator.
                if (!_loggedAnimatorParams)
                {
                    _loggedAnimatorParams = true;
                    string list = string.Join(", ",
                        _animator.parameters.Select(p => $"{p.name} ({p.type})").ToArray());
                    Plugin.Log.LogInfo("Fuling animator parameters: " + list);
                }
            }
        }

        /// <summary>
        /// Runs before the first frame's updates, after TrySpawn or SpawnPuppet has filled the
        /// fields; puppets only get their backstop timer and are driven from LateUpdate.
        /// </summary>
        private void Start()
        {
            InitAnimator();
            if (_show.Puppet) { StartPuppet(); return; }

            // Never left standing around: a heckle is short, the other scenes take longer.
            if (!_show.Fitting) Destroy(gameObject, _show.Scene == SceneKind.Heckle ? MaxLifetime : 240f);

            // Broadcasting opens before the scene starts, because StartCoroutine runs the
            // coroutine up to its first yield at once and its first Set* and Sfx calls already
            // forward through _net.
            StartBroadcasting();

            // Each scene ends itself by destroying the object; Copycat, CoinThief and the default
            // heckle also poof in, and only CoinThief and the heckle play the arrival sound here.
            switch (_show.Scene)
            {
                case SceneKind.Lurker:
                    StartCoroutine(Lurk());
                    return;
                case SceneKind.RedLight:
                    StartCoroutine(RedLight());
                    return;
                case SceneKind.Tombstone:
                    StartCoroutine(TombstoneDance());
                    return;
                case SceneKind.Campfire:
                    StartCoroutine(CampfireSquat());
                    return;
                case SceneKind.Copycat:
                    PoofHere(Plugin.ArrivalEffects.Value);
                    StartCoroutine(Copycat());
                    return;
                case SceneKind.Gifter:
                    StartCoroutine(Gifter());
                    return;
                case SceneKind.CoinThief:
                    PoofHere(Plugin.ArrivalEffects.Value);
                    Sfx(SoundMoment.Arrive);
                    StartCoroutine(CoinThief());
                    return;
                default:
                    PoofHere(Plugin.ArrivalEffects.Value);
                    Sfx(SoundMoment.Arrive);
                    StartCoroutine(Perform());
                    return;
            }
        }

        /// <summary>The heckle: run up to the player, say the line, do a bit, run off.</summary>
        private IEnumerator Perform()
        {
            // The heckle first runs in, then talks while watching the player's distance, then runs
            // off and poofs; a missing player at any point just removes him.
            Player player = Player.m_localPlayer;
            if (player == null) { Destroy(gameObject); yield break; }

            // Sorting the two config values keeps the range valid even if min and max were entered
            // the wrong way round.
            float minStop = Mathf.Min(Plugin.StopDistanceMin.Value, Plugin.StopDistanceMax.Value);
            float maxStop = Mathf.Max(Plugin.StopDistanceMin.Value, Plugin.StopDistanceMax.Value);
            // A dress rehearsal stops at 3 m so the goblin is close enough to look at while
            // fitting.
            float stopAt = _show.Fitting ? 3f : UnityEngine.Random.Range(minStop, maxStop);

            // Ten seconds to arrive; after that he stops where he is and starts talking anyway.
            float timeout = 10f;
            while (timeout > 0f)
            {
                player = Player.m_localPlayer;
                if (player == null) { Destroy(gameObject); yield break; }

                Vector3 toPlayer = Flat(player.transform.position - transform.position);
                float dist = toPlayer.magnitude;
                // Stops within 0.15 m of the target distance; stopAt 4 means anything up to 4.15 m
                // counts as arrived.
                if (dist <= stopAt + 0.15f) break;

                // The step is capped at the remaining gap so he doesn't overshoot: at 4.1 m with
                // stopAt 4 he moves at most 0.1 m this frame, even though 6 m/s would allow more.
                MoveToward(toPlayer.normalized, Mathf.Min(RunSpeed * Time.deltaTime, dist - stopAt),
                    RunSpeed, player.transform.position);
                timeout -= Time.deltaTime;
                yield return null;
            }

            // During a rehearsal he stands facing the player until EndFitting is called, then says
            // one line and skips Talk.
            if (_show.Fitting)
            {
                SetSpeed(0f);
                TrySayLine("{me} stand still. Make {me} pretty!", 4f);
                while (!_endFitting)
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { Destroy(gameObject); yield break; }
                    FaceDirection(Flat(p.transform.position - transform.position));
                    yield return null;
                }
                TrySayLine("{me} look GOOD.", 2.5f);
                // Marking talk as done makes the watch loop below exit at once, so a rehearsal
                // goes straight to leaving.
                _talkDone = true;
            }

            // Reset before Talk starts, since Talk sets it when the bit and bubble time are over.
            if (!_show.Fitting) _talkDone = false;
            // Talk runs as its own coroutine so this loop can keep watching the player's distance
            // and stop it part way through.
            Coroutine talk = _show.Fitting ? null : StartCoroutine(Talk());

            // Come too close while he's talking and he bolts.
            bool fled = false;
            // Runs every frame until Talk finishes or the player comes too close.
            while (!_talkDone)
            {
                player = Player.m_localPlayer;
                // A PersonalSpace of zero or less turns this check off; a poke from another player
                // still counts as too close.
                float space = Plugin.PersonalSpace.Value;
                bool tooClose = player != null && space > 0f
                    && Flat(player.transform.position - transform.position).magnitude < space;
                if (!_show.Fitting && RemoteSaw(_pokeClose)) tooClose = true;

                if (tooClose)
                {
                    // Stopping Talk mid-bit can leave him playing dead or in an emote, so the flee
                    // branch below undoes both.
                    if (talk != null) StopCoroutine(talk);
                    fled = true;
                    break;
                }
                yield return null;
            }

            float speed = RunSpeed;
            if (fled)
            {
                if (_playingDead)
                {
                    SetBool("dead", false);
                    _playingDead = false;
                }
                RestoreEmote();
                string line = FleeLine();
                TrySayLine(line, 2.5f);
                Sfx(SoundMoment.Flee);
                Plugin.Log.LogInfo("Fuling fled: player got too close. Said: " + line);
                // Fleeing runs at 9 m/s instead of the normal 6.
                speed = 9f;
            }

            player = Player.m_localPlayer;
            // Directly away from the player, or his own facing if there is no player; a zero
            // vector falls back to behind him.
            Vector3 away = player != null ? Flat(transform.position - player.transform.position) : transform.forward;
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            // Up to 35 degrees of random spread so the exit doesn't always go straight back.
            away = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * away.normalized;

            // How far he runs before vanishing depends on whether the poof exit is on.
            float runFor = Plugin.PoofEnabled.Value ? Plugin.ExitRunDistance.Value : LeaveDistance;
            float run = 0f;
            // Distance is summed from the steps asked for, not measured, so blocked steps still
            // count and he always ends after the same total.
            while (run < runFor)
            {
                float step = speed * Time.deltaTime;
                MoveToward(away, step, speed);
                run += step;
                yield return null;
            }

            // The poof sound is placed at his position, since the object is destroyed right after.
            SfxAt(SoundMoment.Poof);
            PoofHere(Plugin.ExitEffects.Value);
            Destroy(gameObject);
        }

        /// <summary>Say the line, then do one bit: an emote, playing dead, a taunt, or nothing.</summary>
        private IEnumerator Talk()
        {
            // Stops the run animation; then an optional hop and the line.
            SetSpeed(0f);
            if (Plugin.HopOnArrival.Value) SetTrigger("jump");

            // If the bubble fails, the line goes to the show's text fallback instead, when one is
            // set.
            if (!TrySayLine(_show.Line, Plugin.BubbleSeconds.Value))
                _show.FallbackToText?.Invoke(_show.Line);

            // Bubble length in seconds; the bit and the final wait together fill at least this
            // long.
            float bubble = Plugin.BubbleSeconds.Value;
            float elapsed = 0f;

            // Yielding an IEnumerator runs it as a nested coroutine, so the bit starts after 1.5 s
            // of facing the player.
            yield return FaceThePlayerFor(1.5f);
            // elapsed adds up the planned durations, not measured time, to work out how much
            // bubble time remains.
            elapsed += 1.5f;

            string bit;
            if (_show.EmoteTest)
            {
                bit = "emote test";
                EmoteExperiment.Run(_animator, _emotes, Rng);
                yield return FaceThePlayerFor(3f);
                elapsed += 3f;
            }
            else if (_show.ForcedEmote != null)
            {
                // A forced emote is a test path: the result is logged whether or not a clip
                // matched.
                AnimationClip clip = PlayEmote(new[] { _show.ForcedEmote });
                Sfx(SoundMoment.Taunt);
                bit = clip != null
                    ? "emote '" + clip.name + "' (test)"
                    : "emote test: nothing matched '" + _show.ForcedEmote + "'";
                // The wait follows the clip but stays between 1.5 and 5 s: a 0.8 s clip waits 1.5
                // s, a 7 s clip 5 s.
                float hold = clip != null ? Mathf.Clamp(clip.length, 1.5f, 5f) : 1.5f;
                yield return FaceThePlayerFor(hold);
                elapsed += hold;
            }
            else if ((_show.IsMilestone && Plugin.PlayDeadOnMilestones.Value)
                     || Rng.NextDouble() < Plugin.PlayDeadChance.Value)
            {
                // Milestones can force this branch; otherwise it is a random roll. Impressions
                // come from the config text, picked for the show's death chain.
                List<string> impressions = ImpressionBook.Parse(Plugin.DeathImpressions.Value).For(_show.DeathChain);
                AnimationClip clip = impressions.Count > 0 ? PlayEmote(impressions) : null;
                Sfx(SoundMoment.Taunt);
                if (clip != null)
                {
                    bit = "impression '" + clip.name + "'";
                    float hold = Mathf.Clamp(clip.length, 2f, 5f);
                    // Here he doesn't turn toward the player while the impression plays.
                    yield return new WaitForSeconds(hold);
                    RestoreEmote();
                    elapsed += hold;
                }
                else
                {
                    bit = "play dead";
                    // With no impression clip he plays dead: 2.5 s down, wake up, 1.5 s more, 4 s
                    // counted in all.
                    _playingDead = true;
                    SetBool("dead", true);
                    yield return new WaitForSeconds(2.5f);
                    SetBool("dead", false);
                    _playingDead = false;
                    SetTrigger("wakeup");
                    yield return new WaitForSeconds(1.5f);
                    elapsed += 4f;
                }
            }
            else if (Rng.NextDouble() < Plugin.TauntChance.Value)
            {
                AnimationClip clip = null;
                // A player emote is tried only when enabled, when an emote helper exists, and on a
                // second roll against EmoteShare.
                bool tryEmote = Plugin.UsePlayerEmotes.Value && _emotes != null
                    && Rng.NextDouble() < Plugin.EmoteShare.Value;
                if (tryEmote) clip = PlayEmote(NameList.Parse(Plugin.Emotes.Value));
                Sfx(SoundMoment.Taunt);

                if (clip != null)
                {
                    bit = "emote '" + clip.name + "'";
                }
                else
                {
                    // No emote played, so any previous one is cleared and one of his own triggers
                    // is used.
                    RestoreEmote();
                    // Only the moves his controller actually has; if none, move is null and no
                    // trigger is set.
                    string[] moves = new[] { "swing_longsword", "stagger", "spear_throw" }
                        .Where(_animParams.Contains).ToArray();
                    string move = moves.Length != 0 ? moves[Rng.Next(moves.Length)] : null;
                    if (move != null) SetTrigger(move);
                    bit = tryEmote ? "own move '" + move + "' (no emote matched)" : "own move '" + move + "'";
                }

                // Same hold rule as above: the clip's length clamped to 1.5 to 5 s, or 1.5 s for
                // his own moves.
                float hold = clip != null ? Mathf.Clamp(clip.length, 1.5f, 5f) : 1.5f;
                yield return FaceThePlayerFor(hold);
                elapsed += hold;
            }
            else
            {
                bit = "nothing (taunt roll failed)";
            }

            Plugin.Log.LogInfo("Fuling's bit this visit: " + bit + ".");

            // Fills the rest of the bubble: bubble 6 s with 3 s already used faces the player for
            // 3 more.
            if (elapsed < bubble) yield return FaceThePlayerFor(bubble - elapsed);
            // Perform's watch loop sees this and moves on to the exit.
            _talkDone = true;
        }

        private static string FleeLine()
        {
            // Lines tagged flee in the quips file, when it's loaded; the built-in list covers both
            // no file and no flee lines.
            List<string> lines = Plugin.Quips != null
                ? Plugin.Quips.Lines.Where(q => q.Event == "flee").Select(q => q.Text).ToList()
                : null;
            if (lines == null || lines.Count == 0) lines = BuiltInFleeLines.ToList();
            return lines[Rng.Next(lines.Count)];
        }

        /// <summary>
        /// Counts down by frame time, turning toward the player each frame; a missing player just
        /// means no turning that frame.
        /// </summary>
        private IEnumerator FaceThePlayerFor(float seconds)
        {
            while (seconds > 0f)
            {
                Player player = Player.m_localPlayer;
                if (player != null) FaceDirection(Flat(player.transform.position - transform.position));
                seconds -= Time.deltaTime;
                yield return null;
            }
        }

        private void FaceDirection(Vector3 dir)
        {
            // A near-zero direction has no facing, and LookRotation would complain about it.
            if (dir.sqrMagnitude < 0.0001f) return;
            Quaternion target = Quaternion.LookRotation(dir.normalized, Vector3.up);
            // Turning is capped at TurnSpeed: at 60 frames a second that is 9 degrees a frame, so
            // a half turn takes a third of a second.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, TurnSpeed * Time.deltaTime);
        }

        /// <summary>
        /// Drops the vertical part so height differences never count as distance or facing.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        private void SetSpeed(float metresPerSecond)
        {
            // Recorded even without an animator, because WriteMove sends it to other players.
            _speedNow = metresPerSecond;
            if (_animator != null && _animParams.Contains("forward_speed"))
                _animator.SetFloat("forward_speed", metresPerSecond);
        }

        /// <summary>
        /// The animator is only set when it has the parameter, but the dead flag is remembered and
        /// the value forwarded either way.
        /// </summary>
        private void SetBool(string name, bool value)
        {
            if (_animator != null && _animParams.Contains(name)) _animator.SetBool(name, value);
            if (name == "dead") _deadNow = value;
            _net?.Bool(name, value);
        }

        /// <summary>
        /// Forwarded to other players even when this animator lacks the trigger.
        /// </summary>
        private void SetTrigger(string name)
        {
            if (_animator != null && _animParams.Contains(name)) _animator.SetTrigger(name);
            _net?.Trigger(name);
        }

        /// <summary>
        /// The {me} placeholder is filled before anything else, so other players receive the
        /// finished text. The line goes out over the network even if the local bubble then fails.
        /// </summary>
        private bool TrySayLine(string text, float seconds)
        {
            text = Plugin.FillMe(text);
            _net?.Say(text, seconds);
            try
            {
                SayLine(text, seconds);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Fuling couldn't show a speech bubble (" + e.GetType().Name
                    + ": " + e.Message + ").");
                return false;
            }
        }

        // Kept out of line so a missing or changed chat method fails inside TrySayLine's try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SayLine(string text, float seconds)
        {
            // Throwing here turns a chat that isn't up yet into a false return from TrySayLine.
            if (Chat.instance == null) throw new InvalidOperationException("Chat not ready");
            // The bubble hangs BubbleHeight above the wrapper's origin and is hidden beyond
            // BubbleCullDistance, under the configured name.
            Chat.instance.SetNpcText(gameObject, Vector3.up * BubbleHeight, BubbleCullDistance, seconds, Look.Name, text, false);
        }

        /// <summary>
        /// Makes InitAnimator run only once per actor.
        /// </summary>
        private bool _animReady;
        /// <summary>
        /// Handshake between Talk, which sets it when finished, and Perform, which waits on it.
        /// </summary>
        private bool _talkDone;
        /// <summary>
        /// True only while the play-dead bit has the dead bool set, so fleeing can undo it.
        /// </summary>
        private bool _playingDead;
        private readonly HashSet<string> _animParams = new HashSet<string>();
        private string _helmetItem;
        /// <summary>
        /// Name of the emote clip playing now, empty for none; sent in WriteState so a late viewer
        /// sees the same pose.
        /// </summary>
        private string _emoteNow = "";
        private readonly List<string> _outfitWorn = new List<string>();
        /// <summary>
        /// Mirror of the dead animator bool for WriteState.
        /// </summary>
        private bool _deadNow;
        private float _speedNow;
        /// <summary>
        /// The looping sound last announced to other players, so SfxLoop, called every frame, sends
        /// it only once.
        /// </summary>
        private SoundMoment? _loopSent;

        // Shares this visit with other players, when it's being shared.
        private VisitCaster _net;
        /// <summary>
        /// Next time LateUpdate sends a movement update.
        /// </summary>
        private float _nextMove;
        /// <summary>
        /// Next time LateUpdate resends the full state.
        /// </summary>
        private float _nextState;

        // When this is showing another player's goblin: its key, and where its director
        // currently wants it to be (smoothed here every frame instead of snapped).
        private string _puppetKey;
        /// <summary>
        /// Extra placement for an echo copy; added to every position the director sends.
        /// </summary>
        private Vector3 _offset;
        private Vector3 _targetPos;
        private float _targetYaw;
        /// <summary>
        /// Last time the director was heard from; PuppetUpdate removes the copy after 4 s of
        /// silence.
        /// </summary>
        private float _lastHeard;
        /// <summary>
        /// Creation time; pokes are held back for the first second after it.
        /// </summary>
        private float _bornAt;
        /// <summary>
        /// Earliest time the next poke may be sent, spacing them 0.2 s apart.
        /// </summary>
        private float _nextPoke;
        private float _seenFor;               // how long the copy has been seen
        private SoundMoment? _puppetLoop;
        private long _directorId;             // who to tell when this copy is seen
        /// <summary>
        /// The director's visit number, sent back with each poke so it reaches the right visit.
        /// </summary>
        private int _visit;
        private float _notice;                // the sender's own settings for a remote show,
        private float _watchAngle;            // so a copy reacts the way the sender's
        private float _catch;                 // goblin would.
        private bool _isEcho;                 // your own performance coming back for the echo test

        /// <summary>
        /// Seconds RedLight has spent frozen within reach of the player; over 3 counts as arrived.
        /// </summary>
        private float _frozenClose;
        /// <summary>
        /// The player's last emote, waiting out its delay before Copycat copies it.
        /// </summary>
        private string _pendingEmote;
        private float _pendingEmoteAt;

        /// <summary>Other players' goblins being shown here, by key.</summary>
        private static readonly Dictionary<string, FulingActor> Puppets = new Dictionary<string, FulingActor>();
        /// <summary>
        /// Keys whose copy failed once; they are not retried until RemoveAll clears the set.
        /// </summary>
        private static readonly HashSet<string> FailedPuppets = new HashSet<string>();

        /// <summary>Show another player's goblin here, as described by its state package: a
        /// copy of the game's own goblin model, every bit of gear off, no network.</summary>
        internal static FulingActor SpawnPuppet(string key, int visit, ZPackage state, bool echo)
        {
            // A key that failed before is skipped at once, so a bad show isn't rebuilt on every
            // packet.
            if (FailedPuppets.Contains(key)) return null;
            GameObject wrapper = null;
            try
            {
                if (ZNetScene.instance == null) return null;

                // Fields are read in the same order WriteState writes them: scene, position, yaw,
                // helmet, outfit list, torch, the three sender thresholds, director id, current
                // pose, dead flag and loop sound. Any change on one side must be matched on the
                // other.
                var scene = (SceneKind)state.ReadInt();
                Vector3 pos = Pack.V(state);
                float yaw = Pack.F(state);
                string helmet = state.ReadString();
                List<string> outfit = NameList.Parse(state.ReadString());
                bool torch = state.ReadBool();
                float notice = Pack.F(state);  float angle = Pack.F(state);  float catchDistance = Pack.F(state);
                long director = state.ReadLong();
                string pose = state.ReadString();
                bool dead = state.ReadBool();
                int loop = state.ReadInt();

                // An echo copy stands a little to the side so it doesn't overlap the original.
                var offset = echo ? new Vector3(1.8f, 0f, 1.8f) : Vector3.zero;

                // Someone far away doesn't get a copy at all.
                Player me = Player.m_localPlayer;
                // Copies are only drawn for shows within 150 m of you; returning here doesn't mark
                // the key as failed, so it can still be drawn later.
                if (me == null || Flat((pos + offset) - me.transform.position).magnitude > 150f) return null;

                // The local config's creature type is used for the copy, not anything sent by the
                // sender.
                GameObject prefab = ZNetScene.instance.GetPrefab(Look.Type);
                if (prefab == null) return null;
                Animator src = prefab.GetComponentInChildren<Animator>(true);
                wrapper = BuildVisualCopy(prefab, src, pos + offset);
                // A refused copy marks the key failed so it isn't tried again.
                if (wrapper == null) { FailedPuppets.Add(key); return null; }

                wrapper.name = "FulingHeckler_Puppet";
                wrapper.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

                var a = wrapper.AddComponent<FulingActor>();
                // Marked as a puppet, so DressUp dresses it from what was sent, Start only sets
                // the five-minute backstop, and broadcasting never starts.
                a._show = new Performance { Scene = scene, Puppet = true, Line = "",
                    PuppetHelmet = helmet, PuppetOutfit = outfit, PuppetTorch = torch };
                a._prefab = prefab;
                a._sourceVisual = src.transform;
                a._copyVisual = wrapper.transform.Find("Visual");
                a._skin = new SkinColor(a._copyVisual.GetComponentsInChildren<Renderer>(true));
                a._skin.Apply();
                a.DressUp();
                a.InitAnimator();
                // Restores the pose the sender's goblin had at the time, so a late viewer sees the
                // same emote.
                if (!string.IsNullOrEmpty(pose) && a._emotes != null) a._emotes.TryPlay(new[] { pose }, Rng);
                // Set on the animator directly, so nothing is forwarded and the dead mirror stays
                // untouched.
                if (dead && a._animator != null && a._animParams.Contains("dead")) a._animator.SetBool("dead", true);
                // A loop code of -1 means no looping sound.
                if (loop >= 0) a._puppetLoop = (SoundMoment)loop;

                a._puppetKey = key;
                a._visit = visit;
                a._offset = offset;
                a._targetPos = pos;
                a._targetYaw = yaw;
                // Both start now: the 4 s silence timer and the 1 s delay before pokes.
                a._lastHeard = a._bornAt = Time.time;
                a._directorId = director;

                // The sender's own settings travel with the show.
                a._notice = notice;
                a._watchAngle = angle;
                a._catch = catchDistance;
                a._isEcho = echo;

                // A key already in the table is replaced by this copy.
                Puppets[key] = a;
                Plugin.Log.LogInfo("Shared goblin: showing another player's " + scene
                    + (echo ? " (echo test copy)" : "") + ".");
                return a;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Shared goblin: couldn't draw another player's goblin ("
                    + e.GetType().Name + ": " + e.Message + ").");
                // Any exception marks the key failed and removes the half-built wrapper.
                FailedPuppets.Add(key);
                if (wrapper != null) Destroy(wrapper);
                return null;
            }
        }

        /// <summary>A copy never outlives five minutes, whatever its director says.</summary>
        private void StartPuppet()
        {
            // Destroys the copy after 300 s regardless; PuppetUpdate can remove it earlier.
            Destroy(gameObject, 300f); // a backstop; PuppetUpdate usually removes it sooner
        }


        /// <summary>
        /// Every incoming message goes through this, so the copy stays alive as long as its
        /// director keeps talking.
        /// </summary>
        internal void Heard() { _lastHeard = Time.time; }

        /// <summary>
        /// Stores the target for PuppetUpdate to ease toward. An animSpeed of 0 freezes the pose,
        /// matching a sender frozen in RedLight.
        /// </summary>
        internal void PuppetMove(Vector3 pos, float yaw, float speed, float animSpeed)
        {
            Heard();
            _targetPos = pos;  _targetYaw = yaw;
            if (_animator != null)
            {
                if (_animParams.Contains("forward_speed")) _animator.SetFloat("forward_speed", speed);
                _animator.speed = animSpeed;
            }
        }

        /// <summary>
        /// Triggers and bools this controller lacks are ignored, but they still count as hearing
        /// from the director.
        /// </summary>
        internal void PuppetTrigger(string name)
        {
            Heard();
            if (_animator != null && _animParams.Contains(name)) _animator.SetTrigger(name);
        }
        internal void PuppetBool(string name, bool v)
        {
            Heard();
            if (_animator != null && _animParams.Contains(name)) _animator.SetBool(name, v);
        }

        /// <summary>
        /// An empty clip name means the sender stopped emoting, so the pose is restored.
        /// </summary>
        internal void PuppetEmote(string clip)
        {
            Heard();
            if (_emotes == null) return;
            if (string.IsNullOrEmpty(clip)) _emotes.Restore();
            else _emotes.TryPlay(new[] { clip }, Rng);
        }

        /// <summary>
        /// The text arrives already filled in by the sender; an echo copy's name gets a suffix so
        /// the two bubbles can be told apart.
        /// </summary>
        internal void PuppetSay(string text, float seconds)
        {
            Heard();
            try
            {
                if (Chat.instance == null) return;
                string name = _isEcho ? Look.Name + " (echo)" : Look.Name;
                Chat.instance.SetNpcText(gameObject, Vector3.up * BubbleHeight, BubbleCullDistance, seconds, name, text, false);
            }
            catch (Exception e) { Plugin.DebugLog("Shared goblin: bubble failed (" + e.Message + ")."); }
        }

        /// <summary>
        /// Mode matches the sender's helpers: 0 is Sfx on the body, 1 is SfxAt a point, 2 starts a
        /// loop, 3 stops it. The point is moved by this copy's offset.
        /// </summary>
        internal void PuppetSound(SoundMoment m, int mode, Vector3 pos)
        {
            Heard();
            Sounds s = Sounds.Instance;
            if (s == null) return;
            switch (mode)
            {
                case 0: s.PlayOn(gameObject, m); break;
                case 1: s.PlayAt(pos + _offset, m); break;
                case 2: _puppetLoop = m; break;
                case 3: _puppetLoop = null; s.StopLoop(gameObject); break;
            }
        }

        internal Vector3 Offset { get { return _offset; } }

        private void PuppetUpdate()
        {
            // Nothing heard from the director for a while: the show is over.
            if (Time.time - _lastHeard > 4f) { Destroy(gameObject); return; }

            // Position and facing follow the target smoothly, frame by frame.
            Vector3 here = _targetPos + _offset;
            // More than 10 m away (squared distance over 100) jumps straight there rather than
            // sliding across the map.
            if ((here - transform.position).sqrMagnitude > 100f) transform.position = here;
            else transform.position = Vector3.Lerp(transform.position, here,
                1f - Mathf.Exp(-12f * Time.deltaTime));
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.Euler(0f, _targetYaw, 0f), 1f - Mathf.Exp(-12f * Time.deltaTime));

            // A loop stays alive by being renewed each frame, as SfxLoop does on the sender's
            // side.
            if (_puppetLoop != null && Sounds.Instance != null) Sounds.Instance.KeepPlaying(gameObject, _puppetLoop.Value);

            // Being watched here counts for the director too: tell it, using the sender's
            // own thresholds.
            Player p = Player.m_localPlayer;
            // A dead or absent local player doesn't report anything.
            if (p == null || p.IsDead()) return;
            // From here the copy checks, with the sender's own thresholds, whether this player has
            // just done what would trigger the scene on the sender's side.
            float d = DistanceToPlayer(p);
            // The poke kinds are the ones ReceivePoke understands; 0 means nobody noticed.
            int witness = 0;

            switch (_show.Scene)
            {
                case SceneKind.Lurker:
                {
                    // Same rule as Lurk: within notice range, inside a 12 degree look cone and
                    // with a clear line, for over half a second, or closer than 7 m.
                    bool seen = d <= _notice && IsLookedAt(Head, 12f, _notice + 10f) && HasLineOfSight(Head);
                    _seenFor = seen ? _seenFor + Time.deltaTime : 0f;
                    if (_seenFor > 0.5f || d < 7f) witness = VisitCaster.PokeSpotted;
                    break;
                }
                case SceneKind.RedLight:
                case SceneKind.Gifter:
                {
                    // Reach for the facing check is at least 25 m, even when the sender's notice
                    // distance is shorter.
                    bool facing = d <= Mathf.Max(_notice, 25f) && IsFacedByPlayer(p, transform.position, _watchAngle) && HasLineOfSight(Head);
                    _seenFor = facing ? _seenFor + Time.deltaTime : 0f;
                    if (_seenFor > 0.3f) witness = VisitCaster.PokeWatching;
                    break;
                }
                default:
                    // The other scenes use the sender's catch distance, and 0 means the scene has
                    // none.
                    if (_catch > 0f && d < _catch) witness = VisitCaster.PokeClose;
                    break;
            }

            // Pokes go out at most every 0.2 s, and none in the copy's first second.
            if (witness != 0 && Time.time >= _nextPoke && Time.time - _bornAt > 1f)
            {
                _nextPoke = Time.time + 0.2f;
                Visits.SendPoke(_directorId, _visit, witness);
            }
        }

        /// <summary>
        /// True when the spot lies within maxAngle of the camera's view direction and no further
        /// than maxDistance; false without a main camera.
        /// </summary>
        public static bool IsLookedAt(Vector3 spot, float maxAngle, float maxDistance)
        {
            Camera cam = Camera.main;
            if (cam == null) return false;
            Vector3 toSpot = spot - cam.transform.position;
            if (toSpot.magnitude > maxDistance) return false;
            return Vector3.Angle(cam.transform.forward, toSpot) <= maxAngle;
        }

        /// <summary>
        /// Like FindSpawnPoint, but with random points in a given angle band on either side and a
        /// given distance band.
        /// </summary>
        public static bool FindPointAround(Player player, float minAngle, float maxAngle, float minDist, float maxDist, out Vector3 point)
        {
            return PickSpot(player, PointsAround(player, minAngle, maxAngle, minDist, maxDist), out point);
        }

        private static IEnumerable<Vector3> PointsAround(Player player, float minAngle, float maxAngle, float minDist, float maxDist)
        {
            Vector3 origin = player.transform.position;
            Vector3 look = ViewForward(player);
            // Sixteen random tries: an angle in the band, mirrored to the left or right at random,
            // at a random distance.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                float angle = UnityEngine.Random.Range(minAngle, maxAngle) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                yield return origin + Quaternion.Euler(0f, angle, 0f) * look * UnityEngine.Random.Range(minDist, maxDist);
            }
        }

        /// <summary>
        /// Flat version of the cone test using the camera, or the player's body facing without one;
        /// if either vector is near zero it counts as facing.
        /// </summary>
        public static bool IsFacedByPlayer(Player p, Vector3 spot, float maxAngle)
        {
            Camera cam = Camera.main;
            Vector3 fwd = cam != null ? cam.transform.forward : p.transform.forward;
            fwd.y = 0f;
            Vector3 toSpot = spot - p.transform.position;
            toSpot.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f || toSpot.sqrMagnitude < 0.0001f) return true;
            return Vector3.Angle(fwd, toSpot) <= maxAngle;
        }

        /// <summary>
        /// Casts from the camera toward the spot; no camera, or a spot within 0.5 m, counts as
        /// visible.
        /// </summary>
        public static bool HasLineOfSight(Vector3 spot)
        {
            Camera cam = Camera.main;
            if (cam == null) return true;
            Vector3 from = cam.transform.position;
            Vector3 toSpot = spot - from;
            float dist = toSpot.magnitude;
            if (dist < 0.5f) return true;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "vehicle");
            // The ray stops 0.6 m short of the spot, so something right at the spot doesn't count
            // as blocking it.
            return !Physics.Raycast(from, toSpot / dist, dist - 0.6f, mask);
        }

        private Vector3 Head
        {
            // 1.2 m above his feet, the point the look and line-of-sight checks aim at.
            get { return transform.position + Vector3.up * 1.2f; }
        }

        private float DistanceToPlayer(Player p)
        {
            // Horizontal distance only, so standing on a slope or a roof doesn't stretch it.
            return Flat(p.transform.position - transform.position).magnitude;
        }

        /// <summary>
        /// A random quips line for the event, else a random fallback; every caller here passes at
        /// least one fallback, so the pick always has something to return.
        /// </summary>
        private static string SceneLine(string evt, params string[] fallback)
        {
            List<string> lines = Plugin.Quips != null
                ? Plugin.Quips.Lines.Where(q => q.Event == evt).Select(q => q.Text).ToList()
                : null;
            if (lines == null || lines.Count == 0) lines = fallback.ToList();
            return lines[Rng.Next(lines.Count)];
        }

        private IEnumerator RunOffAndVanish(float speed, float distance)
        {
            // Animation speed goes back to 1 in case a freeze left it at 0, which would make him
            // slide without running.
            if (_animator != null) _animator.speed = 1f;

            Player player = Player.m_localPlayer;
            // Same exit direction rule as Perform: away from the player, with up to 35 degrees of
            // spread.
            Vector3 away = player != null ? Flat(transform.position - player.transform.position) : transform.forward;
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            away = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * away.normalized;

            float run = 0f;
            while (run < distance)
            {
                float step = speed * Time.deltaTime;
                MoveToward(away, step, speed);
                run += step;
                yield return null;
            }
            // After the run, sound, poof and removal.
            VanishHere();
        }

        private void VanishHere()
        {
            // The sound is placed at a point, because the object is destroyed two lines later.
            SfxAt(SoundMoment.Poof);
            PoofHere(Plugin.ExitEffects.Value);
            Destroy(gameObject);
        }

        /// <summary>Stand at a distance and wait to be noticed; bolt if spotted, leave bored if not.</summary>
        private IEnumerator Lurk()
        {
            // He stands still, turned toward the player, for up to LurkerPatience seconds.
            SetSpeed(0f);
            float patience = Plugin.LurkerPatience.Value;
            float watched = 0f;
            float t = 0f;
            bool spotted = false;

            while (t < patience)
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead()) { Destroy(gameObject); yield break; }

                float dist = DistanceToPlayer(player);
                // A player more than 80 m away has left, so the goblin is removed without a poof.
                if (dist > 80f) { Destroy(gameObject); yield break; }

                FaceDirection(Flat(player.transform.position - transform.position));

                float notice = Plugin.LurkerNoticeDistance.Value;
                // All three must hold in the same frame: within notice range, the head within 12
                // degrees of the camera's view, and nothing in between.
                bool seen = dist <= notice && IsLookedAt(Head, 12f, notice + 10f) && HasLineOfSight(Head);
                // Being looked at must be continuous; one frame without it resets the count to
                // zero.
                watched = seen ? watched + Time.deltaTime : 0f;
                // Spotted after more than 0.5 s of looking, by coming within 7 m, or by a report
                // from another player within the last 0.6 s.
                if (watched > 0.5f || dist < 7f || RemoteSaw(_pokeSpotted))
                {
                    spotted = true;
                    break;
                }

                t += Time.deltaTime;
                yield return null;
            }

            if (spotted)
            {
                // Spotted: a stagger, a line, then a fast 9 m/s exit.
                SetTrigger("stagger");
                TrySayLine(SceneLine("spotted", "Eep!", "{me} not here!", "You see nothing!", "!!!"), 2f);
                Sfx(SoundMoment.Spotted);
                Plugin.Log.LogInfo("Lurker: spotted! He bolts.");
                yield return new WaitForSeconds(0.4f);
                yield return RunOffAndVanish(9f, Plugin.ExitRunDistance.Value);
            }
            else
            {
                TrySayLine(SceneLine("bored", "Boring.", "Tall-one never look. {me} go home.", "*yawn*"), 2.5f);
                Sfx(SoundMoment.Bored);
                Plugin.Log.LogInfo("Lurker: never spotted. He got bored and left.");
                yield return new WaitForSeconds(1.2f);
                // Bored: a slower 6 m/s exit after a short pause.
                yield return RunOffAndVanish(6f, Plugin.ExitRunDistance.Value);
            }
        }

        /// <summary>Creep up while the player looks away, freeze while watched, then BOO.</summary>
        private IEnumerator RedLight()
        {
            // He creeps at CreepSpeed while unwatched and freezes while watched, for up to 120 s.
            float closeEnough = Plugin.BooDistance.Value;
            float timeout = 120f;
            float t = 0f;
            float speed = Plugin.CreepSpeed.Value;

            while (t < timeout)
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead()) { Destroy(gameObject); yield break; }

                float dist = DistanceToPlayer(player);
                // Over 70 m away he gives up with a poof.
                if (dist > 70f) { VanishHere(); yield break; }

                // Being faced freezes the animation only; forward_speed keeps its last value, and
                // WriteMove sends the 0 animator speed so copies freeze too.
                if (IsFacedByPlayer(player, transform.position, Plugin.RedLightWatchAngle.Value) || RemoteSaw(_pokeWatched))
                {
                    if (_animator != null) _animator.speed = 0f;
                }
                else
                {
                    if (_animator != null) _animator.speed = 1f;
                    // Arrived within 0.25 m of BooDistance, checked only while unwatched.
                    if (dist <= closeEnough + 0.25f) break;
                    Vector3 toPlayer = Flat(player.transform.position - transform.position);
                    // Step capped at the remaining gap to BooDistance so he stops just there.
                    MoveToward(toPlayer.normalized, Mathf.Min(speed * Time.deltaTime, dist - closeEnough),
                        speed, player.transform.position);
                }

                // Frozen right next to the player for long enough counts as arrived.
                if (dist <= closeEnough + 1.5f && _animator != null && _animator.speed == 0f)
                {
                    // Frozen within 1.5 m of BooDistance for more than 3 s also counts as arrived,
                    // so a player who keeps watching doesn't hold him off forever.
                    _frozenClose += Time.deltaTime;
                    if (_frozenClose > 3f) break;
                }
                else _frozenClose = 0f;

                t += Time.deltaTime;
                yield return null;
            }

            // Unfreezes and stops, whichever way the loop ended, including timing out.
            if (_animator != null) _animator.speed = 1f;
            SetSpeed(0f);

            // Wait for the player to turn round, but not forever.
            float wait = 0f;
            // Waits up to 12 s for the player to turn and face him within 60 degrees, turning
            // toward the player meanwhile.
            while (wait < 12f)
            {
                Player player = Player.m_localPlayer;
                if (player == null) { Destroy(gameObject); yield break; }
                FaceDirection(Flat(player.transform.position - transform.position));
                if (IsFacedByPlayer(player, transform.position, 60f)) break;
                wait += Time.deltaTime;
                yield return null;
            }

            // BOO, then a short pause before vanishing.
            SetTrigger("jump");
            TrySayLine(SceneLine("boo", "BOO!", "BOO! Hehehe!", "Gotcha!"), 1.5f);
            Sfx(SoundMoment.Boo);
            Plugin.Log.LogInfo("Red Light Green Light: BOO!");
            yield return new WaitForSeconds(0.7f);
            VanishHere();
        }

        /// <summary>Dance on the grave until caught or bored.</summary>
        private IEnumerator TombstoneDance()
        {
            // Dances for up to 180 s unless the player comes within the catch distance.
            float timeout = 180f;
            float t = 0f;
            float nextDance = 0f;
            bool caught = false;
            // Parsed once; PlayEmote picks from this list each time a dance ends.
            List<string> dances = NameList.Parse(Plugin.TombstoneDances.Value);

            while (t < timeout)
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead()) { Destroy(gameObject); yield break; }

                // Caught by coming closer than the catch distance, or by a report from another
                // player.
                if (DistanceToPlayer(player) < Plugin.TombstoneCatchDistance.Value || RemoteSaw(_pokeClose))
                {
                    caught = true;
                    break;
                }

                // Called every frame to keep the loop alive; _loopSent keeps the network message
                // to once.
                SfxLoop(SoundMoment.Dance);
                if (t >= nextDance)
                {
                    AnimationClip clip = PlayEmote(dances);
                    // The next dance starts at 95% of the clip, at least 1.5 s in: a 4 s clip is
                    // followed after 3.8 s. With no clip he waits 3 s.
                    nextDance = t + (clip != null ? Mathf.Max(1.5f, clip.length * 0.95f) : 3f);
                }

                t += Time.deltaTime;
                yield return null;
            }

            // The dance pose and loop end on both outcomes, before the line or the poof.
            RestoreEmote();
            SfxStop();

            if (caught)
            {
                Player player = Player.m_localPlayer;
                if (player != null) FaceDirection(Flat(player.transform.position - transform.position));
                TrySayLine(SceneLine("tombstone", "{me} not touch your things! {me} just dance!",
                    "Was like this when {me} got here!", "Nice grave. Good for dancing. Bye!"), 3f);
                Sfx(SoundMoment.Caught);
                Plugin.Log.LogInfo("Tombstone Dancer: caught dancing. He bolts.");
                yield return new WaitForSeconds(0.6f);
                yield return RunOffAndVanish(9f, Plugin.ExitRunDistance.Value);
            }
            else
            {
                VanishHere();
            }
        }

        private void OnPlayerEmote(string emote)
        {
            // The copy waits 0.6 s behind the player; a newer emote in that time replaces the
            // waiting one.
            _pendingEmote = emote;
            _pendingEmoteAt = Time.time + 0.6f;
        }

        /// <summary>Copy whatever emote the player does, until time runs out or he's put off.</summary>
        private IEnumerator Copycat()
        {
            // Standing still, he copies the player's emotes for CopycatDuration seconds; the value
            // of why decides how he leaves.
            SetSpeed(0f);
            // The handler is added before the try, and the finally removes it when the loop ends
            // or the coroutine breaks out with yield break. OnDestroy removes it when he is
            // destroyed mid-scene.
            Plugin.PlayerEmoted += OnPlayerEmote;
            float duration = Plugin.CopycatDuration.Value;
            float t = 0f;
            // Stays at time unless the loop breaks for a reason.
            string why = "time";

            try
            {
                while (t < duration)
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || player.IsDead()) { Destroy(gameObject); yield break; }

                    float dist = DistanceToPlayer(player);
                    // More than 60 m away the player has left him behind.
                    if (dist > 60f) { why = "left behind"; break; }
                    // Within 4 m, the same distance CatchDistanceForScene reports for this scene,
                    // he flees.
                    if (dist < 4f || RemoteSaw(_pokeClose)) { why = "too close"; break; }

                    FaceDirection(Flat(player.transform.position - transform.position));

                    // Only copied once its delay has passed, and cleared so each emote is copied
                    // once.
                    if (_pendingEmote != null && Time.time >= _pendingEmoteAt)
                    {
                        string emote = _pendingEmote;
                        _pendingEmote = null;

                        // Pointing at him is rude.
                        if (emote.IndexOf("point", StringComparison.OrdinalIgnoreCase) >= 0
                            && IsFacedByPlayer(player, transform.position, 30f))
                        {
                            // A point emote while facing him within 30 degrees ends the scene as
                            // rude.
                            why = "rude";
                            break;
                        }

                        AnimationClip clip = PlayEmote(new[] { emote });
                        Plugin.DebugLog(clip != null
                            ? "Copycat copies '" + emote + "' (" + clip.name + ")."
                            : "Copycat doesn't know '" + emote + "'.");
                        // An emote he can't match gets a question mark bubble.
                        if (clip == null) TrySayLine("?", 1.5f);
                    }

                    t += Time.deltaTime;
                    yield return null;
                }
            }
            finally
            {
                Plugin.PlayerEmoted -= OnPlayerEmote;
            }

            RestoreEmote();
            Plugin.Log.LogInfo("Copycat: leaving (" + why + ").");

            // Each reason has its own exit: stagger and run, flee, a plain poof, or a wave
            // goodbye.
            switch (why)
            {
                case "rude":
                    TrySayLine(SceneLine("copycat_rude", "Rude!", "Do not point at {me}!", "{me} not a thing to point at!"), 2.5f);
                    Sfx(SoundMoment.Flee);
                    SetTrigger("stagger");
                    yield return new WaitForSeconds(0.8f);
                    yield return RunOffAndVanish(7.8f, Plugin.ExitRunDistance.Value);
                    break;
                case "too close":
                    TrySayLine(FleeLine(), 2f);
                    Sfx(SoundMoment.Flee);
                    yield return RunOffAndVanish(9f, Plugin.ExitRunDistance.Value);
                    break;
                case "left behind":
                    VanishHere();
                    break;
                default:
                {
                    AnimationClip wave = PlayEmote(new[] { "wave" });
                    TrySayLine(SceneLine("copycat_bye", "Fun game. Bye!", "{me} tired now. Bye bye!", "Again tomorrow!"), 2.5f);
                    yield return new WaitForSeconds(wave != null ? Mathf.Clamp(wave.length, 1.5f, 3f) : 1.5f);
                    RestoreEmote();
                    VanishHere();
                    break;
                }
            }
        }

        /// <summary>Sit by the fire until caught or bored.</summary>
        private IEnumerator CampfireSquat()
        {
            // He sits where he spawned, turned to a given rotation or toward a given point,
            // cycling poses until caught or 240 s pass.
            SetSpeed(0f);
            if (_show.SpawnRotation.HasValue)
                transform.rotation = _show.SpawnRotation.Value;
            else if (_show.FacePoint.HasValue)
                transform.rotation = Quaternion.LookRotation(Flat(_show.FacePoint.Value - transform.position).normalized, Vector3.up);

            // A show with a seat pose uses only that one; otherwise the configured campfire poses.
            List<string> poses = _show.SeatPose == null
                ? NameList.Parse(Plugin.CampfirePoses.Value)
                : new List<string> { _show.SeatPose };
            // The spawn point is kept so the seat offsets below are always measured from it and
            // never add up frame after frame.
            Vector3 seat = transform.position;
            float t = 0f;
            float nextPose = 0f;
            float timeout = 240f;
            bool caught = false;

            while (t < timeout)
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead()) { Destroy(gameObject); yield break; }

                // Caught by coming closer than the catch distance, or by a report from another
                // player.
                if (DistanceToPlayer(player) < Plugin.CampfireCatchDistance.Value || RemoteSaw(_pokeClose))
                {
                    caught = true;
                    break;
                }

                // On a seat, keep him placed on it.
                if (_show.SeatPose != null)
                    transform.position = seat + Vector3.up * Plugin.SeatUp.Value + transform.forward * Plugin.SeatForward.Value;

                if (t >= nextPose)
                {
                    AnimationClip clip = PlayEmote(poses);
                    // Poses change at 95% of the clip, at least 1.5 s in, or every 4 s with no
                    // clip.
                    nextPose = t + (clip != null ? Mathf.Max(1.5f, clip.length * 0.95f) : 4f);
                }

                t += Time.deltaTime;
                yield return null;
            }

            RestoreEmote();
            // Not caught within the timeout: a quiet poof.
            if (!caught) { VanishHere(); yield break; }

            Player p = Player.m_localPlayer;
            if (p != null) FaceDirection(Flat(p.transform.position - transform.position));
            SetTrigger("stagger");
            TrySayLine(SceneLine("campfire", "{me} just warming hands! Bye!", "Nice fire. {me} go now.",
                "Was cold! {me} not touch anything!"), 3f);
            Sfx(SoundMoment.Caught);
            Plugin.Log.LogInfo("Campfire Squatter: caught. He bolts.");
            yield return new WaitForSeconds(0.6f);
            yield return RunOffAndVanish(9f, Plugin.ExitRunDistance.Value);
        }

        /// <summary>Run up, grab some coins, and drop them one by one while running away.</summary>
        private IEnumerator CoinThief()
        {
            // Runs up at 7.8 m/s for at most 8 s, aiming 2 m from the player and stopping once
            // within 2.2 m.
            float timeout = 8f;
            while (timeout > 0f)
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) { Destroy(gameObject); yield break; }

                float dist = DistanceToPlayer(p);
                if (dist <= 2.2f) break;

                MoveToward(Flat(p.transform.position - transform.position).normalized,
                    Mathf.Min(7.8f * Time.deltaTime, dist - 2f), 7.8f, p.transform.position);
                timeout -= Time.deltaTime;
                yield return null;
            }

            SetSpeed(0f);
            Player player = Player.m_localPlayer;
            if (player == null) { Destroy(gameObject); yield break; }

            // He takes at most what the player carries, and the fee comes from what would be left:
            // amount 10, carried 12 and fee 5 gives 10 to drop and a fee of 2.
            int toDrop = Mathf.Min(Plugin.ThiefAmount.Value, CoinTheft.CoinsCarried(player));
            int fee = Mathf.Min(Plugin.ThiefFee.Value, Mathf.Max(0, CoinTheft.CoinsCarried(player) - toDrop));

            Vector3 escapeDir;
            // Nothing to take, or no dry escape route, and he leaves without touching anything.
            if (toDrop <= 0 || !FindDryEscape(player, out escapeDir))
            {
                TrySayLine(SceneLine("thief_nope", "{me} want shiny... next time.", "Hmm. No. Too risky."), 2.5f);
                yield return new WaitForSeconds(1.5f);
                yield return RunOffAndVanish(6f, Plugin.ExitRunDistance.Value);
                yield break;
            }

            FaceDirection(Flat(player.transform.position - transform.position));
            // The wait matches the grab animation played, as returned by PlayGrabAnimation.
            float grab = PlayGrabAnimation(Plugin.ThiefGrabAnimation.Value);
            TrySayLine(SceneLine("thief_steal", "Shiny! {me} take!", "Ooh, coins! Mine now!", "{me} borrow these!"), 2.5f);
            Sfx(SoundMoment.Steal);
            Plugin.Log.LogInfo(string.Format("Coin Thief: grabbing {0} coins (fee {1}).", toDrop, fee));
            yield return new WaitForSeconds(grab);
            RestoreEmote();

            float spacing = Plugin.ThiefCoinSpacing.Value;
            float speed = 7.2f;
            float run = 0f;
            // Starting half a spacing in drops the first coin sooner: with spacing 2 the first
            // falls after 1 m and then one every 2 m.
            float sinceDrop = spacing * 0.5f;
            int dropped = 0;

            // Stops when all coins are dropped or after 80 m of running.
            while (dropped < toDrop && run < 80f)
            {
                float step = speed * Time.deltaTime;
                MoveToward(escapeDir, step, speed);
                run += step;
                sinceDrop += step;

                // Over water no coin is dropped, and sinceDrop keeps growing, so the next one
                // falls on the first dry step.
                if (sinceDrop >= spacing && !IsUnderwater(transform.position))
                {
                    sinceDrop = 0f;
                    Player current = Player.m_localPlayer;
                    // Rechecked per coin, since the player may have spent or dropped coins
                    // meanwhile.
                    if (current == null || current.IsDead() || CoinTheft.CoinsCarried(current) < 1)
                    {
                        Plugin.Log.LogInfo("Coin Thief: you have no coins left for him to drop, so he stops.");
                        break;
                    }

                    // A coin only leaves the player once it's safely on the ground.
                    if (CoinTheft.DropOneCoin(transform.position + Vector3.up * 0.6f - escapeDir * 0.3f))
                    {
                        // Sound, then one coin taken from the player, in that order only after the
                        // drop succeeded.
                        SfxAt(SoundMoment.CoinDrop);
                        CoinTheft.TakeCoins(current, 1);
                        dropped++;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Coin Thief: couldn't drop a coin, so he stops stealing. You lost nothing.");
                        break;
                    }
                }
                yield return null;
            }

            // The fee is only taken when every coin was dropped, and it is clamped again to what
            // the player holds now.
            if (fee > 0 && dropped == toDrop)
            {
                Player payer = Player.m_localPlayer;
                if (payer != null) CoinTheft.TakeCoins(payer, Mathf.Min(fee, CoinTheft.CoinsCarried(payer)));
                TrySayLine(SceneLine("thief_fee", "{me} keep a little. Fee!", "Finder's fee! Hehehe!")
                    .Replace("{n}", fee.ToString()), 2.5f);
            }
            else
            {
                TrySayLine(SceneLine("thief_oops", "Oops! Hole in pocket!", "Wait... where shiny go?", "{me} bad at stealing."), 2.5f);
            }

            Plugin.Log.LogInfo(string.Format("Coin Thief: dropped {0} coin(s) along his path{1}.", dropped,
                fee > 0 && dropped == toDrop ? string.Format(", kept {0}", fee) : ""));
            // A short 6 m run at the thief's speed before vanishing.
            yield return RunOffAndVanish(speed, 6f);
        }

        /// <summary>Play the configured grab move and return how long to wait for it.</summary>
        private float PlayGrabAnimation(string name)
        {
            // Returns how long to wait: 0.4 s for none or an unknown name, 0.6 s for one of his
            // own triggers, or the emote clip's length clamped to 0.4 to 1.5 s.
            name = (name ?? "").Trim();
            if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase)) return 0.4f;

            // Animator trigger names are tried before player emotes.
            if (_animParams.Contains(name))
            {
                SetTrigger(name);
                return 0.6f;
            }

            AnimationClip clip = PlayEmote(new[] { name });
            if (clip == null)
            {
                Plugin.Log.LogInfo("Coin Thief: no animation called '" + name
                    + "'. Use 'none', one of his own (jump, stagger, swing_longsword, spear_throw), or a name from the 'Player animations' log line.");
                return 0.4f;
            }
            Plugin.DebugLog("Coin Thief grab: " + clip.name);
            return Mathf.Clamp(clip.length, 0.4f, 1.5f);
        }

        /// <summary>A direction away from the player with dry, fairly level ground all the
        /// way along his coin trail.</summary>
        private bool FindDryEscape(Player p, out Vector3 dir)
        {
            // Starts from the direction away from the player, or behind him if they stand on the
            // same spot.
            Vector3 away = Flat(transform.position - p.transform.position);
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            away.Normalize();

            // The trail has to cover every coin plus a spare spacing and 4 m: spacing 2 and 10
            // coins needs 26 m.
            float needed = Plugin.ThiefCoinSpacing.Value * (Plugin.ThiefAmount.Value + 1) + 4f;
            // Straight away first, then widening to each side up to 90 degrees.
            foreach (float angle in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f })
            {
                Vector3 candidate = Quaternion.Euler(0f, angle, 0f) * away;
                bool dry = true;
                float lastY = transform.position.y;
                // Probes every 3 m; a probe with no ground, under water, or more than 3 m above or
                // below the previous one rejects the whole direction.
                for (float d = 3f; d <= needed && dry; d += 3f)
                {
                    Vector3 probe = transform.position + candidate * d;
                    Vector3 ground;
                    if (!TryGround(probe, lastY, out ground) || IsUnderwater(ground) || Mathf.Abs(ground.y - lastY) > 3f)
                        dry = false;
                    else
                        lastY = ground.y;
                }
                if (dry)
                {
                    dir = candidate;
                    return true;
                }
            }

            // With no dry direction the plain away direction is returned, but with false, and
            // CoinThief gives up on that.
            dir = away;
            return false;
        }

        /// <summary>Sneak up unseen and slip gifts into the player's pockets; caught, drop them and run.</summary>
        private IEnumerator Gifter()
        {
            // Creeps up at 2.6 m/s while unwatched; being watched for 0.3 s catches him, reaching
            // 1.8 m delivers the gifts.
            float timeout = 120f;
            float t = 0f;
            float watched = 0f;
            bool caught = false;

            while (t < timeout)
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) { Destroy(gameObject); yield break; }

                float dist = DistanceToPlayer(p);
                if (dist > 60f) { VanishHere(); yield break; }

                // Faced by the player within the watch angle and with a clear line; a report from
                // another player also counts.
                bool seen = IsFacedByPlayer(p, transform.position, Plugin.RedLightWatchAngle.Value) && HasLineOfSight(Head);
                if (RemoteSaw(_pokeWatched)) seen = true;
                // Continuous watching only: one unwatched frame resets the count.
                watched = seen ? watched + Time.deltaTime : 0f;
                if (watched > 0.3f)
                {
                    caught = true;
                    break;
                }

                if (dist <= 1.8f) break;

                Vector3 toPlayer = Flat(p.transform.position - transform.position);
                MoveToward(toPlayer.normalized, Mathf.Min(2.6f * Time.deltaTime, dist - 1.6f), 2.6f, p.transform.position);
                t += Time.deltaTime;
                yield return null;
            }

            SetSpeed(0f);
            // Ran out of time without arriving or being caught: a quiet poof.
            if (t >= timeout) { VanishHere(); yield break; }

            Player player = Player.m_localPlayer;
            if (player == null) { Destroy(gameObject); yield break; }

            // Rolled before branching, so a caught gifter drops the same gifts he would have
            // given.
            List<Gifts.Gift> gifts = Gifts.Roll(Rng);

            if (caught)
            {
                FaceDirection(Flat(player.transform.position - transform.position));
                SetTrigger("stagger");
                TrySayLine(SceneLine("gift_caught", "{me} not here! Is present! Bye!", "Eep! Surprise ruined!",
                    "{me} was never here. Take it!"), 2.5f);
                Sfx(SoundMoment.Caught);
                // DropAt returns how many gifts landed, used only for the log.
                int onGround = Gifts.DropAt(gifts, transform.position + Vector3.up * 0.6f);
                Plugin.Log.LogInfo(string.Format("Gifter: caught! He dropped {0} gift(s) on the ground and bolts.", onGround));
                yield return new WaitForSeconds(0.5f);
                yield return RunOffAndVanish(9f, Plugin.ExitRunDistance.Value);
                yield break;
            }

            float grab = PlayGrabAnimation(Plugin.ThiefGrabAnimation.Value);
            // The grab wait is capped at 0.8 s here.
            yield return new WaitForSeconds(Mathf.Min(grab, 0.8f));
            RestoreEmote();

            // Checked again since the grab wait yielded frames.
            player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { Destroy(gameObject); yield break; }

            int given, droppedAtFeet;
            // Returns the best tier among the gifts, plus how many went into pockets and how many
            // fell at the player's feet.
            LootTier best = Gifts.GiveTo(player, gifts, out given, out droppedAtFeet);
            // Nothing given or dropped means the loot table produced nothing usable.
            if (given + droppedAtFeet == 0)
            {
                Plugin.Log.LogInfo("Gifter: nothing in the loot table could be given (check the item names in the log). He leaves.");
                VanishHere();
                yield break;
            }

            // The message differs when something didn't fit and fell.
            Delivery.ShowPlainText(Melvorio.Shared.Translations.T(droppedAtFeet > 0 ? "fulingheckler_pockets_fell" : "fulingheckler_pockets"));
            Sfx(SoundMoment.Gift);

            string line;
            // The line matches the best tier given: Nice, Treasure, or anything else.
            if (best == LootTier.Nice)
                line = SceneLine("gift_nice", "{me} make that. You welcome.");
            else if (best == LootTier.Treasure)
                line = SceneLine("gift_treasure", "{me} found it. {me} not want it. Yours.");
            else
                line = SceneLine("gift_junk", "Present! Hehehe!", "{me} share. {me} generous.");
            TrySayLine(line, 2.5f);

            Plugin.Log.LogInfo(string.Format("Gifter: slipped you {0} gift(s){1}. Best: {2}.", given,
                droppedAtFeet > 0 ? string.Format(", {0} didn't fit and dropped at your feet", droppedAtFeet) : "",
                best));
            yield return new WaitForSeconds(0.8f);
            VanishHere();
        }

        private void DressAsTold()
        {
            // Dresses exactly as the host reported, with no dice; failures are not logged.
            if (!string.IsNullOrEmpty(_show.PuppetHelmet)) WearHelmet(_show.PuppetHelmet, false);

            string why;
            // Only items that attach are recorded, so this copy's own WriteState (never used for a
            // puppet) would list what it really wears.
            if (_show.PuppetOutfit != null)
                foreach (string item in _show.PuppetOutfit)
                    if (Gear.TryAttach(item, null, _body, _copyVisual, 1f, out why)) _outfitWorn.Add(item);

            if (_show.PuppetTorch)
            {
                Transform rightHand = Gear.FindSlotOnCopy(_prefab, _sourceVisual, _copyVisual, "m_rightHand");
                if (Gear.TryAttach(Look.TorchItem, rightHand, _body, _copyVisual, Look.HeldItemSize, out why))
                    _hasTorch = true;
            }
        }

        /// <summary>
        /// Each sound plays here and is forwarded with a mode code PuppetSound understands: 0 on
        /// the body.
        /// </summary>
        private void Sfx(SoundMoment m) { Sounds.Instance?.PlayOn(gameObject, m); _net?.Sound(m, 0, transform.position); }

        /// <summary>
        /// Mode 1: at a fixed point, so it outlives the object.
        /// </summary>
        private void SfxAt(SoundMoment m) { Sounds.Instance?.PlayAt(transform.position, m); _net?.Sound(m, 1, transform.position); }

        /// <summary>
        /// Mode 2 is sent only when the loop changes, although this is called every frame.
        /// </summary>
        private void SfxLoop(SoundMoment m) { Sounds.Instance?.KeepPlaying(gameObject, m); if (_loopSent != m) { _loopSent = m; _net?.Sound(m, 2, transform.position); } }

        /// <summary>
        /// Mode 3 stops the loop; the sound passed with it is ignored by PuppetSound.
        /// </summary>
        private void SfxStop() { Sounds.Instance?.StopLoop(gameObject); if (_loopSent != null) { _loopSent = null; _net?.Sound(SoundMoment.Dance, 3, transform.position); } }

        /// <summary>
        /// Shown here and sent with the same position and effects string.
        /// </summary>
        private void PoofHere(string effects) { Poof.At(transform.position, effects); _net?.Poof(transform.position, effects); }

        private AnimationClip PlayEmote(IList<string> names)
        {
            // Returns the clip that played, or null when none of the names matched or there is no
            // emote helper.
            AnimationClip c = _emotes != null ? _emotes.TryPlay(names, Rng) : null;
            // Only a played clip is recorded and shared.
            if (c != null) { _emoteNow = c.name; _net?.Emote(c.name); }
            return c;
        }
        /// <summary>
        /// Clears the pose locally and shares an empty name, which copies read as restore.
        /// </summary>
        private void RestoreEmote() { if (_emotes != null) _emotes.Restore(); _emoteNow = ""; _net?.Emote(""); }

        /// <summary>Another player reported seeing this recently enough for it to count.</summary>
        private static bool RemoteSaw(float when) { return Time.time - when < 0.6f; }

        /// <summary>
        /// Reaches only the own goblin, and only while the poke's visit matches the one it is
        /// broadcasting; the kind stamps the time that RemoteSaw checks.
        /// </summary>
        internal static void ReceivePoke(int visit, int kind)
        {
            FulingActor a = _current;
            if (a == null || a._net == null || a._net.VisitId != visit) return;
            switch (kind)
            {
                case VisitCaster.PokeSpotted: a._pokeSpotted = Time.time; break;
                case VisitCaster.PokeWatching: a._pokeWatched = Time.time; break;
                case VisitCaster.PokeClose: a._pokeClose = Time.time; break;
            }
        }
        /// <summary>
        /// Start far in the past so RemoteSaw is false until a real poke arrives.
        /// </summary>
        private float _pokeSpotted = -99f, _pokeWatched = -99f, _pokeClose = -99f;

        private void StartBroadcasting()
        {
            // Rehearsals and puppets are never shared, and sharing must be wanted.
            if (_show.Fitting || _show.Puppet || !Visits.ShouldBroadcast) return;
            _net = new VisitCaster(this);
            // The full state is sent once straight away; LateUpdate keeps resending it.
            _net.State();
            Plugin.DebugLog("Sharing this visit with other players (visit " + _net.VisitId
                + (Visits.EchoWanted ? ", echo test" : "") + ").");
        }

        /// <summary>
        /// LateUpdate runs after the frame's coroutine steps, so what is sent reflects this frame's
        /// moves.
        /// </summary>
        private void LateUpdate()
        {
            // Puppets are driven from here instead of by a scene coroutine.
            if (_show != null && _show.Puppet) { PuppetUpdate(); return; }
            if (_net == null) return;
            // About ten movement updates and one state update a second; the state repeat lets
            // someone who joins late draw the goblin within a second or two.
            if (Time.time >= _nextMove) { _nextMove = Time.time + 0.1f; _net.Move(); }  // ten times a second
            if (Time.time >= _nextState) { _nextState = Time.time + 1f; _net.State(); } // a late joiner, within a second or two
        }

        /// <summary>
        /// The table entry is removed only if it still points at this copy, since a newer copy
        /// under the same key may have replaced it.
        /// </summary>
        private void OnDestroyNet()
        {
            if (_net != null) { _net.End(); _net = null; }
            FulingActor cur;
            if (_show != null && _show.Puppet && _puppetKey != null
                && Puppets.TryGetValue(_puppetKey, out cur) && cur == this) Puppets.Remove(_puppetKey);
        }

        // The whole visit as his host describes it: where he is, what he's wearing, what
        // he's doing right now.
        internal void WriteState(ZPackage p)
        {
            // The field order is exactly what SpawnPuppet reads back.
            p.Write((int)_show.Scene);
            Pack.V(p, transform.position);
            Pack.F(p, transform.eulerAngles.y);
            p.Write(_helmetItem ?? "");
            p.Write(string.Join(",", _outfitWorn.ToArray()));
            p.Write(_hasTorch);
            // The show's settings travel with it, so a friend's copy behaves like the real
            // one even with different config on their machine.
            Pack.F(p, Plugin.LurkerNoticeDistance.Value);
            Pack.F(p, Plugin.RedLightWatchAngle.Value);
            // The catch distance for this scene; SpawnPuppet stores it as the copy's _catch.
            Pack.F(p, CatchDistanceForScene());
            // The director id, so copies know where to send their pokes.
            p.Write(Visits.MyId());

            // Whatever he's doing right now: emote, playing dead, a sound that keeps playing.
            p.Write(_emoteNow ?? "");
            p.Write(_deadNow);
            // -1 when no loop is playing, which SpawnPuppet reads as none.
            p.Write(_loopSent != null ? (int)_loopSent.Value : -1);
        }

        /// <summary>How close a player has to get to catch him in this scene.</summary>
        private float CatchDistanceForScene()
        {
            // Lurker, RedLight and Gifter report 0 and are checked with the notice distance and
            // watch angle instead.
            switch (_show.Scene)
            {
                case SceneKind.Heckle: return Plugin.PersonalSpace.Value;
                case SceneKind.Tombstone: return Plugin.TombstoneCatchDistance.Value;
                case SceneKind.Campfire: return Plugin.CampfireCatchDistance.Value;
                case SceneKind.Copycat: return 4f; // the too-close distance in Copycat
                default: return 0f; // Lurker and RLGL reach by line of sight instead
            }
        }

        // Where he is now, which way he faces, and how fast he's animating.
        internal void WriteMove(ZPackage p)
        {
            // Four values: position, yaw, the run speed last set, and the animator's playback
            // speed.
            Pack.V(p, transform.position);
            Pack.F(p, transform.eulerAngles.y);
            Pack.F(p, _speedNow);
            Pack.F(p, _animator != null ? _animator.speed : 1f); // 0 while he's frozen: the puppet matches, or it'd keep running on the spot
        }

        // Whether any shown copy of another player's goblin is within range of a point.
        internal static bool PuppetNear(Vector3 pos, float range)
        {
            // Null entries are skipped; distance is horizontal only.
            foreach (FulingActor q in Puppets.Values)
                if (q != null && Flat(q.transform.position - pos).magnitude < range) return true;
            return false;
        }

        internal static FulingActor FindPuppet(string key)
        {
            FulingActor a;
            // A destroyed copy still in the table reads as not found.
            return Puppets.TryGetValue(key, out a) && a != null ? a : null;
        }

        /// <summary>
        /// Clears everything: the own goblin, every shown copy, the failed keys and the staging
        /// parent; the next copy rebuilds the staging parent.
        /// </summary>
        internal static void RemoveAll()
        {
            if (_current != null) Destroy(_current.gameObject);
            foreach (FulingActor a in Puppets.Values)
                if (a != null) Destroy(a.gameObject);
            Puppets.Clear();
            FailedPuppets.Clear();
            if (_staging != null) Destroy(_staging);
        }

        private void OnDestroy()
        {
            // Runs first, for puppets too, so their table entry is cleared.
            OnDestroyNet();     // ends a shared visit, so nobody waits for a goblin that isn't there
            // A destroyed object's coroutines stop without running their finally blocks, so a
            // Copycat cut short would leave its handler on the static event.
            Plugin.PlayerEmoted -= OnPlayerEmote;
            if (_show != null && _show.Puppet) return; // another player's goblin isn't ours to clean up
            // An actor replaced by a newer one is not ours any more, so it can't switch off a
            // rehearsal the new one may be running.
            bool ours = _current == this || _current == null;
            if (_current == this) _current = null;
            // A dress rehearsal ends with the goblin, whichever way it ended: otherwise the
            // config would go on saying 1 and it would run again next time you spawn one.
            if (ours && _show != null && _show.Fitting && Plugin.FittingMode != null && Plugin.FittingMode.Value)
                Plugin.FittingMode.Value = false;
        }

        /// <summary>
        /// While set, MoveToward does nothing at all.
        /// </summary>
        private bool _frozen;

        /// <summary>
        /// Stop him moving and animating, or let him go again.
        /// </summary>
        internal void Freeze(bool on)
        {
            // Freezing also stops the animation at speed 0, and letting go sets it back to 1.
            _frozen = on;
            if (_animator != null) _animator.speed = on ? 0f : 1f;
        }

        // --- Moving without walking through things ---

        private const float StepUp = 0.3f;
        /// <summary>
        /// How far ahead of a step the blocking rays reach beyond the step itself.
        /// </summary>
        private const float BodyRadius = 0.4f;
        /// <summary>
        /// Height of the lower blocking ray; anything lower than this is stepped over or onto.
        /// </summary>
        private const float KneeHeight = 0.35f;
        /// <summary>
        /// Height of the upper blocking ray.
        /// </summary>
        private const float ChestHeight = 0.9f;
        /// <summary>
        /// How often, in seconds, RouteDirection asks for a new path.
        /// </summary>
        private const float RepathSeconds = 0.5f;

        /// <summary>
        /// -1 means not built yet; the mask and the terrain layer are filled on first use.
        /// </summary>
        private static int _groundMask = -1;
        private static int _terrainLayer = -1; // the ground itself, not a stone or a post on it

        private static int GroundMask
        {
            get
            {
                if (_groundMask == -1)
                {
                    _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
                    _terrainLayer = LayerMask.NameToLayer("terrain");
                }
                return _groundMask;
            }
        }

        /// <summary>
        /// The ground under a point, found by casting down from above it. False if there's
        /// none, or it's far above or below the reference height.
        /// </summary>
        private static bool TryGround(Vector3 p, float referenceY, out Vector3 ground)
        {
            bool onTerrain;
            return TryGround(p, referenceY, out ground, out onTerrain);
        }

        /// <summary>
        /// Casts 40 m straight down from 6 m above the higher of the point and the reference; with
        /// both at 30 it covers 36 down to -4. A hit more than 12 m from the reference is refused.
        /// </summary>
        private static bool TryGround(Vector3 p, float referenceY, out Vector3 ground, out bool onTerrain)
        {
            Vector3 top = new Vector3(p.x, Mathf.Max(referenceY, p.y) + 6f, p.z);
            RaycastHit hit;
            if (Physics.Raycast(top, Vector3.down, out hit, 40f, GroundMask))
            {
                ground = hit.point;
                // Tells whether the hit was the terrain itself or something standing on it.
                onTerrain = hit.collider != null && hit.collider.gameObject.layer == _terrainLayer;
                return Mathf.Abs(ground.y - referenceY) < 12f;
            }
            // No hit: the point is returned unchanged and the answer is no.
            ground = p;
            onTerrain = false;
            return false;
        }

        // Scratch list for Reachable.
        private static readonly List<Vector3> _probePath = new List<Vector3>();

        /// <summary>
        /// Whether the game's own pathing finds a full walkable path between two points.
        /// Without pathing, or if it fails, the answer is no.
        /// </summary>
        private static bool Reachable(Vector3 from, Vector3 to)
        {
            // Asks for a full path only, so a partial route counts as unreachable.
            Pathfinding pf = Pathfinding.instance;
            if (pf == null) return false;
            try { return pf.GetPath(from, to, _probePath, Pathfinding.AgentType.Humanoid, true, false, false); }
            catch { return false; }
        }


        /// <summary>
        /// The best standing spot among candidate points: dry and reachable from the player
        /// if any is, else the first dry spot on terrain, else the first dry spot at all.
        /// </summary>
        private static bool PickSpot(Player player, IEnumerable<Vector3> candidates, out Vector3 spot)
        {
            // Returns on the first candidate with ground, dry and reachable; otherwise the first
            // dry one on terrain, then the first dry one of any kind.
            Vector3 origin = player.transform.position;

            Vector3? dryTerrain = null;
            Vector3? anyDry = null;

            foreach (Vector3 candidate in candidates)
            {
                Vector3 ground;
                bool terrain;
                // The player's height is the reference, so ground far above or below the player is
                // skipped.
                if (!TryGround(candidate, origin.y, out ground, out terrain)) continue; // no ground there
                if (IsUnderwater(ground)) continue;

                // Checked from the spot to the player, the way he will walk.
                if (Reachable(ground, origin)) { spot = ground; return true; }

                if (terrain && dryTerrain == null) dryTerrain = ground;
                if (anyDry == null) anyDry = ground;
            }

            // False only when no candidate had dry ground at all; the zero vector is never used in
            // that case.
            spot = dryTerrain ?? anyDry ?? Vector3.zero;
            return dryTerrain != null || anyDry != null;
        }

        /// <summary>Take one step towards the goal (or along the direction), following the
        /// game's path where there is one and sidestepping what's in the way.</summary>
        private void MoveToward(Vector3 dir, float step, float animSpeed = RunSpeed, Vector3? goal = null)
        {
            // Zero or negative steps, a frozen goblin or a vertical direction do nothing.
            if (step <= 0f || _frozen) return;
            dir = Flat(dir);
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();

            Vector3 pos = transform.position;
            Vector3 intended;
            Vector3 next;

            // With no goal given, the route aims 15 m along the direction; with no path, the
            // direction itself is used.
            intended = RouteDirection(goal ?? pos + dir * 15f)
                .GetValueOrDefault(dir);
            // Tries the route direction first.
            if (TryStep(pos, intended, step, out next))
            { Go(intended, next, animSpeed); return; }

            // Something we couldn't route around is in the way: slide off the face of it
            // instead of standing there.
            foreach (float angle in Sidesteps)
            {
                // Then turns of 35, 70 and 105 degrees, alternating right and left.
                Vector3 side = Quaternion.Euler(0f, angle, 0f) * intended;
                if (TryStep(pos, side, step, out next))
                { Go(side, next, animSpeed); return; }
            }

            // Boxed in: look about, don't march on the spot.
            FaceDirection(intended);
            // Every direction blocked: he turns toward where he wanted to go and the run animation
            // stops.
            SetSpeed(0f);
        }

        /// <summary>
        /// Faces the step's direction, reports the speed to the animator and other players, then
        /// moves.
        /// </summary>
        private void Go(Vector3 dir, Vector3 next, float animSpeed)
        {
            FaceDirection(dir);
            SetSpeed(animSpeed);
            transform.position = next;
        }

        /// <summary>
        /// Order in which sidesteps are tried, smallest turn first.
        /// </summary>
        private static readonly float[] Sidesteps = { 35f, -35f, 70f, -70f, 105f, -105f };

        /// <summary>
        /// Can he move that way this far? Blocked if something is in the way at chest or knee
        /// height; otherwise he lands on whatever ground is below the new spot.
        /// </summary>
        private static bool TryStep(Vector3 pos, Vector3 dir, float step, out Vector3 next)
        {
            // next starts as the current position, so a blocked step reports no movement.
            next = pos;
            // Either ray hitting something within the step plus BodyRadius blocks the step.
            if (Physics.Raycast(pos + Vector3.up * ChestHeight, dir, step + BodyRadius, GroundMask)) return false;
            if (Physics.Raycast(pos + Vector3.up * KneeHeight, dir, step + BodyRadius, GroundMask)) return false;

            Vector3 goal = pos + dir * step;
            RaycastHit hit;
            // Casting from 0.3 m above the target down 8.3 m lets him step up at most 0.3 m and
            // drop up to 8 m.
            if (Physics.Raycast(goal + Vector3.up * StepUp, Vector3.down, out hit, 8.3f, GroundMask))
            {
                next = hit.point;
                return true;
            }
            // No ground found: he moves across at his current height.
            next = new Vector3(goal.x, pos.y, goal.z);
            return true;
        }

        // Follow the game's own path for stairs and doorways, replanning only occasionally.
        private readonly List<Vector3> _path = new List<Vector3>();
        /// <summary>
        /// Far in the past so the first call plans at once.
        /// </summary>
        private float _pathAt = -99f;
        private Vector3 _pathGoal;
        /// <summary>
        /// False when the last plan failed; RouteDirection then returns null.
        /// </summary>
        private bool _havePath;

        /// <summary>
        /// Which way to walk towards the goal along the game's path, replanning every half
        /// second or when the goal moves more than a few metres. Null when there's no path
        /// to follow.
        /// </summary>
        private Vector3? RouteDirection(Vector3 goal)
        {
            // Without the game's pathing there's no route, and MoveToward uses its straight
            // direction.
            Pathfinding pf = Pathfinding.instance;
            if (pf == null) return null;

            Vector3 pos = transform.position;
            // Replans every RepathSeconds, or as soon as the goal has moved more than 3 m across
            // the ground.
            if (Time.time - _pathAt > RepathSeconds || Flat(goal - _pathGoal).magnitude > 3f)
            {
                _pathAt = Time.time;
                _pathGoal = goal;
                // A partial path is accepted here, unlike Reachable, so he still heads the right
                // way when the goal itself can't be reached.
                try { _havePath = pf.GetPath(pos, goal, _path, Pathfinding.AgentType.Humanoid, requireFullPath: false); }
                catch { _havePath = false; }
            }
            if (!_havePath) return null;

            while (_path.Count > 0 && Flat(_path[0] - pos).magnitude < 0.4f) _path.RemoveAt(0);
            // Waypoints within 0.4 m are dropped first; an empty path gives null.
            if (_path.Count == 0) return null;

            Vector3 dir = Flat(_path[0] - pos);
            // A zero-length direction to the next waypoint also gives null.
            return dir.sqrMagnitude > 0.0001f ? dir.normalized : (Vector3?)null;
        }
    }
}

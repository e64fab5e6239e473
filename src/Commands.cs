/*
 * Adds a `heckler` console command to the game's Terminal and sends each subcommand to the plugin,
 * the current actor or the portrait renderer. Run reads the subcommand from the second argument
 * and takes later arguments as numbers or names. Portrait aims a single-use camera at the actor's
 * head and renders once into a texture. It writes a PNG under the config folder, and its finally
 * block puts back any layers it changed and destroys everything it created, whether the shot
 * succeeded or not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FulingHeckler
{
    /// <summary>
    /// The `heckler` console command: summon him, stage a scene, freeze him, find him,
    /// or save a portrait of him.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// Register keeps no reference to the command it constructs, so Unregister reaches
        /// Terminal's private static "commands" dictionary through this accessor and removes the
        /// entry by name.
        /// </summary>
        static readonly AccessTools.FieldRef<Dictionary<string, Terminal.ConsoleCommand>> TerminalCommands =
            AccessTools.StaticFieldRefAccess<Dictionary<string, Terminal.ConsoleCommand>>(
                AccessTools.Field(typeof(Terminal), "commands"));

        /// <summary>
        /// Keys are lowercase because Run lowercases the subcommand before its default branch looks
        /// it up here.
        /// </summary>
        static readonly Dictionary<string, SceneKind> SceneNames = new Dictionary<string, SceneKind>
        {
            { "lurker", SceneKind.Lurker }, { "redlight", SceneKind.RedLight },
            { "tombstone", SceneKind.Tombstone }, { "copycat", SceneKind.Copycat },
            { "campfire", SceneKind.Campfire }, { "thief", SceneKind.CoinThief },
            { "gifter", SceneKind.Gifter }
        };

        const string Command = "heckler";
        const string Usage = "heckler summon [emote] | heckler torch | heckler lurker|redlight|tombstone|copycat|campfire|thief|gifter | heckler freeze | heckler unfreeze | heckler where | heckler portrait|photo [distance] [turn] [height] [size] [above] | heckler status";

        internal static void Register()
        {
            // The lambda passes the terminal context and the raw argument array; Run treats index
            // 1 as the subcommand and index 2 onward as its parameters.
            new Terminal.ConsoleCommand(
                Command,
                "Fuling Heckler: " + Usage,
                args => Run(args.Context, args.Args));
        }

        internal static void Unregister()
        {
            // Dictionary.Remove returns false instead of throwing when the key is missing, so
            // calling this twice is harmless.
            TerminalCommands.Invoke().Remove(Command);
        }

        /// <summary>
        /// Outside scene mode the actor's renderers are moved to this layer, and the camera's
        /// culling mask of 1 &lt;&lt; PortraitLayer then draws only them.
        /// </summary>
        const int PortraitLayer = 31;

        /// <summary>
        /// Renders a head-and-shoulders portrait of the actor and saves it as a PNG. Outside
        /// scene mode his visuals borrow a spare layer so a throwaway camera sees only them,
        /// on a transparent background; in scene mode the main camera's setup is copied and
        /// the shot is cropped to 16:9. Returns the file path, or null if anything goes wrong.
        /// </summary>
        static string Portrait(FulingActor actor, float distance, float turn, float height, int size,
            float above, bool scene = false)
        {
            // The true argument includes inactive children, so their layers are also saved and
            // restored.
            var renderers = actor.GetComponentsInChildren<Renderer>(true);
            var before = new Dictionary<GameObject, int>();
            GameObject camObj = null;
            RenderTexture rt = null;
            Texture2D shot = null;
            try
            {
                var animator = actor.GetComponentInChildren<Animator>();
                // The head bone is only looked up on humanoid rigs; otherwise the aim point is 1.4
                // units above the actor's root.
                var head = animator != null && animator.isHuman
                    ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
                var target = (head != null ? head.position : actor.transform.position + Vector3.up * 1.4f)
                             + Vector3.up * height;
                // With distance 1.3 and turn 0 the camera sits 1.3 units along the actor's
                // forward, facing him; turn 90 swings it round the vertical axis, and above raises
                // only the camera, so it looks down at the target.
                var camPos = target + Quaternion.Euler(0f, turn, 0f) * actor.transform.forward * distance
                             + Vector3.up * above;

                if (!scene)
                {
                    foreach (var renderer in renderers)
                    {
                        before[renderer.gameObject] = renderer.gameObject.layer;
                        renderer.gameObject.layer = PortraitLayer;
                    }
                }

                camObj = new GameObject("FulingHeckler_PortraitCamera");
                var cam = camObj.AddComponent<Camera>();
                if (scene && Camera.main != null)
                    cam.CopyFrom(Camera.main);
                // Kept disabled so it does not render every frame; the single Render call below
                // produces the only image.
                cam.enabled = false;               // rendered by hand below
                if (!scene)
                {
                    cam.cullingMask = 1 << PortraitLayer;
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = new Color(0f, 0f, 0f, 0f);   // transparent
                }
                cam.fieldOfView = scene ? 40f : 30f;
                cam.nearClipPlane = 0.05f;
                cam.allowHDR = false;
                cam.transform.position = camPos;
                cam.transform.LookAt(target);
                // a scene shot is cropped to a 16:9 frame
                int w = size;
                // Integer arithmetic: size 1024 gives 1024 * 9 / 16 = 576 rows.
                int h = scene ? size * 9 / 16 : size;
                rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
                {
                    antiAliasing = 8
                };
                cam.targetTexture = rt;
                cam.aspect = (float)w / h;         // world aspect, crop or no
                cam.Render();

                // ReadPixels copies from whichever RenderTexture is active, so rt is made active
                // for the read and the previous one is put back afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                // Scene shots are opaque and use RGB24; the portrait keeps an alpha channel so the
                // cleared background stays transparent.
                shot = new Texture2D(w, h, scene ? TextureFormat.RGB24 : TextureFormat.RGBA32, false);
                shot.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                shot.Apply();
                RenderTexture.active = prev;

                var folder = Path.Combine(Paths.ConfigPath, "FulingHeckler_portraits");
                Directory.CreateDirectory(folder);
                // Milliseconds in the name keep two shots taken in the same second from
                // overwriting each other.
                var path = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
                File.WriteAllBytes(path, shot.EncodeToPNG());
                return path;
            }
            catch (Exception e)
            {
                // Any failure is logged and turned into null, which Run reports to the console.
                Plugin.Log.LogWarning("Portrait failed (" + e.GetType().Name + ": " + e.Message + ").");
                return null;
            }
            finally
            {
                foreach (var kv in before)
                {
                    // The null check skips objects that Unity destroyed while the shot was being
                    // taken.
                    if (kv.Key != null) kv.Key.layer = kv.Value;
                }
                if (camObj != null) UnityEngine.Object.Destroy(camObj);
                if (shot != null) UnityEngine.Object.Destroy(shot);
                if (rt != null)
                {
                    // Release frees the texture's GPU memory before the object itself is
                    // destroyed.
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
            }
        }

        static void Run(Terminal t, string[] a)
        {
            float F(int i, float d)
            {
                // Missing or unparsable arguments fall back to d; the invariant culture means
                // "1.5" parses the same on every system locale.
                return a.Length > i && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
            }

            // A bare `heckler` shows the status line.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "status";
            var actor = FulingActor.Current;
            switch (sub)
            {
                case "summon":
                    Plugin.Instance.TestSummon(
                        false, null,
                        a.Length > 2 ? string.Join(" ", a, 2, a.Length - 2) : null);
                    break;

                case "torch":
                    Plugin.Instance.TestSummon(false, true, null);
                    break;

                case "freeze":
                case "unfreeze":
                    if (actor == null) { t.AddString("No Fuling is out."); break; }
                    actor.Freeze(sub == "freeze");
                    t.AddString(sub == "freeze"
                        ? "He holds still (heckler unfreeze lets him go on)."
                        : "He carries on.");
                    break;

                case "where":
                    if (actor == null) { t.AddString("No Fuling is out."); break; }
                    var p = actor.transform.position;
                    t.AddString($"Fuling at {p.x:0.00} {p.y:0.00} {p.z:0.00}, facing {actor.transform.eulerAngles.y:0}");
                    break;

                case "photo":
                case "portrait":
                {
                    if (actor == null) { t.AddString("No Fuling is out."); break; }
                    // Positions: a[2] distance (1.3), a[3] turn (0), a[4] height (-0.1), a[5] size
                    // (1024, truncated to int), a[6] above (0); "photo" switches to scene mode, so
                    // "heckler photo 2 90" shoots from 2 units away at a 90-degree turn.
                    var shot = Portrait(actor, F(2, 1.3f), F(3, 0f), F(4, -0.1f), (int)F(5, 1024f), F(6, 0f), sub == "photo");
                    t.AddString(shot != null ? "Portrait saved: " + shot : "Couldn't take the portrait (see the log).");
                    break;
                }

                case "status":
                    t.AddString($"Fuling Heckler {Plugin.Version}: " +
                                $"{(Plugin.Enabled.Value ? "on" : "off")}, " +
                                $"{Plugin.Quips.Count} quips ({Plugin.Language}), " +
                                $"{Plugin.Loot.Entries.Count} loot entries, " +
                                $"{Scenes.Fires.Count} fire(s) loaded, " +
                                $"a Fuling {(actor != null ? "is out" : "isn't out")}.");
                    break;

                default:
                    // Scene names are checked only after the fixed subcommands; anything else
                    // prints the usage text.
                    if (SceneNames.TryGetValue(sub, out var kind))
                        Plugin.Instance.TestScene(kind);
                    else
                        t.AddString(Usage);
                    break;
            }
        }
    }
}

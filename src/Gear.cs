using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FulingHeckler
{
    /// <summary>
    /// Fake gear for the Fuling. An item's model is copied under a hidden staging object, stripped
    /// of all code, colliders and physics, and attached either to the Fuling's own skeleton (body
    /// pieces) or to a bone (held items).
    /// Fake means fake: nothing these copies do can be worn, heard, or give bonuses.
    /// </summary>
    internal static class Gear
    {
        private static GameObject _staging;
        private static bool _loggedFulingGear;
        private static bool _loggedHeldScale;
        private static bool _loggedEffects;

        /// <summary>
        /// The slot on the made-up copy that matches a transform field of the item's VisEquipment:
        /// path down from the source visual, same path on the copy.
        /// </summary>
        public static Transform FindSlotOnCopy(GameObject prefab, Transform sourceVisual, Transform copyVisual, string slotField)
        {
            var item = prefab.GetComponent<VisEquipment>();
            if (item == null) return null;
            Transform slot = default;
            // A missing field or a field of the wrong type throws inside Traverse. It is swallowed
            // here and treated as no slot.
            try { slot = Traverse.Create(item).Field(slotField).GetValue<Transform>(); } catch { }
            if (slot == null) return null;
            var path = new List<string>();
            // Walks up to sourceVisual. If the slot is not under it, the path runs to the scene
            // root and Find is expected to miss.
            for (Transform t = slot; t != null && t != sourceVisual; t = t.parent) path.Add(t.name);
            // An empty path means the slot is the source visual itself, which maps to the copy's
            // root.
            if (path.Count == 0) return copyVisual;
            path.Reverse();
            return copyVisual.Find(string.Join("/", path.ToArray()));
        }

        /// <summary>
        /// Attaches a copy of an item's model. Body pieces (the game's "attach_skin" hook) are
        /// fitted onto the Fuling's own skeleton; anything else is welded to the given bone with a
        /// size fit. False + reason when it can't be done safely.
        /// </summary>
        public static bool TryAttach(string itemPrefabName, Transform rigidJoint, SkinnedMeshRenderer body, Transform skinnedParent, float size, out string reason)
        {
            return TryAttach(itemPrefabName, rigidJoint, body, skinnedParent, size, out reason, out _, out _);
        }

        /// <summary>Same as above, and also returns the made-up copy and the world scale of the
        /// original item.</summary>
        public static bool TryAttach(string itemPrefabName, Transform rigidJoint, SkinnedMeshRenderer body, Transform skinnedParent, float size, out string reason, out GameObject attached, out Vector3 itemWorldScale)
        {
            reason = null;
            attached = null;
            itemWorldScale = Vector3.one;
            try
            {
                if (ObjectDB.instance == null) { reason = "item database not ready"; return false; }
                var prefab = ObjectDB.instance.GetItemPrefab(itemPrefabName);
                if (prefab == null) { reason = "no item called '" + itemPrefabName + "'"; return false; }
                // Both hooks are looked up up front, but a skinned hook always wins over a rigid
                // one when the prefab has both.
                var skinAttach = FindDeep(prefab.transform, "attach_skin");
                var rigidAttach = FindDeep(prefab.transform, "attach");
                if (skinAttach != null)
                {
                    if (body == null) { reason = "couldn't find the goblin's body to fit it to"; return false; }
                    var pieces = skinAttach.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    int bodyBones = body.bones != null ? body.bones.Length : 0;
                    // Skinned pieces take the Fuling's bone array one to one, so every piece must
                    // have exactly as many bones as the body. A null bone array counts as zero.
                    var bad = pieces.FirstOrDefault(r => r.bones == null || r.bones.Length != bodyBones);
                    if (bad != null) { reason = "'" + itemPrefabName + "' bends with the body and was made for a different skeleton " + string.Format("({0} bones vs the Fuling's {1})", (bad.bones != null) ? bad.bones.Length : 0, bodyBones); return false; }
                    var go = SafeCopy(skinAttach.gameObject, itemPrefabName, out reason);
                    if (go == null) return false;
                    go.transform.SetParent(skinnedParent, false);
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // Rebinding to the body's own bones makes the piece follow the Fuling's
                        // skeleton instead of the prefab's bones.
                        r.rootBone = body.rootBone;
                        r.bones = body.bones;
                    }
                    attached = go;
                    return true;
                }
                if (rigidAttach != null)
                {
                    if (rigidJoint == null) { reason = "no bone to attach to"; return false; }
                    var go = SafeCopy(rigidAttach.gameObject, itemPrefabName, out reason);
                    if (go == null) return false;
                    go.transform.SetParent(rigidJoint, false);
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    var want = rigidAttach.lossyScale * size;
                    var bone = rigidJoint.lossyScale;
                    // Divides out the bone's world scale so the copy ends up at the item's own
                    // world size times size. Example: item 1, size 2, bone 0.5 gives local scale
                    // 4.
                    go.transform.localScale = new Vector3(SafeDiv(want.x, bone.x), SafeDiv(want.y, bone.y), SafeDiv(want.z, bone.z));
                    if (!_loggedHeldScale)
                    {
                        _loggedHeldScale = true;
                        Plugin.Log.LogInfo(string.Format("Item fit ({0}): bone scale {1}, item scale {2}, applied local scale {3}.", itemPrefabName, bone, rigidAttach.lossyScale, go.transform.localScale));
                    }
                    WakeEffects(go);
                    attached = go;
                    itemWorldScale = rigidAttach.lossyScale;
                    return true;
                }
                reason = "'" + itemPrefabName + "' has no wearable model";
                return false;
            }
            catch (Exception ex) { reason = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>Copies an item's visual tree under a hidden staging object, strips all code and
        /// makes sure it can't touch the network.</summary>
        private static GameObject SafeCopy(GameObject source, string name, out string reason)
        {
            reason = null;
            if (_staging == null)
            {
                _staging = new GameObject("FulingHeckler_GearStaging");
                // The staging object stays inactive, so a fresh copy under it never runs Awake or
                // OnEnable before Strip removes its code.
                _staging.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_staging);
            }
            var copy = UnityEngine.Object.Instantiate(source, _staging.transform, false);
            Strip(copy);
            // The copy is destroyed and refused if any network view survives Strip. It is still
            // inactive under the staging object here, so nothing on it has run.
            if (copy.GetComponentInChildren<ZNetView>(true) != null) { UnityEngine.Object.DestroyImmediate(copy); reason = "safety check failed (network parts on item copy)"; return null; }
            copy.name = name;
            copy.SetActive(true);
            return copy;
        }

        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// The skinned mesh on the made-up copy that matches the real item's main body mesh. Found
        /// via the item's VisEquipment body reference; falls back to the skinned piece with the most
        /// bones.
        /// </summary>
        public static SkinnedMeshRenderer FindBodyOnCopy(GameObject prefab, Transform sourceVisual, Transform copyVisual)
        {
            try
            {
                var item = prefab.GetComponent<VisEquipment>();
                if (item != null && item.m_bodyModel != null)
                {
                    var path = new List<string>();
                    for (Transform t = item.m_bodyModel.transform; t != null && t != sourceVisual; t = t.parent) path.Add(t.name);
                    path.Reverse();
                    var match = path.Count == 0 ? copyVisual : copyVisual.Find(string.Join("/", path.ToArray()));
                    var smr = match != null ? match.GetComponent<SkinnedMeshRenderer>() : null;
                    if (smr != null) return smr;
                }
            }
            catch { }
            // The skinned piece with the most bones is used when the body reference is missing or
            // does not map onto the copy. This returns null if the copy has no skinned meshes.
            return copyVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(r => r.bones != null ? r.bones.Length : 0).FirstOrDefault();
        }


        /// <summary>
        /// Near-zero divisors return the numerator unchanged instead of producing infinity.
        /// Example: SafeDiv(2, 0.00005) is 2.
        /// </summary>
        private static float SafeDiv(float a, float b) { return Mathf.Abs(b) < 0.0001f ? a : a / b; }

        /// <summary>A held item's own effects (its "equiped" part, lights and particles) may be
        /// switched off on the copy; they are switched back on here.</summary>
        private static void WakeEffects(GameObject go)
        {
            // Both spellings are accepted. The first name searched wins.
            var equiped = FindDeep(go.transform, "equiped") ?? FindDeep(go.transform, "equipped");
            if (equiped != null) ActivateUpTo(equiped, go.transform);
            foreach (var l in go.GetComponentsInChildren<Light>(true))
            {
                ActivateUpTo(l.transform, go.transform);
                l.enabled = true;
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ActivateUpTo(ps.transform, go.transform);
                // Play(true) also starts child systems.
                ps.Play(true);
            }
            if (!_loggedEffects)
            {
                _loggedEffects = true;
                Plugin.Log.LogInfo("Held item effects: 'equiped' part " + ((equiped != null) ? "found" : "not found") + ", " + string.Format("{0} light(s), {1} particle system(s).", go.GetComponentsInChildren<Light>(true).Length, go.GetComponentsInChildren<ParticleSystem>(true).Length));
            }
        }
        private static void ActivateUpTo(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                // Stops at root so that parents outside the copy, such as bones, are never
                // switched on.
                if (t == root) break;
            }
        }

        /// <summary>Removes everything active from a copied model so it can never run, react, or
        /// interact (colliders and rigidbodies stripped too).</summary>
        public static void Strip(GameObject go)
        {
            // Behaviours go first so no script can react to its colliders or rigidbodies being
            // removed. DestroyImmediate is used because the copy is turned on right after.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        }

        /// <summary>Writes the names of every item the Fuling prefab can carry (default, random
        /// weapons, armor, shields and sets) once per session, so they can be copied into the config.</summary>
        public static void LogOwnGearOnce(GameObject prefab)
        {
            if (_loggedFulingGear) return;
            _loggedFulingGear = true;
            // The same item can appear in several lists, so the names are de-duplicated after
            // formatting.
            var all = AllOwnItems(prefab).Select(i => i.name + " (" + ItemType(i) + ")").Distinct().ToArray();
            Plugin.Log.LogInfo(prefab.name + " can carry: " + ((all.Length != 0) ? string.Join(", ", all) : "nothing found") + ". Any of these names work in the Helmets and Torch Item settings.");
        }

        private static System.Collections.Generic.IEnumerable<GameObject> AllOwnItems(GameObject prefab)
        {
            var h = prefab.GetComponent<Humanoid>();
            if (h == null) yield break;
            // Any of these lists may be null, and any of their entries may be null. Both are
            // skipped.
            foreach (var list in new[] { h.m_defaultItems, h.m_randomWeapon, h.m_randomArmor, h.m_randomShield })
                if (list != null) foreach (var i in list) if (i != null) yield return i;
            if (h.m_randomSets != null)
                foreach (var set in h.m_randomSets)
                    if (set?.m_items != null) foreach (var i in set.m_items) if (i != null) yield return i;
        }

        private static string ItemType(GameObject item)
        {
            try
            {
                var id = item.GetComponent<ItemDrop>();
                // "?" is returned when there is no ItemDrop, and also when any link in the item
                // data chain throws.
                return id == null ? "?" : id.m_itemData.m_shared.m_itemType.ToString();
            }
            catch { return "?"; }
        }
    }

  /// <summary>
  /// Places a head piece relative to its joint: records the rest rotation between the body and
  /// the joint, then applies a fit (offset, rotation, size) on top of it.
  /// </summary>
  internal class HelmetFitter : MonoBehaviour
  {
    public string ItemName;
    private Quaternion _restRel = Quaternion.identity;
    private float _boneScale = 1f;
    private Vector3 _itemScale = Vector3.one;

    /// <summary>Records where the piece sits relative to the joint at rest (world space).</summary>
    public void Init(Transform body, Transform joint, Vector3 itemWorldScale)
    {
      // Rest rotation of the joint seen from the body. Apply undoes it so the fit offsets read as
      // body-relative right, up and forward.
      _restRel = Quaternion.Inverse(body.rotation) * joint.rotation;
      float s = joint.lossyScale.x;
      // A near-zero joint scale falls back to 1 so Apply never divides by it.
      _boneScale = Mathf.Abs(s) > 0.0001f ? s : 1f;
      _itemScale = itemWorldScale;
    }

    /// <summary>
    /// Applies the fit: a local offset divided by the joint's scale (x right / y up / z forward),
    /// then rotation (degrees), then overall size (1 keeps the item's own size).
    /// </summary>
    public void Apply(Fit f)
    {
      if (f == null) f = Fit.Identity;
      var inv = Quaternion.Inverse(_restRel);
      var off = new Vector3(f.Side, f.Up, f.Forward);
      // The offset is divided by the joint's x scale only. Example: Up 0.1 on a 0.5-scaled joint
      // becomes 0.2 local, which is 0.1 in world.
      transform.localPosition = inv * off / _boneScale;
      // Turn about up is applied before tilt about right, and both are wrapped between the inverse
      // rest rotation and the rest rotation.
      transform.localRotation = inv * Quaternion.AngleAxis(f.Turn, Vector3.up) * Quaternion.AngleAxis(f.Tilt, Vector3.right) * _restRel;
      var parent = (transform.parent != null) ? transform.parent.lossyScale : Vector3.one;
      // Zero or negative Size means 1, so the piece keeps the item's recorded world scale.
      var want = _itemScale * (f.Size <= 0f ? 1f : f.Size);
      // Uses the parent's current world scale at the moment of the call, so Apply must be re-run
      // if the parent's scale changes.
      transform.localScale = new Vector3(Div(want.x, parent.x), Div(want.y, parent.y), Div(want.z, parent.z));
    }

    private static float Div(float a, float b) { return Mathf.Abs(b) < 0.0001f ? a : a / b; }
  }
}

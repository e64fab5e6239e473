// Stand-in for the Unity engine (UnityEngine): the object model - Object, GameObject, Component,
// Behaviour, MonoBehaviour and Transform, with active state, waking, destroying and copying.
// Plain code so the plugin can run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        private string _name;

        // Set once the engine has destroyed the object; from then on it compares equal to null.
        internal bool destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public static void Destroy(Object obj)
        {
            // Unity destroys at the end of the frame, so the object stays usable until then.
            if ((object)obj != null) Engine.QueueDestroy(obj, double.NegativeInfinity);
        }

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj != null) Engine.QueueDestroy(obj, Engine.Now + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scenes here, so nothing is ever unloaded and there is nothing to keep.
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only whole objects are copied: a component original brings its GameObject along, and
            // the matching component of the copy is handed back.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(source, map);
            Transform t = copy.transform;
            if (worldPositionStays)
            {
                // The copy is parentless for now, so its locals are its world pose: it starts from
                // the original's world pose, which SetParent below then keeps.
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
                t.localScale = source.transform.lossyScale;
            }
            t.Reparent(parent, worldPositionStays);
            copy.UpdateActive();
            return (T)map[original];
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, new Dictionary<Object, Object>());
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.UpdateActive();
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (Component c in Engine.Components)
            {
                if (c is T match && c.gameObject.activeInHierarchy) found.Add(match);
            }
            return found.ToArray();
        }

        public static implicit operator bool(Object o)
        {
            return (object)o != null && !o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            // Like Unity, a destroyed object counts as null.
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                // OnDestroy runs on the whole tree while it is still intact, then everything is
                // marked destroyed and the object leaves its parent.
                go.SendDestroy();
                go.MarkDestroyed();
                go.transform.Reparent(null, false);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb) mb.SendDestroy();
                c.gameObject.components.Remove(c);
                c.destroyed = true;
                Engine.Unregister(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        // A parentless copy of the tree, with components cloned and their references into the
        // tree pointed at the copy. Nothing on it is woken here: the caller places it first.
        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object made in map.Values)
            {
                if (made is Component c && !(c is Transform)) Remap(c, map);
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.layer = source.layer;
            copy.activeSelfField = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component clone = c.CloneComponent();
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.Reparent(copy.transform, false);
            }
            return copy;
        }

        // Points fields that referred into the original tree at their counterparts in the copy.
        // The walk stops at the engine's base classes, whose own state belongs to the engine.
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = c.GetType(); type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(Flags))
                {
                    object value = field.GetValue(c);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object counterpart)) field.SetValue(c, counterpart);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        Array fresh = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++)
                        {
                            var item = (Object)array.GetValue(i);
                            fresh.SetValue((object)item != null && map.TryGetValue(item, out Object mapped) ? mapped : item, i);
                        }
                        field.SetValue(c, fresh);
                    }
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf => activeSelfField;

        public bool activeInHierarchy => activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfField) return;
            activeSelfField = value;
            UpdateActive();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            // A behaviour wakes at once on a live object; on an inactive one it waits until the
            // object first becomes active in the hierarchy.
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T match) return match;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Search(this, activeInHierarchy, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Search(this, activeInHierarchy, includeInactive, found, false);
            return found.ToArray();
        }

        // Self first, then the children depth first in child order. Inactive objects are skipped
        // unless asked for; an inactive object's children are inactive too, so its whole branch
        // goes.
        private static bool Search<T>(GameObject go, bool live, bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!live && !includeInactive) return false;
            foreach (Component c in go.components)
            {
                if (c is T match)
                {
                    found.Add(match);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in go.transform.children)
            {
                if (Search(child.gameObject, live && child.gameObject.activeSelf, includeInactive, found, firstOnly)) return true;
            }
            return false;
        }

        internal void Attach(Component c)
        {
            c.owner = this;
            components.Add(c);
            Engine.Register(c);
        }

        // Called whenever this object's activity may have changed (SetActive, a new parent, a
        // fresh copy): behaviours that are now live wake, and those that are not lose their
        // coroutines, as Unity stops them on deactivation.
        internal void UpdateActive()
        {
            foreach (Component c in components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (activeInHierarchy) mb.Wake();
                else Engine.StopCoroutines(mb);
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.UpdateActive();
        }

        internal void SendDestroy()
        {
            if (destroyed) return;
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed) mb.SendDestroy();
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.SendDestroy();
        }

        internal void MarkDestroyed()
        {
            if (destroyed) return;
            destroyed = true;
            foreach (Component c in components)
            {
                c.destroyed = true;
                Engine.Unregister(c);
            }
            foreach (Transform child in transform.children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        // A component has no name of its own: it goes by its GameObject's.
        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return owner.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = owner.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // A copy for Instantiate: every field copied as is, then the engine's own state reset so
        // the copy starts life unattached, alive and not yet awake.
        internal Component CloneComponent()
        {
            var c = (Component)MemberwiseClone();
            c.owner = null;
            c.destroyed = false;
            c.ResetCopy();
            return c;
        }

        internal virtual void ResetCopy()
        {
            // Plain components carry no engine state beyond the owner and the destroyed flag.
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();

        internal bool awake;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine c)
        {
            c.Stop();
        }

        // Only live, awake, enabled behaviours on active objects get frame messages.
        internal bool CanRun => !destroyed && awake && enabled && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Send("Awake");
        }

        // OnDestroy runs once, only for a behaviour that woke, even when its object is destroyed
        // again from inside it.
        internal void SendDestroy()
        {
            Engine.StopCoroutines(this);
            if (!awake) return;
            awake = false;
            Send("OnDestroy");
        }

        internal override void ResetCopy()
        {
            awake = false;
            started = false;
        }

        // Messages are found by name as Unity does: any access, on the type or a base type, no
        // parameters. A throw is logged the way Unity logs it and the frame goes on.
        internal void Send(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Engine.LogException(e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (MessageCache.TryGetValue((type, message), out MethodInfo cached)) return cached;
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, Flags, null, Type.EmptyTypes, null);
            MessageCache[(type, message)] = found;
            return found;
        }
    }

    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        // World values go through the parents: the parent's scale, then its rotation, then its
        // position. The setters undo the same steps.
        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, _localPosition); }
            set { _localPosition = _parent == null ? value : Unscale(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.lossyScale); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Transform parent => _parent;

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Reparent(p, worldPositionStays);
            // A new parent can switch the object on or off in the hierarchy, and so wake it.
            gameObject.UpdateActive();
        }

        // "a/b" walks down by child names, looking only at direct children at each step.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void LookAt(Vector3 worldPosition)
        {
            // Looking at its own position gives no direction, so the rotation is left alone.
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        internal void Reparent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            if (_parent != null) _parent.children.Remove(this);
            _parent = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            _localScale = p == null ? worldScale : Unscale(worldScale, p.lossyScale);
        }

        private static Vector3 Unscale(Vector3 v, Vector3 scale)
        {
            return new Vector3(v.x / scale.x, v.y / scale.y, v.z / scale.z);
        }
    }
}

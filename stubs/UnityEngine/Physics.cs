// Stand-in for the Unity engine (UnityEngine): physics queries - colliders as boxes, raycasts,
// sphere overlaps and the layer table. Plain code so the plugin can run without Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        // The collider is an axis-aligned box of this world size centred on the transform's
        // position. Rotation and scale are ignored: flat ground and upright boxes need neither.
        public Vector3 size = Vector3.one;

        internal Vector3 Min => transform.position - Half;

        internal Vector3 Max => transform.position + Half;

        private Vector3 Half => new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;

        // Only colliders on live objects, on a layer the mask lets through, take part.
        internal bool Counts(int layerMask)
        {
            return !destroyed && gameObject.activeInHierarchy && (layerMask & (1 << gameObject.layer)) != 0;
        }
    }

    public class Rigidbody : Component
    {
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            bool hit = false;
            foreach (Collider c in Engine.Colliders)
            {
                if (!c.Counts(layerMask)) continue;
                if (!SlabTest(origin, dir, c.Min, c.Max, out float distance) || distance > maxDistance) continue;
                if (hit && distance >= hitInfo.distance) continue;
                hit = true;
                hitInfo.distance = distance;
                hitInfo.point = origin + dir * distance;
                hitInfo.collider = c;
            }
            return hit;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            var found = new List<Collider>();
            foreach (Collider c in Engine.Colliders)
            {
                if (!c.Counts(layerMask)) continue;
                Vector3 min = c.Min, max = c.Max;
                // The box point nearest the centre decides whether the sphere reaches the box.
                var nearest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                if ((nearest - position).sqrMagnitude <= radius * radius) found.Add(c);
            }
            return found.ToArray();
        }

        // The ray enters the box where it is inside all three slabs at once. A ray that starts
        // inside the box hits it at distance 0.
        private static bool SlabTest(Vector3 origin, Vector3 dir, Vector3 min, Vector3 max, out float distance)
        {
            distance = 0f;
            double near = double.NegativeInfinity, far = double.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                double o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                double d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                double lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                double hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                if (Math.Abs(d) < 1e-12)
                {
                    // Running parallel to this slab: the ray is either always in it or never.
                    if (o < lo || o > hi) return false;
                    continue;
                }
                double t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Math.Max(near, t1);
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            if (far < 0.0) return false;
            distance = (float)Math.Max(near, 0.0);
            return true;
        }
    }

    public struct LayerMask
    {
        // The game's layer numbers for the names the plugin and the world use.
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "piece", 10 }, { "terrain", 11 },
            { "static_solid", 15 }, { "piece_nonsolid", 16 }, { "Default_small", 20 },
            { "vehicle", 28 }
        };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static int NameToLayer(string layerName)
        {
            return Layers.TryGetValue(layerName, out int layer) ? layer : -1;
        }
    }
}

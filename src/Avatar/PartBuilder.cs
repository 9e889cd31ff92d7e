/*
 * Creates named child transforms from Unity primitives, from meshes or as empty pivots, and places
 * each one with a shared step. It also keeps a static, string-keyed mesh cache. Prim strips the
 * primitive's collider, so parts built there take no part in physics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.Avatar
{
    /// <summary>Named child parts for the code-built art, with no colliders, and a keyed mesh
    /// cache so each profile is generated once.</summary>
    public static class PartBuilder
    {
        /// <summary>
        /// A key must encode every parameter that changes the mesh. If two shapes share a key, the
        /// second one gets the first one's mesh.
        /// </summary>
        static readonly Dictionary<string, Mesh> cache = new Dictionary<string, Mesh>();

        public static Transform Prim(PrimitiveType type, Transform parent, string name, Material mat, Vector3 pos, Vector3 scale, Vector3 euler = default)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            // DestroyImmediate removes the collider at once rather than at the end of the frame.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return Place(go.transform, parent, pos, euler, scale);
        }

        public static Transform Mesh(Transform parent, string name, Mesh mesh, Material mat, Vector3 pos, Vector3 euler = default, Vector3? scale = null)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return Place(go.transform, parent, pos, euler, scale ?? Vector3.one);
        }

        /// <summary>An ellipsoid with radii rx, ry, rz baked into its mesh, centred at pos.</summary>
        public static Transform Ell(Transform parent, string name, Material mat, Vector3 pos, float rx, float ry, float rz)
            => Mesh(parent, name, Cached($"ell{rx:0.#####}_{ry:0.#####}_{rz:0.#####}", () => Loft.Ellipsoid(rx, ry, rz)), mat, pos);

        public static Transform Pivot(Transform parent, string name, Vector3 pos)
            => Place(new GameObject(name).transform, parent, pos, Vector3.zero, Vector3.one);

        public static Mesh Cached(string key, Func<Mesh> make)
        {
            // A destroyed mesh compares equal to null in Unity, so it is rebuilt and its entry is
            // replaced.
            if (cache.TryGetValue(key, out var mesh) && mesh != null) return mesh;
            return cache[key] = make();
        }

        static Transform Place(Transform t, Transform parent, Vector3 pos, Vector3 euler, Vector3 scale)
        {
            // Passing false keeps the local values, so the position, rotation and scale set next
            // are relative to the parent.
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(euler);
            t.localScale = scale;
            return t;
        }
    }
}

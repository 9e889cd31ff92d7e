/*
 * Holds a fixed table of four furniture items, looked up by integer id with clamping. It builds
 * each item's visual either from a Resources prefab or from coloured primitives. Every collider is
 * removed, so placed pieces are visual only. Prim is public and is also used by slots to draw
 * their placement marker.
 */
using UnityEngine;
using WeedGame.Avatar;

namespace WeedGame.World
{
    /// <summary>Furniture catalog; ids are the sync-safe indices saved per house. Built pieces
    /// are cosmetic (colliders stripped).</summary>
    public static class DecorCatalog
    {
        public struct Item
        {
            public string name;
            public int price;
            public bool wallMounted;
        }

        public static readonly Item[] Items =
        {
            new Item { name = "Plant", price = 30, wallMounted = false },
            new Item { name = "Lamp", price = 45, wallMounted = false },
            new Item { name = "Poster", price = 20, wallMounted = true },
            new Item { name = "Rug", price = 60, wallMounted = false },
        };

        /// <summary>
        /// Out-of-range ids are clamped into 0..3, so -1 returns the Plant entry and 99 returns the
        /// Rug.
        /// </summary>
        public static Item Get(int id) => Items[Mathf.Clamp(id, 0, Items.Length - 1)];

        /// <summary>Instantiates the item's visual under parent (collider-free).
        /// Prefers Resources/Decor/{name} and falls back to a procedural version.</summary>
        public static GameObject Build(int id, Transform parent)
        {
            // The prefab is looked up by item name under Resources/Decor.
            var art = Resources.Load<GameObject>("Decor/" + Get(id).name);
            if (art != null)
            {
                var visual = Object.Instantiate(art, parent);
                visual.name = "DecorVisual";
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                // Destroy on each collider inside the instantiated prefab, including those on
                // child objects.
                foreach (var c in visual.GetComponentsInChildren<Collider>())
                    Object.Destroy(c);
                return visual;
            }
            var go = new GameObject("DecorVisual");
            go.transform.SetParent(parent, false);
            // The switch uses the raw id, not the clamped one, so any id other than 0–2 gets the
            // rug.
            switch (id)
            {
                case 0: // plant: pot + canopy
                    // Unity's primitive cylinder is 2 units tall, so a Y scale of 0.2 makes a
                    // 0.4-unit pot. Centred at 0.2, it rests on y = 0.
                    Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0f, 0.2f, 0f), new Vector3(0.45f, 0.2f, 0.45f), new Color(0.45f, 0.28f, 0.18f));
                    Prim(PrimitiveType.Sphere, go.transform, new Vector3(0f, 0.65f, 0f), new Vector3(0.6f, 0.6f, 0.6f), new Color(0.25f, 0.6f, 0.25f));
                    break;
                case 1: // floor lamp
                    Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0f, 0.05f, 0f), new Vector3(0.3f, 0.05f, 0.3f), new Color(0.15f, 0.15f, 0.15f));
                    // A Y scale of 0.65 gives a 1.3-unit pole spanning 0.05 to 1.35, which meets
                    // the shade at 1.4.
                    Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0f, 0.7f, 0f), new Vector3(0.06f, 0.65f, 0.06f), new Color(0.15f, 0.15f, 0.15f));
                    Prim(PrimitiveType.Sphere, go.transform, new Vector3(0f, 1.4f, 0f), new Vector3(0.4f, 0.3f, 0.4f), new Color(1f, 0.85f, 0.5f));
                    var ll = new GameObject("LampLight");
                    ll.transform.SetParent(go.transform, false);
                    ll.transform.localPosition = new Vector3(0f, 1.4f, 0f);
                    var light = ll.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(1f, 0.82f, 0.55f);
                    light.intensity = 2f;
                    light.range = 6f;
                    break;
                case 2: // poster: framed panel on the wall
                    Prim(PrimitiveType.Cube, go.transform, Vector3.zero, new Vector3(1.1f, 1.5f, 0.05f), new Color(0.75f, 0.3f, 0.3f));
                    // The inner panel is offset to -0.03 on Z, so it stands slightly out from the
                    // frame's -Z face, which lies at -0.025.
                    Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, 0f, -0.03f), new Vector3(0.9f, 1.3f, 0.02f), new Color(0.95f, 0.85f, 0.5f));
                    break;
                default: // rug
                    Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, 0.01f, 0f), new Vector3(2.2f, 0.02f, 1.6f), new Color(0.45f, 0.2f, 0.25f));
                    Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, 0.015f, 0f), new Vector3(1.9f, 0.02f, 1.3f), new Color(0.75f, 0.6f, 0.35f));
                    break;
            }
            return go;
        }

        /// <summary>
        /// Creates a primitive, removes its collider, parents it with local position and scale, and
        /// applies the colour through AvatarMaterials.Get with 0.2 as the second argument.
        /// Object.Destroy is deferred to the end of the frame, so the collider still exists while
        /// this method runs.
        /// </summary>
        public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Color color)
        {
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>();
            if (col != null)
                Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;
            go.GetComponent<Renderer>().sharedMaterial = AvatarMaterials.Get(color, 0.2f);
            return go;
        }
    }
}

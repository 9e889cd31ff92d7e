/*
 * Builds small preview models of smoking gear out of Unity primitives and picks the two materials
 * a tray skin uses. BuildPreview makes a bare root object and derives a main metal material and a
 * second material from the item's two colours. It then adds a few primitive parts under the root,
 * chosen by the item's slot. The tray case reuses TrayMaterials, so its preview matches the tray
 * skin.
 */
using UnityEngine;
using WeedGame.Economy;

namespace WeedGame.Avatar
{
    /// <summary>Shop previews of the smoking gear, and the tray skins.</summary>
    public static class GearModels
    {
        /// <summary>A tray's surface in its colour (glowing for glow trays) and its metal rim.</summary>
        public static void TrayMaterials(GearItem tray, out Material mat, out Material rim)
        {
            // Glow trays get an emissive surface in the tray's colour, and other trays get a plain
            // one.
            mat = tray.glow ? AvatarMaterials.Emissive(tray.color, 1.2f) : AvatarMaterials.Get(tray.color, 0.55f);
            rim = AvatarMaterials.Metal(tray.color2, 0.6f, 0.8f);
        }

        /// <summary>A plain model of the item by its slot; an empty item gives an empty object.</summary>
        public static GameObject BuildPreview(GearItem g)
        {
            var go = new GameObject("GearPreview");
            var t = go.transform;
            // An item with no id still returns the empty root, so the caller has an object to show
            // or destroy.
            if (string.IsNullOrEmpty(g.id)) return go;
            var main = AvatarMaterials.Metal(g.color, 0.6f, 0.6f);
            // This second material glows only for glow items. The grinder cap, papers booklet and
            // bong stem use it.
            var second = g.glow ? AvatarMaterials.Emissive(g.color2, 1.5f) : AvatarMaterials.Get(g.color2, 0.4f);
            // Any slot not listed here falls to the default bong.
            switch (g.slot)
            {
                case GearSlot.Grinder:
                    // Unity's cylinder is 2 units tall, so a Y scale of 0.014 gives a body 0.028
                    // high that rests on y = 0. The cap at 0.034 with half-height 0.006 spans
                    // 0.028 to 0.04, sitting on the body.
                    PartBuilder.Prim(PrimitiveType.Cylinder, t, "Body", main, new Vector3(0f, 0.014f, 0f), new Vector3(0.056f, 0.014f, 0.056f));
                    PartBuilder.Prim(PrimitiveType.Cylinder, t, "Cap", second, new Vector3(0f, 0.034f, 0f), new Vector3(0.058f, 0.006f, 0.058f));
                    break;
                case GearSlot.Papers:
                    PartBuilder.Prim(PrimitiveType.Cube, t, "Booklet", second, new Vector3(0f, 0.004f, 0f), new Vector3(0.075f, 0.008f, 0.04f));
                    // The sheet is raised to 0.0085, just above the booklet's top at 0.008, and
                    // tipped -8 degrees about X.
                    PartBuilder.Prim(PrimitiveType.Cube, t, "Sheet", AvatarMaterials.Get(g.color, 0.2f), new Vector3(0f, 0.0085f, 0.012f), new Vector3(0.07f, 0.001f, 0.036f), new Vector3(-8f, 0f, 0f));
                    break;
                case GearSlot.Mat:
                    PartBuilder.Prim(PrimitiveType.Cube, t, "Mat", AvatarMaterials.Get(g.color, 0.3f), new Vector3(0f, 0.002f, 0f), new Vector3(0.2f, 0.004f, 0.13f));
                    break;
                case GearSlot.Tray:
                    TrayMaterials(g, out var mat, out var rim);
                    PartBuilder.Prim(PrimitiveType.Cube, t, "Floor", mat, new Vector3(0f, 0.005f, 0f), new Vector3(0.3f, 0.01f, 0.2f));
                    // Rims 0 and 1 are side bars at x = -0.15 and +0.15 running along Z. Rims 2
                    // and 3 are end bars at z = -0.1 and +0.1 running along X. For example, i = 3
                    // gives a bar at z = 0.1. Their lengths of 0.21 and 0.31 overrun the 0.3 by
                    // 0.2 floor, so the corners overlap.
                    for (int i = 0; i < 4; i++)
                    {
                        bool side = i < 2;
                        float sign = i % 2 == 0 ? -1f : 1f;
                        PartBuilder.Prim(PrimitiveType.Cube, t, "Rim", rim, side ? new Vector3(sign * 0.15f, 0.012f, 0f) : new Vector3(0f, 0.012f, sign * 0.1f),
                            side ? new Vector3(0.01f, 0.014f, 0.21f) : new Vector3(0.31f, 0.014f, 0.01f));
                    }
                    break;
                case GearSlot.Lighter:
                    PartBuilder.Prim(PrimitiveType.Cube, t, "Body", AvatarMaterials.Get(g.color, 0.5f), new Vector3(0f, 0.03f, 0f), new Vector3(0.025f, 0.06f, 0.012f));
                    PartBuilder.Prim(PrimitiveType.Cube, t, "Top", AvatarMaterials.Metal(g.color2, 0.7f, 0.9f), new Vector3(0f, 0.066f, 0f), new Vector3(0.024f, 0.012f, 0.011f));
                    break;
                default:
                    // A piece: a bong of a glass tube on a round base with a bowl stem.
                    PartBuilder.Prim(PrimitiveType.Sphere, t, "Base", AvatarMaterials.Glass(g.color), new Vector3(0f, 0.04f, 0f), new Vector3(0.08f, 0.08f, 0.08f));
                    // The base sphere spans y = 0 to 0.08. The tube, with half-height 0.09, spans
                    // 0.06 to 0.24, so it sinks into the base.
                    PartBuilder.Prim(PrimitiveType.Cylinder, t, "Tube", AvatarMaterials.Glass(g.color), new Vector3(0f, 0.15f, 0f), new Vector3(0.035f, 0.09f, 0.035f));
                    // The stem is tilted -45 degrees about Z, so it juts out from the tube's side.
                    PartBuilder.Prim(PrimitiveType.Cylinder, t, "Stem", second, new Vector3(0.035f, 0.06f, 0f), new Vector3(0.012f, 0.03f, 0.012f), new Vector3(0f, 0f, -45f));
                    break;
            }
            return go;
        }
    }
}

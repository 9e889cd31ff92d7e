/*
 * Keeps a static list of enabled zones, each given a trigger BoxCollider in Awake. Contains tests
 * a world point against each zone's box in that zone's local space, so rotated and scaled zones
 * still work.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.World
{
    /// <summary>An indoor volume, bounded by its BoxCollider (a trigger).</summary>
    public class IndoorZone : MonoBehaviour
    {
        private static readonly List<IndoorZone> Zones = new List<IndoorZone>();
        private BoxCollider box;

        private void Awake()
        {
            box = GetComponent<BoxCollider>();
            if (box == null) box = gameObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
        }

        private void OnEnable() => Zones.Add(this);
        private void OnDisable() => Zones.Remove(this);

        /// <summary>True when the point lies inside any enabled zone's box.</summary>
        public static bool Contains(Vector3 point)
        {
            foreach (var z in Zones)
            {
                // For example, a box of size (4, 3, 4) and centre (0, 1.5, 0) with a local point
                // (1, 2, -1) gives p = (1, 0.5, -1) against h = (2, 1.5, 2): the point is inside.
                Vector3 p = z.transform.InverseTransformPoint(point) - z.box.center, h = z.box.size * 0.5f;
                if (Mathf.Abs(p.x) <= h.x && Mathf.Abs(p.y) <= h.y && Mathf.Abs(p.z) <= h.z) return true;
            }
            return false;
        }
    }
}

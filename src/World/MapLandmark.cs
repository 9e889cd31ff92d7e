using System.Collections.Generic;
using UnityEngine;

namespace WeedGame.World
{
    /// <summary>A named place on the map [M]; Teleport ones are also admin teleport targets.</summary>
    public class MapLandmark : MonoBehaviour
    {
        public static readonly List<MapLandmark> All = new List<MapLandmark>();

        public string Label = "Landmark";
        public Color Color = Color.white;
        public bool Teleport = true;

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() => All.Remove(this);
    }
}

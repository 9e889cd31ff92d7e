using UnityEngine;

namespace WeedGame.World
{
    /// Placement, size and door position of a shop building.
    public class ShopInfo : MonoBehaviour
    {
        public float floorTop = 0.1f;
        public float doorWidth = 1.5f;
        /// <summary>
        /// Only floorTop and doorWidth have defaults; the other fields stay zero until assigned.
        /// </summary>
        public Vector3 origin;
        public float yaw;
        public float width;
        public float depth;
        public float height;
        public float extra;
        public float doorX;
    }
}

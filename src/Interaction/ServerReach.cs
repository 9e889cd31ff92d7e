using Mirror;
using UnityEngine;

namespace WeedGame.Interaction
{
    /// <summary>Server-side reach check for commands that any client may send.</summary>
    public static class ServerReach
    {
        /// <summary>True when the sender's player object is within reach of point; false for a
        /// null sender or one without a player.</summary>
        public static bool Near(NetworkConnectionToClient sender, Vector3 point, float reach = 8f)
        {
            if (sender == null || sender.identity == null) return false;
            return (sender.identity.transform.position - point).sqrMagnitude <= reach * reach;
        }
    }
}

// Stand-in for Mirror's NetworkTime and NetworkTransform: the engine clock, and a teleport that moves the transform.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        public static double time => Time.unscaledTimeAsDouble;
    }

    public abstract class NetworkTransformBase : NetworkBehaviour
    {
        [Command]
        public void CmdTeleport(Vector3 destination, Quaternion rotation)
        {
            transform.position = destination;
            transform.rotation = rotation;
        }
    }

    public class NetworkTransformReliable : NetworkTransformBase { }
}

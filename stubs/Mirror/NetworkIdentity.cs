// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour and attributes: spawn state and ownership in one process.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public ulong sceneId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        internal bool everSpawned;
        NetworkBehaviour[] behaviours;
        public NetworkBehaviour[] NetworkBehaviours
            => behaviours ??= Array.FindAll(GetComponentsInChildren<NetworkBehaviour>(true), b => ReferenceEquals(b.netIdentity, this));

        // Calls one callback on every NetworkBehaviour; an exception in one is logged and the rest still run, as in Mirror.
        internal void Call(Action<NetworkBehaviour> callback)
        {
            foreach (var b in NetworkBehaviours)
                try { callback(b); } catch (Exception e) { Debug.LogException(e); }
        }

        internal void Clear()
        {
            netId = 0; isServer = isClient = false; connectionToClient = null; behaviours = null;
        }

        void OnDestroy() { if (netId != 0) NetworkServer.Unspawn(this); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;
        public NetworkIdentity netIdentity
        {
            get
            {
                if (identity == null) identity = GetComponentInParent<NetworkIdentity>(true);
                return identity;
            }
        }
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;
        public byte ComponentIndex => (byte)Array.IndexOf(netIdentity.NetworkBehaviours, this);

        /// <summary>
        /// Only these four lifecycle callbacks exist in this stub; Mirror's NetworkBehaviour also
        /// has OnStopClient, OnStartAuthority and OnStopAuthority, so overrides of those do not
        /// compile against it.
        /// </summary>
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartLocalPlayer() { }

        // Called by the setters that the stand-in weaver generates for [SyncVar] fields.
        public static bool SyncVarEqual<T>(T a, T b) => EqualityComparer<T>.Default.Equals(a, b);
    }

    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { public string hook; }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { public int channel = Channels.Reliable; public bool requiresAuthority = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public int channel = Channels.Reliable; }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute { public int channel = Channels.Reliable; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerCallbackAttribute : Attribute { }
}

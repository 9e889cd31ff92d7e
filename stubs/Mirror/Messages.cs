// Stand-in for Mirror's message structs, with the fields that GeneratedNetworkCode reads and writes.
using System;
using UnityEngine;

namespace Mirror
{
    public struct TimeSnapshotMessage { public double scaledTime; }
    public struct ReadyMessage { }
    public struct NotReadyMessage { }
    public struct AddPlayerMessage { }

    /// <summary>
    /// Mirror's own enum also has LoadAdditive and UnloadAdditive; this stub keeps only Normal.
    /// </summary>
    public enum SceneOperation : byte { Normal }

    public struct SceneMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
        public bool customHandling;
    }

    public struct CommandMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }

    public struct RpcMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }

    [Flags] public enum SpawnFlags : byte { None = 0, isOwner = 1, isLocalPlayer = 2 }

    public struct SpawnMessage
    {
        public uint netId;
        public SpawnFlags spawnFlags;
        public ulong sceneId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public ArraySegment<byte> payload;
    }

    public struct ChangeOwnerMessage
    {
        public uint netId;
        public SpawnFlags spawnFlags;
    }

    public struct ObjectSpawnStartedMessage { }
    public struct ObjectSpawnFinishedMessage { }
    public struct ObjectDestroyMessage { public uint netId; }
    public struct ObjectHideMessage { public uint netId; }

    public struct EntityStateMessage
    {
        public uint netId;
        public ArraySegment<byte> payload;
    }

    public struct EntityStateMessageUnreliableBaseline
    {
        public byte baselineTick;
        public uint netId;
        public ArraySegment<byte> payload;
    }

    public struct EntityStateMessageUnreliableDelta
    {
        public byte baselineTick;
        public uint netId;
        public ArraySegment<byte> payload;
    }

    public struct NetworkPingMessage
    {
        public double localTime;
        public double predictedTimeAdjusted;
    }

    public struct NetworkPongMessage
    {
        public double localTime;
        public double predictionErrorUnadjusted;
        public double predictionErrorAdjusted;
    }

    /// <summary>A transform snapshot: position, rotation and scale.</summary>
    public struct SyncData
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public static class SyncDataReaderWriter
    {
        public static void WriteSyncData(this NetworkWriter w, SyncData d) { w.WriteVector3(d.position); w.WriteQuaternion(d.rotation); w.WriteVector3(d.scale); }
        public static SyncData ReadSyncData(this NetworkReader r)
            => new SyncData { position = r.ReadVector3(), rotation = r.ReadQuaternion(), scale = r.ReadVector3() };
    }

    /// <summary>A rigidbody snapshot for prediction: time step, pose and velocities.</summary>
    public struct PredictedSyncData
    {
        public float deltaTime;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public static class PredictedSyncDataReadWrite
    {
        public static void WritePredictedSyncData(this NetworkWriter w, PredictedSyncData d)
        {
            w.WriteFloat(d.deltaTime); w.WriteVector3(d.position); w.WriteQuaternion(d.rotation);
            w.WriteVector3(d.velocity); w.WriteVector3(d.angularVelocity);
        }
        public static PredictedSyncData ReadPredictedSyncData(this NetworkReader r) => new PredictedSyncData
        {
            deltaTime = r.ReadFloat(), position = r.ReadVector3(), rotation = r.ReadQuaternion(),
            velocity = r.ReadVector3(), angularVelocity = r.ReadVector3(),
        };
    }
}

namespace Mirror.Discovery
{
    public struct ServerRequest { }

    /// <summary>
    /// Mirror's ServerResponse also has an EndPoint property, which the client fills in on receipt;
    /// this stub has only the two fields.
    /// </summary>
    public struct ServerResponse
    {
        public Uri uri;
        public long serverId;
    }
}

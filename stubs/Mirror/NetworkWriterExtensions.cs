// Stand-in for Mirror's read/write extensions: little-endian fixed sizes, LEB128 var-ints, length-prefixed strings/bytes.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public static class NetworkWriterExtensions
    {
        static void Maybe<T>(NetworkWriter w, T? value, Action<NetworkWriter, T> write) where T : struct
        {
            w.WriteBool(value.HasValue);
            if (value.HasValue) write(w, value.Value);
        }

        public static void WriteByte(this NetworkWriter w, byte value) => w.Take(1)[0] = value;
        public static void WriteByteNullable(this NetworkWriter w, byte? value) => Maybe(w, value, WriteByte);
        public static void WriteSByte(this NetworkWriter w, sbyte value) => w.WriteByte((byte)value);
        public static void WriteSByteNullable(this NetworkWriter w, sbyte? value) => Maybe(w, value, WriteSByte);
        public static void WriteChar(this NetworkWriter w, char value) => w.WriteUShort(value);
        public static void WriteCharNullable(this NetworkWriter w, char? value) => Maybe(w, value, WriteChar);
        public static void WriteBool(this NetworkWriter w, bool value) => w.WriteByte(value ? (byte)1 : (byte)0);
        public static void WriteBoolNullable(this NetworkWriter w, bool? value) => Maybe(w, value, WriteBool);
        public static void WriteShort(this NetworkWriter w, short value) => BinaryPrimitives.WriteInt16LittleEndian(w.Take(2), value);
        public static void WriteShortNullable(this NetworkWriter w, short? value) => Maybe(w, value, WriteShort);
        public static void WriteUShort(this NetworkWriter w, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(w.Take(2), value);
        public static void WriteUShortNullable(this NetworkWriter w, ushort? value) => Maybe(w, value, WriteUShort);

        // Var-ints: LEB128, seven bits a byte, low bits first; signed values zigzag-mapped so small magnitudes stay short.
        public static void WriteVarULong(this NetworkWriter w, ulong value)
        {
            // Mirror's own var-int takes the encoded length from the range of its first byte
            // rather than from a continuation bit, so these bytes do not match Mirror's wire
            // format.
            while (value >= 0x80) { w.WriteByte((byte)(value | 0x80)); value >>= 7; }
            w.WriteByte((byte)value);
        }
        public static void WriteVarLong(this NetworkWriter w, long value) => w.WriteVarULong((ulong)((value << 1) ^ (value >> 63)));
        public static void WriteVarUInt(this NetworkWriter w, uint value) => w.WriteVarULong(value);
        /// <summary>
        /// Here ints, longs, their nullables, Vector2Int, Vector3Int and LayerMask all go through
        /// var-ints. Mirror's built-in writers give ints fixed four-byte little-endian values, so
        /// message sizes and bytes differ from Mirror's.
        /// </summary>
        public static void WriteVarInt(this NetworkWriter w, int value) => w.WriteVarLong(value);
        public static void WriteIntNullable(this NetworkWriter w, int? value) => Maybe(w, value, WriteVarInt);
        public static void WriteUIntNullable(this NetworkWriter w, uint? value) => Maybe(w, value, WriteVarUInt);
        public static void WriteLongNullable(this NetworkWriter w, long? value) => Maybe(w, value, WriteVarLong);
        public static void WriteULongNullable(this NetworkWriter w, ulong? value) => Maybe(w, value, WriteVarULong);

        public static void WriteFloat(this NetworkWriter w, float value) => BinaryPrimitives.WriteSingleLittleEndian(w.Take(4), value);
        public static void WriteFloatNullable(this NetworkWriter w, float? value) => Maybe(w, value, WriteFloat);
        public static void WriteDouble(this NetworkWriter w, double value) => BinaryPrimitives.WriteDoubleLittleEndian(w.Take(8), value);
        public static void WriteDoubleNullable(this NetworkWriter w, double? value) => Maybe(w, value, WriteDouble);
        public static void WriteDecimal(this NetworkWriter w, decimal value)
        {
            Span<int> bits = stackalloc int[4];
            decimal.GetBits(value, bits);
            foreach (int b in bits) BinaryPrimitives.WriteInt32LittleEndian(w.Take(4), b);
        }
        public static void WriteDecimalNullable(this NetworkWriter w, decimal? value) => Maybe(w, value, WriteDecimal);
        public static void WriteHalf(this NetworkWriter w, Half value) => BinaryPrimitives.WriteHalfLittleEndian(w.Take(2), value);

        // A string is a ushort of its UTF-8 length + 1 (0 = null), then the bytes.
        public static void WriteString(this NetworkWriter w, string value)
        {
            if (value == null) { w.WriteUShort(0); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > ushort.MaxValue - 1) throw new ArgumentException($"string of {bytes.Length} bytes is too long to send");
            w.WriteUShort((ushort)(bytes.Length + 1));
            w.WriteBytes(bytes, 0, bytes.Length);
        }

        // Byte arrays and segments: a var-uint of the count + 1 (0 = null), then the bytes.
        public static void WriteBytesAndSize(this NetworkWriter w, byte[] value)
        {
            if (value == null) { w.WriteVarUInt(0); return; }
            w.WriteVarUInt((uint)value.Length + 1);
            w.WriteBytes(value, 0, value.Length);
        }
        public static void WriteArraySegmentAndSize(this NetworkWriter w, ArraySegment<byte> value)
        {
            if (value.Array == null) { w.WriteVarUInt(0); return; }
            w.WriteVarUInt((uint)value.Count + 1);
            w.WriteBytes(value.Array, value.Offset, value.Count);
        }

        public static void WriteVector2(this NetworkWriter w, Vector2 v) { w.WriteFloat(v.x); w.WriteFloat(v.y); }
        public static void WriteVector2Nullable(this NetworkWriter w, Vector2? v) => Maybe(w, v, WriteVector2);
        public static void WriteVector3(this NetworkWriter w, Vector3 v) { w.WriteFloat(v.x); w.WriteFloat(v.y); w.WriteFloat(v.z); }
        public static void WriteVector3Nullable(this NetworkWriter w, Vector3? v) => Maybe(w, v, WriteVector3);
        public static void WriteVector4(this NetworkWriter w, Vector4 v) { w.WriteFloat(v.x); w.WriteFloat(v.y); w.WriteFloat(v.z); w.WriteFloat(v.w); }
        public static void WriteVector4Nullable(this NetworkWriter w, Vector4? v) => Maybe(w, v, WriteVector4);
        public static void WriteVector2Int(this NetworkWriter w, Vector2Int v) { w.WriteVarInt(v.x); w.WriteVarInt(v.y); }
        public static void WriteVector2IntNullable(this NetworkWriter w, Vector2Int? v) => Maybe(w, v, WriteVector2Int);
        public static void WriteVector3Int(this NetworkWriter w, Vector3Int v) { w.WriteVarInt(v.x); w.WriteVarInt(v.y); w.WriteVarInt(v.z); }
        public static void WriteVector3IntNullable(this NetworkWriter w, Vector3Int? v) => Maybe(w, v, WriteVector3Int);
        public static void WriteColor(this NetworkWriter w, Color c) { w.WriteFloat(c.r); w.WriteFloat(c.g); w.WriteFloat(c.b); w.WriteFloat(c.a); }
        public static void WriteColorNullable(this NetworkWriter w, Color? c) => Maybe(w, c, WriteColor);
        public static void WriteColor32(this NetworkWriter w, Color32 c) { w.WriteByte(c.r); w.WriteByte(c.g); w.WriteByte(c.b); w.WriteByte(c.a); }
        public static void WriteColor32Nullable(this NetworkWriter w, Color32? c) => Maybe(w, c, WriteColor32);
        public static void WriteQuaternion(this NetworkWriter w, Quaternion q) { w.WriteFloat(q.x); w.WriteFloat(q.y); w.WriteFloat(q.z); w.WriteFloat(q.w); }
        public static void WriteQuaternionNullable(this NetworkWriter w, Quaternion? q) => Maybe(w, q, WriteQuaternion);
        public static void WriteRect(this NetworkWriter w, Rect r) { w.WriteFloat(r.x); w.WriteFloat(r.y); w.WriteFloat(r.width); w.WriteFloat(r.height); }
        public static void WriteRectNullable(this NetworkWriter w, Rect? r) => Maybe(w, r, WriteRect);
        public static void WritePlane(this NetworkWriter w, Plane p) { w.WriteVector3(p.normal); w.WriteFloat(p.distance); }
        public static void WritePlaneNullable(this NetworkWriter w, Plane? p) => Maybe(w, p, WritePlane);
        public static void WriteRay(this NetworkWriter w, Ray r) { w.WriteVector3(r.origin); w.WriteVector3(r.direction); }
        public static void WriteRayNullable(this NetworkWriter w, Ray? r) => Maybe(w, r, WriteRay);
        public static void WriteLayerMask(this NetworkWriter w, LayerMask m) => w.WriteVarInt(m.value);
        public static void WriteLayerMaskNullable(this NetworkWriter w, LayerMask? m) => Maybe(w, m, WriteLayerMask);
        public static void WriteMatrix4x4(this NetworkWriter w, Matrix4x4 m) { for (int i = 0; i < 16; i++) w.WriteFloat(m[i]); }
        public static void WriteMatrix4x4Nullable(this NetworkWriter w, Matrix4x4? m) => Maybe(w, m, WriteMatrix4x4);
        public static void WriteGuid(this NetworkWriter w, Guid g) => g.TryWriteBytes(w.Take(16));
        public static void WriteGuidNullable(this NetworkWriter w, Guid? g) => Maybe(w, g, WriteGuid);
        /// <summary>
        /// Mirror sends a DateTime as a double from ToOADate. This stub sends the 64 bits of
        /// ToBinary instead, which keeps the Kind and full tick precision but is not
        /// byte-compatible with Mirror.
        /// </summary>
        public static void WriteDateTime(this NetworkWriter w, DateTime d) => BinaryPrimitives.WriteInt64LittleEndian(w.Take(8), d.ToBinary());
        public static void WriteDateTimeNullable(this NetworkWriter w, DateTime? d) => Maybe(w, d, WriteDateTime);
        public static void WriteUri(this NetworkWriter w, Uri uri) => w.WriteString(uri?.ToString());

        // Networked objects travel as their netId (0 = none); a behaviour adds its component index.
        public static void WriteNetworkIdentity(this NetworkWriter w, NetworkIdentity value) => w.WriteVarUInt(value != null ? value.netId : 0);
        public static void WriteNetworkBehaviour(this NetworkWriter w, NetworkBehaviour value)
        {
            uint netId = value != null ? value.netId : 0;
            w.WriteVarUInt(netId);
            if (netId != 0) w.WriteByte(value.ComponentIndex);
        }
        public static void WriteTransform(this NetworkWriter w, Transform value) => w.WriteNetworkIdentity(value != null ? value.GetComponent<NetworkIdentity>() : null);
        public static void WriteGameObject(this NetworkWriter w, GameObject value) => w.WriteNetworkIdentity(value != null ? value.GetComponent<NetworkIdentity>() : null);

        // A texture is its width (-1 = null) and height as shorts, then its Color32 pixels; a sprite adds its rect and
        // its pivot normalised to the rect (what Sprite.Create takes).
        public static void WriteTexture2D(this NetworkWriter w, Texture2D texture)
        {
            if (texture == null) { w.WriteShort(-1); return; }
            w.WriteShort((short)texture.width);
            w.WriteShort((short)texture.height);
            foreach (var c in texture.GetPixels32()) w.WriteColor32(c);
        }
        public static void WriteSprite(this NetworkWriter w, Sprite sprite)
        {
            if (sprite == null) { w.WriteTexture2D(null); return; }
            w.WriteTexture2D(sprite.texture);
            Rect r = sprite.rect;
            w.WriteRect(r);
            w.WriteVector2(new Vector2(r.width > 0 ? sprite.pivot.x / r.width : 0, r.height > 0 ? sprite.pivot.y / r.height : 0));
        }
    }

    public static class NetworkReaderExtensions
    {
        static T? Maybe<T>(NetworkReader r, Func<NetworkReader, T> read) where T : struct => r.ReadBool() ? read(r) : null;

        public static byte ReadByte(this NetworkReader r) => r.Take(1)[0];
        public static byte? ReadByteNullable(this NetworkReader r) => Maybe(r, ReadByte);
        public static sbyte ReadSByte(this NetworkReader r) => (sbyte)r.ReadByte();
        public static sbyte? ReadSByteNullable(this NetworkReader r) => Maybe(r, ReadSByte);
        public static char ReadChar(this NetworkReader r) => (char)r.ReadUShort();
        public static char? ReadCharNullable(this NetworkReader r) => Maybe(r, ReadChar);
        public static bool ReadBool(this NetworkReader r) => r.ReadByte() != 0;
        public static bool? ReadBoolNullable(this NetworkReader r) => Maybe(r, ReadBool);
        public static short ReadShort(this NetworkReader r) => BinaryPrimitives.ReadInt16LittleEndian(r.Take(2));
        public static short? ReadShortNullable(this NetworkReader r) => Maybe(r, ReadShort);
        public static ushort ReadUShort(this NetworkReader r) => BinaryPrimitives.ReadUInt16LittleEndian(r.Take(2));
        public static ushort? ReadUShortNullable(this NetworkReader r) => Maybe(r, ReadUShort);

        public static ulong ReadVarULong(this NetworkReader r)
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = r.ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return value;
            }
            throw new System.IO.InvalidDataException("var-int longer than 64 bits");
        }
        public static long ReadVarLong(this NetworkReader r) { ulong u = r.ReadVarULong(); return (long)(u >> 1) ^ -(long)(u & 1); }
        public static uint ReadVarUInt(this NetworkReader r) => checked((uint)r.ReadVarULong());
        public static int ReadVarInt(this NetworkReader r) => checked((int)r.ReadVarLong());
        public static int? ReadIntNullable(this NetworkReader r) => Maybe(r, ReadVarInt);
        public static uint? ReadUIntNullable(this NetworkReader r) => Maybe(r, ReadVarUInt);
        public static long? ReadLongNullable(this NetworkReader r) => Maybe(r, ReadVarLong);
        public static ulong? ReadULongNullable(this NetworkReader r) => Maybe(r, ReadVarULong);

        public static float ReadFloat(this NetworkReader r) => BinaryPrimitives.ReadSingleLittleEndian(r.Take(4));
        public static float? ReadFloatNullable(this NetworkReader r) => Maybe(r, ReadFloat);
        public static double ReadDouble(this NetworkReader r) => BinaryPrimitives.ReadDoubleLittleEndian(r.Take(8));
        public static double? ReadDoubleNullable(this NetworkReader r) => Maybe(r, ReadDouble);
        public static decimal ReadDecimal(this NetworkReader r)
        {
            Span<int> bits = stackalloc int[4];
            for (int i = 0; i < 4; i++) bits[i] = BinaryPrimitives.ReadInt32LittleEndian(r.Take(4));
            return new decimal(bits);
        }
        public static decimal? ReadDecimalNullable(this NetworkReader r) => Maybe(r, ReadDecimal);
        public static Half ReadHalf(this NetworkReader r) => BinaryPrimitives.ReadHalfLittleEndian(r.Take(2));

        public static string ReadString(this NetworkReader r)
        {
            ushort size = r.ReadUShort();
            return size == 0 ? null : Encoding.UTF8.GetString(r.Take(size - 1));
        }

        public static byte[] ReadBytesAndSize(this NetworkReader r)
        {
            uint count = r.ReadVarUInt();
            return count == 0 ? null : r.Take(checked((int)(count - 1))).ToArray();
        }
        public static ArraySegment<byte> ReadArraySegmentAndSize(this NetworkReader r)
        {
            uint count = r.ReadVarUInt();
            return count == 0 ? default : r.TakeSegment(checked((int)(count - 1)));
        }

        public static Vector2 ReadVector2(this NetworkReader r) => new Vector2(r.ReadFloat(), r.ReadFloat());
        public static Vector2? ReadVector2Nullable(this NetworkReader r) => Maybe(r, ReadVector2);
        public static Vector3 ReadVector3(this NetworkReader r) => new Vector3(r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Vector3? ReadVector3Nullable(this NetworkReader r) => Maybe(r, ReadVector3);
        public static Vector4 ReadVector4(this NetworkReader r) => new Vector4(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Vector4? ReadVector4Nullable(this NetworkReader r) => Maybe(r, ReadVector4);
        public static Vector2Int ReadVector2Int(this NetworkReader r) => new Vector2Int(r.ReadVarInt(), r.ReadVarInt());
        public static Vector2Int? ReadVector2IntNullable(this NetworkReader r) => Maybe(r, ReadVector2Int);
        public static Vector3Int ReadVector3Int(this NetworkReader r) => new Vector3Int(r.ReadVarInt(), r.ReadVarInt(), r.ReadVarInt());
        public static Vector3Int? ReadVector3IntNullable(this NetworkReader r) => Maybe(r, ReadVector3Int);
        public static Color ReadColor(this NetworkReader r) => new Color(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Color? ReadColorNullable(this NetworkReader r) => Maybe(r, ReadColor);
        public static Color32 ReadColor32(this NetworkReader r) => new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
        public static Color32? ReadColor32Nullable(this NetworkReader r) => Maybe(r, ReadColor32);
        public static Quaternion ReadQuaternion(this NetworkReader r) => new Quaternion(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Quaternion? ReadQuaternionNullable(this NetworkReader r) => Maybe(r, ReadQuaternion);
        public static Rect ReadRect(this NetworkReader r) => new Rect(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
        public static Rect? ReadRectNullable(this NetworkReader r) => Maybe(r, ReadRect);
        public static Plane ReadPlane(this NetworkReader r) => new Plane(r.ReadVector3(), r.ReadFloat());
        public static Plane? ReadPlaneNullable(this NetworkReader r) => Maybe(r, ReadPlane);
        public static Ray ReadRay(this NetworkReader r) => new Ray(r.ReadVector3(), r.ReadVector3());
        public static Ray? ReadRayNullable(this NetworkReader r) => Maybe(r, ReadRay);
        public static LayerMask ReadLayerMask(this NetworkReader r) => new LayerMask { value = r.ReadVarInt() };
        public static LayerMask? ReadLayerMaskNullable(this NetworkReader r) => Maybe(r, ReadLayerMask);
        public static Matrix4x4 ReadMatrix4x4(this NetworkReader r)
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++) m[i] = r.ReadFloat();
            return m;
        }
        public static Matrix4x4? ReadMatrix4x4Nullable(this NetworkReader r) => Maybe(r, ReadMatrix4x4);
        public static Guid ReadGuid(this NetworkReader r) => new Guid(r.Take(16));
        public static Guid? ReadGuidNullable(this NetworkReader r) => Maybe(r, ReadGuid);
        public static DateTime ReadDateTime(this NetworkReader r) => DateTime.FromBinary(BinaryPrimitives.ReadInt64LittleEndian(r.Take(8)));
        public static DateTime? ReadDateTimeNullable(this NetworkReader r) => Maybe(r, ReadDateTime);
        public static Uri ReadUri(this NetworkReader r)
        {
            string s = r.ReadString();
            return string.IsNullOrWhiteSpace(s) ? null : new Uri(s);
        }

        static NetworkIdentity Spawned(uint netId)
        {
            NetworkIdentity id = null;
            if (netId != 0 && !(NetworkServer.active && NetworkServer.spawned.TryGetValue(netId, out id)))
                NetworkClient.spawned.TryGetValue(netId, out id);
            return id;
        }
        public static NetworkIdentity ReadNetworkIdentity(this NetworkReader r) => Spawned(r.ReadVarUInt());
        public static NetworkBehaviour ReadNetworkBehaviour(this NetworkReader r)
        {
            uint netId = r.ReadVarUInt();
            if (netId == 0) return null;
            byte index = r.ReadByte();
            var id = Spawned(netId);
            return id != null && index < id.NetworkBehaviours.Length ? id.NetworkBehaviours[index] : null;
        }
        public static NetworkBehaviourSyncVar ReadNetworkBehaviourSyncVar(this NetworkReader r)
        {
            uint netId = r.ReadVarUInt();
            return new NetworkBehaviourSyncVar(netId, netId != 0 ? r.ReadByte() : (byte)0);
        }
        public static Transform ReadTransform(this NetworkReader r) { var id = r.ReadNetworkIdentity(); return id != null ? id.transform : null; }
        public static GameObject ReadGameObject(this NetworkReader r) { var id = r.ReadNetworkIdentity(); return id != null ? id.gameObject : null; }

        public static Texture2D ReadTexture2D(this NetworkReader r)
        {
            short width = r.ReadShort();
            if (width < 0) return null;
            short height = r.ReadShort();
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = r.ReadColor32();
            var texture = new Texture2D(width, height);
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
        public static Sprite ReadSprite(this NetworkReader r)
        {
            var texture = r.ReadTexture2D();
            return texture == null ? null : Sprite.Create(texture, r.ReadRect(), r.ReadVector2());
        }
    }

    /// <summary>A NetworkBehaviour reference held by its object's netId and component index.</summary>
    public struct NetworkBehaviourSyncVar
    {
        public uint netId;
        public byte componentIndex;
        public NetworkBehaviourSyncVar(uint netId, int componentIndex) { this.netId = netId; this.componentIndex = (byte)componentIndex; }
    }
}

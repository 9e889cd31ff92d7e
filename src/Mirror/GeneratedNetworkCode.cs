/*
 * Converts Mirror network messages and several game data structs to bytes and back, with one
 * static write method and one static read method for each type. Each pair walks the same fields in
 * the same order through NetworkWriterExtensions and NetworkReaderExtensions, and enum fields go
 * through small byte helpers that several messages share. InitReadWriters puts each of these
 * methods, along with the library's built-in primitive handlers, into the static Writer<T>.write
 * and Reader<T>.read slots, which is where code elsewhere looks up the handler for a type. Unity
 * calls that method before the first scene loads, so the slots are filled before scene code runs.
 * Nothing here adds field tags, so a reader stays correct only while its field order exactly
 * matches its writer's.
 */
using Mirror.Discovery;

namespace Mirror {
    /// <summary>
    /// Holds only static methods and keeps no state of its own. The shared state it touches is the
    /// set of Writer&lt;T&gt; and Reader&lt;T&gt; delegate slots, and only InitReadWriters writes
    /// to them.
    /// </summary>
    public static class GeneratedNetworkCode {

        /// <summary>
        /// Reads back the single double that _Write_Mirror_TimeSnapshotMessage writes. With an
        /// 8-byte double the whole body is 8 bytes, and nothing here checks that the reader holds
        /// that many.
        /// </summary>
        public static TimeSnapshotMessage _Read_Mirror_TimeSnapshotMessage(NetworkReader reader) {
            return new TimeSnapshotMessage {
                scaledTime = NetworkReaderExtensions.ReadDouble(reader),
            };
        }

        /// <summary>
        /// scaledTime is the only field, so the writer and reader each touch exactly one value and
        /// there is no order to keep in step.
        /// </summary>
        public static void _Write_Mirror_TimeSnapshotMessage(NetworkWriter writer, TimeSnapshotMessage value) {
            NetworkWriterExtensions.WriteDouble(writer, value.scaledTime);
        }

        /// <summary>
        /// Makes no call on the reader, so the read position stays where it was and the result is a
        /// default ReadyMessage.
        /// </summary>
        public static ReadyMessage _Read_Mirror_ReadyMessage(NetworkReader reader) {
            return new ReadyMessage {
                
            };
        }

        /// <summary>
        /// Writes no bytes for the body. Registering it in InitReadWriters still gives the
        /// Writer&lt;ReadyMessage&gt; slot a handler, so it isn't left unset.
        /// </summary>
        public static void _Write_Mirror_ReadyMessage(NetworkWriter writer, ReadyMessage value) {
            
        }

        /// <summary>
        /// Like the ReadyMessage reader, it consumes no bytes and returns a default instance.
        /// </summary>
        public static NotReadyMessage _Read_Mirror_NotReadyMessage(NetworkReader reader) {
            return new NotReadyMessage {
                
            };
        }

        /// <summary>
        /// Adds nothing to the writer. Its reader therefore has to read nothing as well, or every
        /// following read in the same buffer would be shifted.
        /// </summary>
        public static void _Write_Mirror_NotReadyMessage(NetworkWriter writer, NotReadyMessage value) {
            
        }

        /// <summary>
        /// Returns a default AddPlayerMessage without touching the reader. Any field added to the
        /// struct later needs a matching line here and in the writer below.
        /// </summary>
        public static AddPlayerMessage _Read_Mirror_AddPlayerMessage(NetworkReader reader) {
            return new AddPlayerMessage {
                
            };
        }

        /// <summary>
        /// Body is empty, mirroring the reader above. A new field written here but not read there
        /// would leave bytes unconsumed.
        /// </summary>
        public static void _Write_Mirror_AddPlayerMessage(NetworkWriter writer, AddPlayerMessage value) {
            
        }

        /// <summary>
        /// C# runs object initializer expressions from top to bottom, so the line order here is the
        /// read order: sceneName, then one byte for sceneOperation, then customHandling. It must
        /// match _Write_Mirror_SceneMessage line for line.
        /// </summary>
        public static SceneMessage _Read_Mirror_SceneMessage(NetworkReader reader) {
            return new SceneMessage {
                sceneName = NetworkReaderExtensions.ReadString(reader),
                sceneOperation = _Read_Mirror_SceneOperation(reader),
                customHandling = NetworkReaderExtensions.ReadBool(reader),
            };
        }

        /// <summary>
        /// Reads one byte and casts it to SceneOperation with no range check. A byte that matches
        /// no named member still produces that numeric enum value, so callers switching on it can
        /// meet a value they don't name.
        /// </summary>
        public static SceneOperation _Read_Mirror_SceneOperation(NetworkReader reader) {
            return (SceneOperation) NetworkReaderExtensions.ReadByte(reader);
        }

        /// <summary>
        /// Layout is string, byte, bool. For example, an operation whose numeric value is 2 goes
        /// out as the single byte 0x02, right after the string's bytes and before the one bool
        /// byte.
        /// </summary>
        public static void _Write_Mirror_SceneMessage(NetworkWriter writer, SceneMessage value) {
            NetworkWriterExtensions.WriteString(writer, value.sceneName);
            _Write_Mirror_SceneOperation(writer, value.sceneOperation);
            NetworkWriterExtensions.WriteBool(writer, value.customHandling);
        }

        /// <summary>
        /// The cast to byte is unchecked. Values 0 to 255 survive the round trip, but if the enum's
        /// underlying type allowed larger values, the high bits would be dropped and a different
        /// value would read back.
        /// </summary>
        public static void _Write_Mirror_SceneOperation(NetworkWriter writer, SceneOperation value) {
            NetworkWriterExtensions.WriteByte(writer, (byte) value);
        }

        /// <summary>
        /// Reads netId in variable-length form, componentIndex as one byte (0 to 255), functionHash
        /// as a ushort (0 to 65535), and finally the size-prefixed payload. The payload is read
        /// last because its length is known only from its own prefix.
        /// </summary>
        public static CommandMessage _Read_Mirror_CommandMessage(NetworkReader reader) {
            return new CommandMessage {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                componentIndex = NetworkReaderExtensions.ReadByte(reader),
                functionHash = NetworkReaderExtensions.ReadUShort(reader),
                payload = NetworkReaderExtensions.ReadArraySegmentAndSize(reader),
            };
        }

        /// <summary>
        /// Writes the same four-field layout as RpcMessage, field for field. Editing this method
        /// does not change the Rpc layout, and the Rpc layout does not change this one.
        /// </summary>
        public static void _Write_Mirror_CommandMessage(NetworkWriter writer, CommandMessage value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteByte(writer, value.componentIndex);
            NetworkWriterExtensions.WriteUShort(writer, value.functionHash);
            NetworkWriterExtensions.WriteArraySegmentAndSize(writer, value.payload);
        }

        /// <summary>
        /// Same read sequence as the CommandMessage reader. The two stay interchangeable on the
        /// wire only while both keep this order and these widths.
        /// </summary>
        public static RpcMessage _Read_Mirror_RpcMessage(NetworkReader reader) {
            return new RpcMessage {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                componentIndex = NetworkReaderExtensions.ReadByte(reader),
                functionHash = NetworkReaderExtensions.ReadUShort(reader),
                payload = NetworkReaderExtensions.ReadArraySegmentAndSize(reader),
            };
        }

        /// <summary>
        /// A componentIndex wider than a byte cannot be sent through this field, because WriteByte
        /// takes a byte. The narrowing has to happen before the value reaches the struct.
        /// </summary>
        public static void _Write_Mirror_RpcMessage(NetworkWriter writer, RpcMessage value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteByte(writer, value.componentIndex);
            NetworkWriterExtensions.WriteUShort(writer, value.functionHash);
            NetworkWriterExtensions.WriteArraySegmentAndSize(writer, value.payload);
        }

        /// <summary>
        /// Reads eight fields in order: netId, flags byte, sceneId as a variable-length ulong,
        /// assetId as a variable-length uint, position, rotation, scale, then the size-prefixed
        /// payload. Any change in the writer's order shifts every later field.
        /// </summary>
        public static SpawnMessage _Read_Mirror_SpawnMessage(NetworkReader reader) {
            return new SpawnMessage {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                spawnFlags = _Read_Mirror_SpawnFlags(reader),
                sceneId = NetworkReaderExtensions.ReadVarULong(reader),
                assetId = NetworkReaderExtensions.ReadVarUInt(reader),
                position = NetworkReaderExtensions.ReadVector3(reader),
                rotation = NetworkReaderExtensions.ReadQuaternion(reader),
                scale = NetworkReaderExtensions.ReadVector3(reader),
                payload = NetworkReaderExtensions.ReadArraySegmentAndSize(reader),
            };
        }

        /// <summary>
        /// Shared by SpawnMessage and ChangeOwnerMessage. Changing the width used here changes both
        /// message layouts at once, and any byte is accepted as a SpawnFlags value without
        /// validation.
        /// </summary>
        public static SpawnFlags _Read_Mirror_SpawnFlags(NetworkReader reader) {
            return (SpawnFlags) NetworkReaderExtensions.ReadByte(reader);
        }

        /// <summary>
        /// Position and scale both use WriteVector3 and rotation uses WriteQuaternion, so the
        /// transform values sit between the ids and the payload. The payload comes last, so its
        /// size prefix is the final fixed-position field before the raw bytes.
        /// </summary>
        public static void _Write_Mirror_SpawnMessage(NetworkWriter writer, SpawnMessage value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            _Write_Mirror_SpawnFlags(writer, value.spawnFlags);
            NetworkWriterExtensions.WriteVarULong(writer, value.sceneId);
            NetworkWriterExtensions.WriteVarUInt(writer, value.assetId);
            NetworkWriterExtensions.WriteVector3(writer, value.position);
            NetworkWriterExtensions.WriteQuaternion(writer, value.rotation);
            NetworkWriterExtensions.WriteVector3(writer, value.scale);
            NetworkWriterExtensions.WriteArraySegmentAndSize(writer, value.payload);
        }

        /// <summary>
        /// Narrows the flags to one byte, so only the low eight bits of the combined flag value are
        /// kept. The reader casts that byte straight back.
        /// </summary>
        public static void _Write_Mirror_SpawnFlags(NetworkWriter writer, SpawnFlags value) {
            NetworkWriterExtensions.WriteByte(writer, (byte) value);
        }

        /// <summary>
        /// Reuses _Read_Mirror_SpawnFlags, so the flags take the same one-byte form here as in
        /// SpawnMessage. The body is netId followed by that byte.
        /// </summary>
        public static ChangeOwnerMessage _Read_Mirror_ChangeOwnerMessage(NetworkReader reader) {
            return new ChangeOwnerMessage {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                spawnFlags = _Read_Mirror_SpawnFlags(reader),
            };
        }

        /// <summary>
        /// Writes netId and then flags. The ownership message and the spawn message both begin with
        /// netId and flags in that order, though SpawnMessage continues with more fields.
        /// </summary>
        public static void _Write_Mirror_ChangeOwnerMessage(NetworkWriter writer, ChangeOwnerMessage value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            _Write_Mirror_SpawnFlags(writer, value.spawnFlags);
        }

        /// <summary>
        /// Consumes nothing and returns a default value, the same pattern as the other field-less
        /// messages above.
        /// </summary>
        public static ObjectSpawnStartedMessage _Read_Mirror_ObjectSpawnStartedMessage(NetworkReader reader) {
            return new ObjectSpawnStartedMessage {
                
            };
        }

        /// <summary>
        /// Writes no body bytes. Its only counterpart is the empty reader above.
        /// </summary>
        public static void _Write_Mirror_ObjectSpawnStartedMessage(NetworkWriter writer, ObjectSpawnStartedMessage value) {
            
        }

        /// <summary>
        /// Returns a default ObjectSpawnFinishedMessage without reading. The reader's position is
        /// left unchanged for whatever follows.
        /// </summary>
        public static ObjectSpawnFinishedMessage _Read_Mirror_ObjectSpawnFinishedMessage(NetworkReader reader) {
            return new ObjectSpawnFinishedMessage {
                
            };
        }

        /// <summary>
        /// Empty on purpose of its layout: the type has no fields to send, and the reader expects
        /// none.
        /// </summary>
        public static void _Write_Mirror_ObjectSpawnFinishedMessage(NetworkWriter writer, ObjectSpawnFinishedMessage value) {
            
        }

        /// <summary>
        /// The body is a single variable-length netId, read in the same form the SpawnMessage
        /// reader uses for its first field.
        /// </summary>
        public static ObjectDestroyMessage _Read_Mirror_ObjectDestroyMessage(NetworkReader reader) {
            return new ObjectDestroyMessage {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
            };
        }

        /// <summary>
        /// ObjectDestroyMessage and ObjectHideMessage write identical bodies, so the body bytes
        /// alone cannot tell them apart.
        /// </summary>
        public static void _Write_Mirror_ObjectDestroyMessage(NetworkWriter writer, ObjectDestroyMessage value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
        }

        /// <summary>
        /// Reads the one netId. The layout is the same as ObjectDestroyMessage's.
        /// </summary>
        public static ObjectHideMessage _Read_Mirror_ObjectHideMessage(NetworkReader reader) {
            return new ObjectHideMessage {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
            };
        }

        /// <summary>
        /// Writes netId only. Adding a field means updating this writer and the reader above
        /// together.
        /// </summary>
        public static void _Write_Mirror_ObjectHideMessage(NetworkWriter writer, ObjectHideMessage value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
        }

        /// <summary>
        /// netId comes first, then the size-prefixed payload. The payload's length is taken from
        /// its prefix, not from the message size.
        /// </summary>
        public static EntityStateMessage _Read_Mirror_EntityStateMessage(NetworkReader reader) {
            return new EntityStateMessage {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                payload = NetworkReaderExtensions.ReadArraySegmentAndSize(reader),
            };
        }

        /// <summary>
        /// Writes the same two fields in the same order the reader expects.
        /// </summary>
        public static void _Write_Mirror_EntityStateMessage(NetworkWriter writer, EntityStateMessage value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteArraySegmentAndSize(writer, value.payload);
        }

        /// <summary>
        /// Unlike EntityStateMessage, the body starts with baselineTick and not netId. As a byte,
        /// the tick has only 256 distinct values, 0 to 255, so any wider counter must be reduced to
        /// a byte before it is stored.
        /// </summary>
        public static EntityStateMessageUnreliableBaseline _Read_Mirror_EntityStateMessageUnreliableBaseline(NetworkReader reader) {
            return new EntityStateMessageUnreliableBaseline {
                baselineTick = NetworkReaderExtensions.ReadByte(reader),
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                payload = NetworkReaderExtensions.ReadArraySegmentAndSize(reader),
            };
        }

        /// <summary>
        /// Tick byte first, then netId, then payload. Moving netId ahead of the tick here would
        /// make the reader take netId's first byte as the tick.
        /// </summary>
        public static void _Write_Mirror_EntityStateMessageUnreliableBaseline(NetworkWriter writer, EntityStateMessageUnreliableBaseline value) {
            NetworkWriterExtensions.WriteByte(writer, value.baselineTick);
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteArraySegmentAndSize(writer, value.payload);
        }

        /// <summary>
        /// Same layout as the baseline message: one tick byte, a variable-length netId, and a
        /// size-prefixed payload.
        /// </summary>
        public static EntityStateMessageUnreliableDelta _Read_Mirror_EntityStateMessageUnreliableDelta(NetworkReader reader) {
            return new EntityStateMessageUnreliableDelta {
                baselineTick = NetworkReaderExtensions.ReadByte(reader),
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                payload = NetworkReaderExtensions.ReadArraySegmentAndSize(reader),
            };
        }

        /// <summary>
        /// Field for field identical to the baseline writer. The two types are told apart by their
        /// registered slots, not by anything in their bytes.
        /// </summary>
        public static void _Write_Mirror_EntityStateMessageUnreliableDelta(NetworkWriter writer, EntityStateMessageUnreliableDelta value) {
            NetworkWriterExtensions.WriteByte(writer, value.baselineTick);
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteArraySegmentAndSize(writer, value.payload);
        }

        /// <summary>
        /// Reads two doubles, localTime then predictedTimeAdjusted. With 8-byte doubles the body is
        /// 16 bytes.
        /// </summary>
        public static NetworkPingMessage _Read_Mirror_NetworkPingMessage(NetworkReader reader) {
            return new NetworkPingMessage {
                localTime = NetworkReaderExtensions.ReadDouble(reader),
                predictedTimeAdjusted = NetworkReaderExtensions.ReadDouble(reader),
            };
        }

        /// <summary>
        /// Writes the two doubles in the order the reader takes them. Swapping these lines would
        /// swap the values on the receiving side without any error.
        /// </summary>
        public static void _Write_Mirror_NetworkPingMessage(NetworkWriter writer, NetworkPingMessage value) {
            NetworkWriterExtensions.WriteDouble(writer, value.localTime);
            NetworkWriterExtensions.WriteDouble(writer, value.predictedTimeAdjusted);
        }

        /// <summary>
        /// Reads three doubles, 24 bytes with 8-byte doubles: localTime, then the unadjusted and
        /// adjusted prediction errors. localTime leads here as it does in the ping message.
        /// </summary>
        public static NetworkPongMessage _Read_Mirror_NetworkPongMessage(NetworkReader reader) {
            return new NetworkPongMessage {
                localTime = NetworkReaderExtensions.ReadDouble(reader),
                predictionErrorUnadjusted = NetworkReaderExtensions.ReadDouble(reader),
                predictionErrorAdjusted = NetworkReaderExtensions.ReadDouble(reader),
            };
        }

        /// <summary>
        /// Since all three fields are doubles, a wrong order would still read cleanly while
        /// silently swapping the meanings. Keep these lines matched with the reader.
        /// </summary>
        public static void _Write_Mirror_NetworkPongMessage(NetworkWriter writer, NetworkPongMessage value) {
            NetworkWriterExtensions.WriteDouble(writer, value.localTime);
            NetworkWriterExtensions.WriteDouble(writer, value.predictionErrorUnadjusted);
            NetworkWriterExtensions.WriteDouble(writer, value.predictionErrorAdjusted);
        }

        /// <summary>
        /// Discovery request with no fields: returns a default ServerRequest and consumes no bytes.
        /// </summary>
        public static ServerRequest _Read_Mirror_Discovery_ServerRequest(NetworkReader reader) {
            return new ServerRequest {
                
            };
        }

        /// <summary>
        /// Writes nothing, so a ServerRequest contributes no bytes from this method.
        /// </summary>
        public static void _Write_Mirror_Discovery_ServerRequest(NetworkWriter writer, ServerRequest value) {
            
        }

        /// <summary>
        /// Reads the uri first, then serverId as a variable-length signed long. Both lean on the
        /// reader extensions for their encoding.
        /// </summary>
        public static ServerResponse _Read_Mirror_Discovery_ServerResponse(NetworkReader reader) {
            return new ServerResponse {
                uri = NetworkReaderExtensions.ReadUri(reader),
                serverId = NetworkReaderExtensions.ReadVarLong(reader),
            };
        }

        /// <summary>
        /// Writes uri, then serverId, matching the reader. A negative serverId is allowed, because
        /// the value goes through the signed VarLong writer.
        /// </summary>
        public static void _Write_Mirror_Discovery_ServerResponse(NetworkWriter writer, ServerResponse value) {
            NetworkWriterExtensions.WriteUri(writer, value.uri);
            NetworkWriterExtensions.WriteVarLong(writer, value.serverId);
        }

        /// <summary>
        /// Writes two strings, a byte, two more strings, and five colors with the hasMat bool
        /// between them. mat is written whether hasMat is true or false, so the layout never
        /// depends on the flag and the reader never branches on it.
        /// </summary>
        public static void _Write_WeedGame_Interaction_Tray_RollStart(NetworkWriter writer, WeedGame.Interaction.Tray.RollStart value) {
            NetworkWriterExtensions.WriteString(writer, value.strainA);
            NetworkWriterExtensions.WriteString(writer, value.strainB);
            NetworkWriterExtensions.WriteByte(writer, value.style);
            NetworkWriterExtensions.WriteString(writer, value.grinder);
            NetworkWriterExtensions.WriteString(writer, value.tray);
            NetworkWriterExtensions.WriteColor(writer, value.paper);
            NetworkWriterExtensions.WriteBool(writer, value.hasMat);
            NetworkWriterExtensions.WriteColor(writer, value.mat);
            NetworkWriterExtensions.WriteColor(writer, value.skin);
            NetworkWriterExtensions.WriteColor(writer, value.sleeve);
        }

        /// <summary>
        /// Reads in exactly the writer's order. Note that hasMat is read before mat, yet mat is
        /// always read, even when hasMat is false.
        /// </summary>
        public static WeedGame.Interaction.Tray.RollStart _Read_WeedGame_Interaction_Tray_RollStart(NetworkReader reader) {
            return new WeedGame.Interaction.Tray.RollStart {
                strainA = NetworkReaderExtensions.ReadString(reader),
                strainB = NetworkReaderExtensions.ReadString(reader),
                style = NetworkReaderExtensions.ReadByte(reader),
                grinder = NetworkReaderExtensions.ReadString(reader),
                tray = NetworkReaderExtensions.ReadString(reader),
                paper = NetworkReaderExtensions.ReadColor(reader),
                hasMat = NetworkReaderExtensions.ReadBool(reader),
                mat = NetworkReaderExtensions.ReadColor(reader),
                skin = NetworkReaderExtensions.ReadColor(reader),
                sleeve = NetworkReaderExtensions.ReadColor(reader),
            };
        }

        /// <summary>
        /// Writes 23 fields. Counting 4-byte floats, 1-byte bytes and bools, a 2-byte ushort and an
        /// 8-byte Vector2 and 12-byte Vector3, the fixed fields total 71 bytes: 4 + 8 + 12 + 12 + 2
        /// + 4 + 1 + 16 + 2 + 8 + 2, plus the bins array with its size prefix.
        /// </summary>
        public static void _Write_WeedGame_Interaction_Tray_RollState(NetworkWriter writer, WeedGame.Interaction.Tray.RollState value) {
            NetworkWriterExtensions.WriteByte(writer, value.step);
            NetworkWriterExtensions.WriteByte(writer, value.phase);
            NetworkWriterExtensions.WriteByte(writer, value.style);
            NetworkWriterExtensions.WriteBool(writer, value.held);
            NetworkWriterExtensions.WriteVector2(writer, value.cursor);
            NetworkWriterExtensions.WriteFloat(writer, value.lidAngle);
            NetworkWriterExtensions.WriteFloat(writer, value.ground);
            NetworkWriterExtensions.WriteFloat(writer, value.card);
            NetworkWriterExtensions.WriteVector3(writer, value.crutch);
            NetworkWriterExtensions.WriteBool(writer, value.crutchPlaced);
            NetworkWriterExtensions.WriteBool(writer, value.carrying);
            NetworkWriterExtensions.WriteFloat(writer, value.pourLeft);
            NetworkWriterExtensions.WriteBool(writer, value.pouring);
            // bins is variable-length and sits in the middle of the message. The position of every
            // field after it (spill through score) depends on how many bytes bins takes.
            NetworkWriterExtensions.WriteBytesAndSize(writer, value.bins);
            NetworkWriterExtensions.WriteFloat(writer, value.spill);
            NetworkWriterExtensions.WriteFloat(writer, value.rolled);
            NetworkWriterExtensions.WriteFloat(writer, value.pack);
            NetworkWriterExtensions.WriteFloat(writer, value.lickT);
            NetworkWriterExtensions.WriteUShort(writer, value.wet);
            NetworkWriterExtensions.WriteFloat(writer, value.twist);
            NetworkWriterExtensions.WriteFloat(writer, value.twistAngle);
            NetworkWriterExtensions.WriteByte(writer, value.grade);
            NetworkWriterExtensions.WriteByte(writer, value.score);
        }

        /// <summary>
        /// Mirrors the RollState writer line for line. Because of the initializer's top-to-bottom
        /// order, adding a field in the middle here without the same change in the writer shifts
        /// every later field.
        /// </summary>
        public static WeedGame.Interaction.Tray.RollState _Read_WeedGame_Interaction_Tray_RollState(NetworkReader reader) {
            return new WeedGame.Interaction.Tray.RollState {
                step = NetworkReaderExtensions.ReadByte(reader),
                phase = NetworkReaderExtensions.ReadByte(reader),
                style = NetworkReaderExtensions.ReadByte(reader),
                held = NetworkReaderExtensions.ReadBool(reader),
                cursor = NetworkReaderExtensions.ReadVector2(reader),
                lidAngle = NetworkReaderExtensions.ReadFloat(reader),
                ground = NetworkReaderExtensions.ReadFloat(reader),
                card = NetworkReaderExtensions.ReadFloat(reader),
                crutch = NetworkReaderExtensions.ReadVector3(reader),
                crutchPlaced = NetworkReaderExtensions.ReadBool(reader),
                carrying = NetworkReaderExtensions.ReadBool(reader),
                pourLeft = NetworkReaderExtensions.ReadFloat(reader),
                pouring = NetworkReaderExtensions.ReadBool(reader),
                bins = NetworkReaderExtensions.ReadBytesAndSize(reader),
                spill = NetworkReaderExtensions.ReadFloat(reader),
                rolled = NetworkReaderExtensions.ReadFloat(reader),
                pack = NetworkReaderExtensions.ReadFloat(reader),
                lickT = NetworkReaderExtensions.ReadFloat(reader),
                wet = NetworkReaderExtensions.ReadUShort(reader),
                twist = NetworkReaderExtensions.ReadFloat(reader),
                twistAngle = NetworkReaderExtensions.ReadFloat(reader),
                grade = NetworkReaderExtensions.ReadByte(reader),
                score = NetworkReaderExtensions.ReadByte(reader),
            };
        }

        /// <summary>
        /// Two fields: the strain id string, then grams as a 4-byte float.
        /// </summary>
        public static void _Write_WeedGame_Economy_WeedStack(NetworkWriter writer, WeedGame.Economy.WeedStack value) {
            NetworkWriterExtensions.WriteString(writer, value.strainId);
            NetworkWriterExtensions.WriteFloat(writer, value.grams);
        }

        /// <summary>
        /// Reads strainId before grams, the order in which the writer puts them.
        /// </summary>
        public static WeedGame.Economy.WeedStack _Read_WeedGame_Economy_WeedStack(NetworkReader reader) {
            return new WeedGame.Economy.WeedStack {
                strainId = NetworkReaderExtensions.ReadString(reader),
                grams = NetworkReaderExtensions.ReadFloat(reader),
            };
        }

        /// <summary>
        /// Writes netId, name, bet, the cards array with its size, two single-byte fields, and
        /// payout. bet and payout use the signed VarInt writer, so negative amounts can be sent.
        /// </summary>
        public static void _Write_WeedGame_Casino_BjSeat(NetworkWriter writer, WeedGame.Casino.BjSeat value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteString(writer, value.name);
            NetworkWriterExtensions.WriteVarInt(writer, value.bet);
            // cards goes through WriteBytesAndSize, so the number of cards is carried by the
            // array's own size prefix and is not a separate field.
            NetworkWriterExtensions.WriteBytesAndSize(writer, value.cards);
            NetworkWriterExtensions.WriteByte(writer, value.state);
            NetworkWriterExtensions.WriteByte(writer, value.result);
            NetworkWriterExtensions.WriteVarInt(writer, value.payout);
        }

        /// <summary>
        /// Reads the seven seat fields in the writer's order. state and result come back as raw
        /// bytes with no range check.
        /// </summary>
        public static WeedGame.Casino.BjSeat _Read_WeedGame_Casino_BjSeat(NetworkReader reader) {
            return new WeedGame.Casino.BjSeat {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                name = NetworkReaderExtensions.ReadString(reader),
                bet = NetworkReaderExtensions.ReadVarInt(reader),
                cards = NetworkReaderExtensions.ReadBytesAndSize(reader),
                state = NetworkReaderExtensions.ReadByte(reader),
                result = NetworkReaderExtensions.ReadByte(reader),
                payout = NetworkReaderExtensions.ReadVarInt(reader),
            };
        }

        /// <summary>
        /// Writes 14 fields, starting with the used and bot flags. The variable-length shown array
        /// comes last, so every earlier field keeps a position that does not depend on how many
        /// cards are shown.
        /// </summary>
        public static void _Write_WeedGame_Casino_PokerSeat(NetworkWriter writer, WeedGame.Casino.PokerSeat value) {
            NetworkWriterExtensions.WriteBool(writer, value.used);
            NetworkWriterExtensions.WriteBool(writer, value.bot);
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteString(writer, value.name);
            NetworkWriterExtensions.WriteVarInt(writer, value.look);
            NetworkWriterExtensions.WriteVarInt(writer, value.stack);
            NetworkWriterExtensions.WriteVarInt(writer, value.bet);
            NetworkWriterExtensions.WriteVarInt(writer, value.total);
            NetworkWriterExtensions.WriteBool(writer, value.inHand);
            NetworkWriterExtensions.WriteBool(writer, value.folded);
            NetworkWriterExtensions.WriteBool(writer, value.allIn);
            NetworkWriterExtensions.WriteBool(writer, value.leaving);
            NetworkWriterExtensions.WriteString(writer, value.action);
            NetworkWriterExtensions.WriteBytesAndSize(writer, value.shown);
        }

        /// <summary>
        /// Reads the poker seat in the same order as its writer. look, stack, bet and total are all
        /// signed VarInt values and come back as ints.
        /// </summary>
        public static WeedGame.Casino.PokerSeat _Read_WeedGame_Casino_PokerSeat(NetworkReader reader) {
            return new WeedGame.Casino.PokerSeat {
                used = NetworkReaderExtensions.ReadBool(reader),
                bot = NetworkReaderExtensions.ReadBool(reader),
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                name = NetworkReaderExtensions.ReadString(reader),
                look = NetworkReaderExtensions.ReadVarInt(reader),
                stack = NetworkReaderExtensions.ReadVarInt(reader),
                bet = NetworkReaderExtensions.ReadVarInt(reader),
                total = NetworkReaderExtensions.ReadVarInt(reader),
                inHand = NetworkReaderExtensions.ReadBool(reader),
                folded = NetworkReaderExtensions.ReadBool(reader),
                allIn = NetworkReaderExtensions.ReadBool(reader),
                leaving = NetworkReaderExtensions.ReadBool(reader),
                action = NetworkReaderExtensions.ReadString(reader),
                shown = NetworkReaderExtensions.ReadBytesAndSize(reader),
            };
        }

        /// <summary>
        /// Writes netId, then kind and number as one byte each (0 to 255), then amount as a signed
        /// VarInt.
        /// </summary>
        public static void _Write_WeedGame_Casino_RouletteBet(NetworkWriter writer, WeedGame.Casino.RouletteBet value) {
            NetworkWriterExtensions.WriteVarUInt(writer, value.netId);
            NetworkWriterExtensions.WriteByte(writer, value.kind);
            NetworkWriterExtensions.WriteByte(writer, value.number);
            NetworkWriterExtensions.WriteVarInt(writer, value.amount);
        }

        /// <summary>
        /// Reads the four bet fields back in the writer's order. number is a byte, so it carries
        /// only values 0 to 255.
        /// </summary>
        public static WeedGame.Casino.RouletteBet _Read_WeedGame_Casino_RouletteBet(NetworkReader reader) {
            return new WeedGame.Casino.RouletteBet {
                netId = NetworkReaderExtensions.ReadVarUInt(reader),
                kind = NetworkReaderExtensions.ReadByte(reader),
                number = NetworkReaderExtensions.ReadByte(reader),
                amount = NetworkReaderExtensions.ReadVarInt(reader),
            };
        }

        /// <summary>
        /// BeforeSceneLoad makes Unity call this method at startup, before the first scene loads,
        /// so the slots below are set before scene code runs and starts sending or receiving.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void InitReadWriters() {
            // Each line replaces whatever delegate the slot held before. If the same type appeared
            // twice in this method, the later line would win. Order between different types does
            // not matter, because no assignment reads another slot.
            Writer<byte>.write = NetworkWriterExtensions.WriteByte;
            Writer<byte?>.write = NetworkWriterExtensions.WriteByteNullable;
            Writer<sbyte>.write = NetworkWriterExtensions.WriteSByte;
            Writer<sbyte?>.write = NetworkWriterExtensions.WriteSByteNullable;
            Writer<char>.write = NetworkWriterExtensions.WriteChar;
            Writer<char?>.write = NetworkWriterExtensions.WriteCharNullable;
            Writer<bool>.write = NetworkWriterExtensions.WriteBool;
            Writer<bool?>.write = NetworkWriterExtensions.WriteBoolNullable;
            Writer<short>.write = NetworkWriterExtensions.WriteShort;
            Writer<short?>.write = NetworkWriterExtensions.WriteShortNullable;
            Writer<ushort>.write = NetworkWriterExtensions.WriteUShort;
            Writer<ushort?>.write = NetworkWriterExtensions.WriteUShortNullable;
            // int and uint map to the Var writers, so a plain int sent through Writer<int> uses
            // the variable-length form, while int? goes through WriteIntNullable. The reader lines
            // below pair up the same way.
            Writer<int>.write = NetworkWriterExtensions.WriteVarInt;
            Writer<int?>.write = NetworkWriterExtensions.WriteIntNullable;
            Writer<uint>.write = NetworkWriterExtensions.WriteVarUInt;
            Writer<uint?>.write = NetworkWriterExtensions.WriteUIntNullable;
            Writer<long>.write = NetworkWriterExtensions.WriteVarLong;
            Writer<long?>.write = NetworkWriterExtensions.WriteLongNullable;
            Writer<ulong>.write = NetworkWriterExtensions.WriteVarULong;
            Writer<ulong?>.write = NetworkWriterExtensions.WriteULongNullable;
            Writer<float>.write = NetworkWriterExtensions.WriteFloat;
            Writer<float?>.write = NetworkWriterExtensions.WriteFloatNullable;
            Writer<double>.write = NetworkWriterExtensions.WriteDouble;
            Writer<double?>.write = NetworkWriterExtensions.WriteDoubleNullable;
            Writer<decimal>.write = NetworkWriterExtensions.WriteDecimal;
            Writer<decimal?>.write = NetworkWriterExtensions.WriteDecimalNullable;
            Writer<System.Half>.write = NetworkWriterExtensions.WriteHalf;
            Writer<string>.write = NetworkWriterExtensions.WriteString;
            // byte[] and ArraySegment<byte> both use size-prefixed writers. These are the same
            // methods the message writers above call directly for their payload and array fields.
            Writer<byte[]>.write = NetworkWriterExtensions.WriteBytesAndSize;
            Writer<System.ArraySegment<byte>>.write = NetworkWriterExtensions.WriteArraySegmentAndSize;
            Writer<UnityEngine.Vector2>.write = NetworkWriterExtensions.WriteVector2;
            Writer<UnityEngine.Vector2?>.write = NetworkWriterExtensions.WriteVector2Nullable;
            Writer<UnityEngine.Vector3>.write = NetworkWriterExtensions.WriteVector3;
            Writer<UnityEngine.Vector3?>.write = NetworkWriterExtensions.WriteVector3Nullable;
            Writer<UnityEngine.Vector4>.write = NetworkWriterExtensions.WriteVector4;
            Writer<UnityEngine.Vector4?>.write = NetworkWriterExtensions.WriteVector4Nullable;
            Writer<UnityEngine.Vector2Int>.write = NetworkWriterExtensions.WriteVector2Int;
            Writer<UnityEngine.Vector2Int?>.write = NetworkWriterExtensions.WriteVector2IntNullable;
            Writer<UnityEngine.Vector3Int>.write = NetworkWriterExtensions.WriteVector3Int;
            Writer<UnityEngine.Vector3Int?>.write = NetworkWriterExtensions.WriteVector3IntNullable;
            Writer<UnityEngine.Color>.write = NetworkWriterExtensions.WriteColor;
            Writer<UnityEngine.Color?>.write = NetworkWriterExtensions.WriteColorNullable;
            Writer<UnityEngine.Color32>.write = NetworkWriterExtensions.WriteColor32;
            Writer<UnityEngine.Color32?>.write = NetworkWriterExtensions.WriteColor32Nullable;
            Writer<UnityEngine.Quaternion>.write = NetworkWriterExtensions.WriteQuaternion;
            Writer<UnityEngine.Quaternion?>.write = NetworkWriterExtensions.WriteQuaternionNullable;
            Writer<UnityEngine.Rect>.write = NetworkWriterExtensions.WriteRect;
            Writer<UnityEngine.Rect?>.write = NetworkWriterExtensions.WriteRectNullable;
            Writer<UnityEngine.Plane>.write = NetworkWriterExtensions.WritePlane;
            Writer<UnityEngine.Plane?>.write = NetworkWriterExtensions.WritePlaneNullable;
            Writer<UnityEngine.Ray>.write = NetworkWriterExtensions.WriteRay;
            Writer<UnityEngine.Ray?>.write = NetworkWriterExtensions.WriteRayNullable;
            Writer<UnityEngine.LayerMask>.write = NetworkWriterExtensions.WriteLayerMask;
            Writer<UnityEngine.LayerMask?>.write = NetworkWriterExtensions.WriteLayerMaskNullable;
            Writer<UnityEngine.Matrix4x4>.write = NetworkWriterExtensions.WriteMatrix4x4;
            Writer<UnityEngine.Matrix4x4?>.write = NetworkWriterExtensions.WriteMatrix4x4Nullable;
            Writer<System.Guid>.write = NetworkWriterExtensions.WriteGuid;
            Writer<System.Guid?>.write = NetworkWriterExtensions.WriteGuidNullable;
            // Object references (identity, behaviour, transform, game object) have dedicated
            // writers. What each one puts on the wire is decided in NetworkWriterExtensions, not
            // here.
            Writer<Mirror.NetworkIdentity>.write = NetworkWriterExtensions.WriteNetworkIdentity;
            Writer<Mirror.NetworkBehaviour>.write = NetworkWriterExtensions.WriteNetworkBehaviour;
            Writer<UnityEngine.Transform>.write = NetworkWriterExtensions.WriteTransform;
            Writer<UnityEngine.GameObject>.write = NetworkWriterExtensions.WriteGameObject;
            Writer<System.Uri>.write = NetworkWriterExtensions.WriteUri;
            Writer<UnityEngine.Texture2D>.write = NetworkWriterExtensions.WriteTexture2D;
            Writer<UnityEngine.Sprite>.write = NetworkWriterExtensions.WriteSprite;
            Writer<System.DateTime>.write = NetworkWriterExtensions.WriteDateTime;
            Writer<System.DateTime?>.write = NetworkWriterExtensions.WriteDateTimeNullable;
            // From here on, the slots point at this class's own methods. A new message type needs
            // both a writer line here and a reader line in the second half, or that type's slot is
            // left unset by this method.
            Writer<Mirror.TimeSnapshotMessage>.write = _Write_Mirror_TimeSnapshotMessage;
            Writer<Mirror.ReadyMessage>.write = _Write_Mirror_ReadyMessage;
            Writer<Mirror.NotReadyMessage>.write = _Write_Mirror_NotReadyMessage;
            Writer<Mirror.AddPlayerMessage>.write = _Write_Mirror_AddPlayerMessage;
            Writer<Mirror.SceneMessage>.write = _Write_Mirror_SceneMessage;
            Writer<Mirror.SceneOperation>.write = _Write_Mirror_SceneOperation;
            Writer<Mirror.CommandMessage>.write = _Write_Mirror_CommandMessage;
            Writer<Mirror.RpcMessage>.write = _Write_Mirror_RpcMessage;
            Writer<Mirror.SpawnMessage>.write = _Write_Mirror_SpawnMessage;
            Writer<Mirror.SpawnFlags>.write = _Write_Mirror_SpawnFlags;
            Writer<Mirror.ChangeOwnerMessage>.write = _Write_Mirror_ChangeOwnerMessage;
            Writer<Mirror.ObjectSpawnStartedMessage>.write = _Write_Mirror_ObjectSpawnStartedMessage;
            Writer<Mirror.ObjectSpawnFinishedMessage>.write = _Write_Mirror_ObjectSpawnFinishedMessage;
            Writer<Mirror.ObjectDestroyMessage>.write = _Write_Mirror_ObjectDestroyMessage;
            Writer<Mirror.ObjectHideMessage>.write = _Write_Mirror_ObjectHideMessage;
            Writer<Mirror.EntityStateMessage>.write = _Write_Mirror_EntityStateMessage;
            Writer<Mirror.EntityStateMessageUnreliableBaseline>.write = _Write_Mirror_EntityStateMessageUnreliableBaseline;
            Writer<Mirror.EntityStateMessageUnreliableDelta>.write = _Write_Mirror_EntityStateMessageUnreliableDelta;
            Writer<Mirror.NetworkPingMessage>.write = _Write_Mirror_NetworkPingMessage;
            Writer<Mirror.NetworkPongMessage>.write = _Write_Mirror_NetworkPongMessage;
            // SyncData and PredictedSyncData are encoded by SyncDataReaderWriter and
            // PredictedSyncDataReadWrite, so their layouts are kept in those classes. These
            // lambdas only forward to them.
            Writer<Mirror.SyncData>.write = (writer, value) => SyncDataReaderWriter.WriteSyncData(writer, value);
            Writer<Mirror.PredictedSyncData>.write = (writer, value) => PredictedSyncDataReadWrite.WritePredictedSyncData(writer, value);
            Writer<Mirror.Discovery.ServerRequest>.write = _Write_Mirror_Discovery_ServerRequest;
            Writer<Mirror.Discovery.ServerResponse>.write = _Write_Mirror_Discovery_ServerResponse;
            Writer<WeedGame.Interaction.Tray.RollStart>.write = _Write_WeedGame_Interaction_Tray_RollStart;
            Writer<WeedGame.Interaction.Tray.RollState>.write = _Write_WeedGame_Interaction_Tray_RollState;
            Writer<WeedGame.Economy.WeedStack>.write = _Write_WeedGame_Economy_WeedStack;
            Writer<WeedGame.Casino.BjSeat>.write = _Write_WeedGame_Casino_BjSeat;
            Writer<WeedGame.Casino.PokerSeat>.write = _Write_WeedGame_Casino_PokerSeat;
            Writer<WeedGame.Casino.RouletteBet>.write = _Write_WeedGame_Casino_RouletteBet;
            // The reader half pairs each ReadX with the WriteX above, type for type, so a value
            // sent through Writer<T>.write comes back through Reader<T>.read with the same
            // encoding.
            Reader<byte>.read = NetworkReaderExtensions.ReadByte;
            Reader<byte?>.read = NetworkReaderExtensions.ReadByteNullable;
            Reader<sbyte>.read = NetworkReaderExtensions.ReadSByte;
            Reader<sbyte?>.read = NetworkReaderExtensions.ReadSByteNullable;
            Reader<char>.read = NetworkReaderExtensions.ReadChar;
            Reader<char?>.read = NetworkReaderExtensions.ReadCharNullable;
            Reader<bool>.read = NetworkReaderExtensions.ReadBool;
            Reader<bool?>.read = NetworkReaderExtensions.ReadBoolNullable;
            Reader<short>.read = NetworkReaderExtensions.ReadShort;
            Reader<short?>.read = NetworkReaderExtensions.ReadShortNullable;
            Reader<ushort>.read = NetworkReaderExtensions.ReadUShort;
            Reader<ushort?>.read = NetworkReaderExtensions.ReadUShortNullable;
            // ReadVarInt matches WriteVarInt in the writer half. Reading an int with a fixed-width
            // reader instead would misread whatever the variable-length writer produced.
            Reader<int>.read = NetworkReaderExtensions.ReadVarInt;
            Reader<int?>.read = NetworkReaderExtensions.ReadIntNullable;
            Reader<uint>.read = NetworkReaderExtensions.ReadVarUInt;
            Reader<uint?>.read = NetworkReaderExtensions.ReadUIntNullable;
            Reader<long>.read = NetworkReaderExtensions.ReadVarLong;
            Reader<long?>.read = NetworkReaderExtensions.ReadLongNullable;
            Reader<ulong>.read = NetworkReaderExtensions.ReadVarULong;
            Reader<ulong?>.read = NetworkReaderExtensions.ReadULongNullable;
            Reader<float>.read = NetworkReaderExtensions.ReadFloat;
            Reader<float?>.read = NetworkReaderExtensions.ReadFloatNullable;
            Reader<double>.read = NetworkReaderExtensions.ReadDouble;
            Reader<double?>.read = NetworkReaderExtensions.ReadDoubleNullable;
            Reader<decimal>.read = NetworkReaderExtensions.ReadDecimal;
            Reader<decimal?>.read = NetworkReaderExtensions.ReadDecimalNullable;
            Reader<System.Half>.read = NetworkReaderExtensions.ReadHalf;
            Reader<string>.read = NetworkReaderExtensions.ReadString;
            Reader<byte[]>.read = NetworkReaderExtensions.ReadBytesAndSize;
            Reader<System.ArraySegment<byte>>.read = NetworkReaderExtensions.ReadArraySegmentAndSize;
            Reader<UnityEngine.Vector2>.read = NetworkReaderExtensions.ReadVector2;
            Reader<UnityEngine.Vector2?>.read = NetworkReaderExtensions.ReadVector2Nullable;
            Reader<UnityEngine.Vector3>.read = NetworkReaderExtensions.ReadVector3;
            Reader<UnityEngine.Vector3?>.read = NetworkReaderExtensions.ReadVector3Nullable;
            Reader<UnityEngine.Vector4>.read = NetworkReaderExtensions.ReadVector4;
            Reader<UnityEngine.Vector4?>.read = NetworkReaderExtensions.ReadVector4Nullable;
            Reader<UnityEngine.Vector2Int>.read = NetworkReaderExtensions.ReadVector2Int;
            Reader<UnityEngine.Vector2Int?>.read = NetworkReaderExtensions.ReadVector2IntNullable;
            Reader<UnityEngine.Vector3Int>.read = NetworkReaderExtensions.ReadVector3Int;
            Reader<UnityEngine.Vector3Int?>.read = NetworkReaderExtensions.ReadVector3IntNullable;
            Reader<UnityEngine.Color>.read = NetworkReaderExtensions.ReadColor;
            Reader<UnityEngine.Color?>.read = NetworkReaderExtensions.ReadColorNullable;
            Reader<UnityEngine.Color32>.read = NetworkReaderExtensions.ReadColor32;
            Reader<UnityEngine.Color32?>.read = NetworkReaderExtensions.ReadColor32Nullable;
            Reader<UnityEngine.Quaternion>.read = NetworkReaderExtensions.ReadQuaternion;
            Reader<UnityEngine.Quaternion?>.read = NetworkReaderExtensions.ReadQuaternionNullable;
            Reader<UnityEngine.Rect>.read = NetworkReaderExtensions.ReadRect;
            Reader<UnityEngine.Rect?>.read = NetworkReaderExtensions.ReadRectNullable;
            Reader<UnityEngine.Plane>.read = NetworkReaderExtensions.ReadPlane;
            Reader<UnityEngine.Plane?>.read = NetworkReaderExtensions.ReadPlaneNullable;
            Reader<UnityEngine.Ray>.read = NetworkReaderExtensions.ReadRay;
            Reader<UnityEngine.Ray?>.read = NetworkReaderExtensions.ReadRayNullable;
            Reader<UnityEngine.LayerMask>.read = NetworkReaderExtensions.ReadLayerMask;
            Reader<UnityEngine.LayerMask?>.read = NetworkReaderExtensions.ReadLayerMaskNullable;
            Reader<UnityEngine.Matrix4x4>.read = NetworkReaderExtensions.ReadMatrix4x4;
            Reader<UnityEngine.Matrix4x4?>.read = NetworkReaderExtensions.ReadMatrix4x4Nullable;
            Reader<System.Guid>.read = NetworkReaderExtensions.ReadGuid;
            Reader<System.Guid?>.read = NetworkReaderExtensions.ReadGuidNullable;
            Reader<Mirror.NetworkIdentity>.read = NetworkReaderExtensions.ReadNetworkIdentity;
            Reader<Mirror.NetworkBehaviour>.read = NetworkReaderExtensions.ReadNetworkBehaviour;
            // NetworkBehaviourSyncVar gets a reader here, and this method has no matching writer
            // line for that type.
            Reader<NetworkBehaviourSyncVar>.read = NetworkReaderExtensions.ReadNetworkBehaviourSyncVar;
            Reader<UnityEngine.Transform>.read = NetworkReaderExtensions.ReadTransform;
            Reader<UnityEngine.GameObject>.read = NetworkReaderExtensions.ReadGameObject;
            Reader<System.Uri>.read = NetworkReaderExtensions.ReadUri;
            Reader<UnityEngine.Texture2D>.read = NetworkReaderExtensions.ReadTexture2D;
            Reader<UnityEngine.Sprite>.read = NetworkReaderExtensions.ReadSprite;
            Reader<System.DateTime>.read = NetworkReaderExtensions.ReadDateTime;
            Reader<System.DateTime?>.read = NetworkReaderExtensions.ReadDateTimeNullable;
            Reader<Mirror.TimeSnapshotMessage>.read = _Read_Mirror_TimeSnapshotMessage;
            Reader<Mirror.ReadyMessage>.read = _Read_Mirror_ReadyMessage;
            Reader<Mirror.NotReadyMessage>.read = _Read_Mirror_NotReadyMessage;
            Reader<Mirror.AddPlayerMessage>.read = _Read_Mirror_AddPlayerMessage;
            Reader<Mirror.SceneMessage>.read = _Read_Mirror_SceneMessage;
            Reader<Mirror.SceneOperation>.read = _Read_Mirror_SceneOperation;
            Reader<Mirror.CommandMessage>.read = _Read_Mirror_CommandMessage;
            Reader<Mirror.RpcMessage>.read = _Read_Mirror_RpcMessage;
            Reader<Mirror.SpawnMessage>.read = _Read_Mirror_SpawnMessage;
            Reader<Mirror.SpawnFlags>.read = _Read_Mirror_SpawnFlags;
            Reader<Mirror.ChangeOwnerMessage>.read = _Read_Mirror_ChangeOwnerMessage;
            Reader<Mirror.ObjectSpawnStartedMessage>.read = _Read_Mirror_ObjectSpawnStartedMessage;
            Reader<Mirror.ObjectSpawnFinishedMessage>.read = _Read_Mirror_ObjectSpawnFinishedMessage;
            Reader<Mirror.ObjectDestroyMessage>.read = _Read_Mirror_ObjectDestroyMessage;
            Reader<Mirror.ObjectHideMessage>.read = _Read_Mirror_ObjectHideMessage;
            Reader<Mirror.EntityStateMessage>.read = _Read_Mirror_EntityStateMessage;
            Reader<Mirror.EntityStateMessageUnreliableBaseline>.read = _Read_Mirror_EntityStateMessageUnreliableBaseline;
            Reader<Mirror.EntityStateMessageUnreliableDelta>.read = _Read_Mirror_EntityStateMessageUnreliableDelta;
            Reader<Mirror.NetworkPingMessage>.read = _Read_Mirror_NetworkPingMessage;
            Reader<Mirror.NetworkPongMessage>.read = _Read_Mirror_NetworkPongMessage;
            // These forward to the same two external classes as the writer lambdas, keeping the
            // sync data read path symmetric with its write path.
            Reader<Mirror.SyncData>.read = reader => SyncDataReaderWriter.ReadSyncData(reader);
            Reader<Mirror.PredictedSyncData>.read = reader => PredictedSyncDataReadWrite.ReadPredictedSyncData(reader);
            Reader<Mirror.Discovery.ServerRequest>.read = _Read_Mirror_Discovery_ServerRequest;
            Reader<Mirror.Discovery.ServerResponse>.read = _Read_Mirror_Discovery_ServerResponse;
            Reader<WeedGame.Interaction.Tray.RollStart>.read = _Read_WeedGame_Interaction_Tray_RollStart;
            Reader<WeedGame.Interaction.Tray.RollState>.read = _Read_WeedGame_Interaction_Tray_RollState;
            Reader<WeedGame.Economy.WeedStack>.read = _Read_WeedGame_Economy_WeedStack;
            Reader<WeedGame.Casino.BjSeat>.read = _Read_WeedGame_Casino_BjSeat;
            Reader<WeedGame.Casino.PokerSeat>.read = _Read_WeedGame_Casino_PokerSeat;
            Reader<WeedGame.Casino.RouletteBet>.read = _Read_WeedGame_Casino_RouletteBet;
        }
    }
}

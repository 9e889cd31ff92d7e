/*
 * Checks that booting the engine host registers Mirror reader and writer delegates for the game's
 * structs and messages, and that each value reads back as written. RoundTrip writes with
 * Writer<T>, reads with Reader<T> and requires the reader to consume every byte, catching a reader
 * that reads less than was written; AssertSame then compares the value field by field.
 */
using System;
using System.Reflection;
using Mirror;
using UnityEngine;
using WeedGame.Casino;
using WeedGame.Economy;
using WeedGame.Interaction.Tray;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>The wire format: Mirror/GeneratedNetworkCode.cs registered at boot, game structs round-trip.</summary>
    public class NetworkCodeTests
    {
        // Writes with the registered Writer<T>, reads back with Reader<T>; the reader must take every byte.
        static T RoundTrip<T>(T value)
        {
            // The pooled writer and reader go back to their pools when the using scopes end.
            using var w = NetworkWriterPool.Get();
            Writer<T>.write(w, value);
            using var r = NetworkReaderPool.Get(w.ToArray());
            T back = Reader<T>.read(r);
            Assert.Equal(0, r.Remaining);
            return back;
        }

        static void AssertSame<T>(T expected, T actual)
        {
            // Only public instance fields are compared; properties and private state are not
            // checked.
            foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object x = f.GetValue(expected), y = f.GetValue(actual);
                // ArraySegment and byte[] are compared by contents, since Equals would compare the
                // array reference (and, for a segment, its offset and count).
                if (x is ArraySegment<byte> sx) Assert.Equal(sx.ToArray(), ((ArraySegment<byte>)y).ToArray());
                else Assert.True(x is byte[] bx ? bx.AsSpan().SequenceEqual((byte[])y) : Equals(x, y), $"{typeof(T).Name}.{f.Name}: {x} != {y}");
            }
        }

        static void Check<T>(T value) => AssertSame(value, RoundTrip(value));

        [Fact]
        public void Boot_registers_the_game_readers_and_writers_and_each_struct_and_message_round_trips()
        {
            // Clearing these delegates first means the round trips below pass only if Boot sets
            // them again.
            Writer<BjSeat>.write = null; Reader<BjSeat>.read = null;
            Writer<RollState>.write = null; Reader<RollState>.read = null;
            // Boot scans the assembly holding Cards; the callback does nothing.
            EngineHost.Boot(typeof(Cards).Assembly, () => { });
            // payout is negative, so the signed field must survive the trip.
            Check(new BjSeat { netId = 300, name = "Ana", bet = 25, cards = new byte[] { 12, 25, 51 }, state = BjSeat.Playing, result = BjSeat.Win, payout = -7 });
            Check(new PokerSeat { used = true, bot = false, netId = 77, name = "Bot Bo", look = 3, stack = 1200, bet = 40, total = 90,
                inHand = true, folded = false, allIn = true, leaving = false, action = "Raise 40", shown = new byte[] { 0, 51 } });
            Check(new RouletteBet { netId = 9, kind = 2, number = 17, amount = 150 });
            Check(new WeedStack { strainId = "Blue Dream", grams = 3.5f });
            Check(new RollStart { strainA = "Blue Dream", strainB = "Hattie's Heirloom", style = 2, grinder = "grinder_tin", tray = "tray_marble",
                paper = new Color(0.9f, 0.8f, 0.7f, 1f), hasMat = true, mat = new Color(0.1f, 0.2f, 0.3f, 0.4f),
                skin = new Color(0.6f, 0.5f, 0.4f, 1f), sleeve = new Color(0.2f, 0.3f, 0.9f, 0.5f) });
            Check(new RollState { step = 3, phase = 1, style = 2, held = true, cursor = new Vector2(0.01f, -0.02f), lidAngle = 720f,
                ground = 1f, card = 0.5f, crutch = new Vector3(0.1f, 0.2f, 0.3f), crutchPlaced = true, carrying = false, pourLeft = 0.25f,
                pouring = true, bins = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, spill = 0.05f, rolled = 0.6f, pack = 0.9f,
                lickT = 0.3f, wet = 0xA5F0, twist = 0.4f, twistAngle = 180f, grade = 2, score = 77 });
            // payload is a 2-byte window at offset 1, bytes 8 and 7, and must come back as just
            // those two bytes.
            Check(new SpawnMessage { netId = 123456, spawnFlags = SpawnFlags.isOwner | SpawnFlags.isLocalPlayer, sceneId = 0x1234_5678_9ABCUL,
                assetId = 42, position = new Vector3(1f, -2f, 3.5f), rotation = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f),
                scale = new Vector3(1f, 2f, 3f), payload = new ArraySegment<byte>(new byte[] { 9, 8, 7, 6 }, 1, 2) });
        }
    }
}

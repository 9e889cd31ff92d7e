// Stand-in for Mirror's NetworkWriter/NetworkReader, their pools and Writer<T>/Reader<T>: real little-endian bytes.
using System;
using System.Collections.Generic;
using System.IO;

namespace Mirror
{
    public class NetworkWriter
    {
        byte[] buffer = new byte[1500];
        public int Position;

        public void Reset() => Position = 0;

        internal Span<byte> Take(int count)
        {
            if (Position + count > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + count));
            var span = buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public void WriteBytes(byte[] array, int offset, int count) => array.AsSpan(offset, count).CopyTo(Take(count));
        public byte[] ToArray() => buffer.AsSpan(0, Position).ToArray();
    }

    public class NetworkReader
    {
        ArraySegment<byte> buffer;
        public int Position;

        public int Remaining => buffer.Count - Position;
        public void SetBuffer(ArraySegment<byte> segment) { buffer = segment; Position = 0; }

        internal ArraySegment<byte> TakeSegment(int count)
        {
            if (count < 0 || count > Remaining)
                throw new EndOfStreamException($"NetworkReader: {count} bytes wanted, {Remaining} left");
            var segment = buffer.Slice(Position, count);
            Position += count;
            return segment;
        }

        internal ReadOnlySpan<byte> Take(int count) => TakeSegment(count).AsSpan();
    }

    public sealed class NetworkWriterPooled : NetworkWriter, IDisposable
    {
        public void Dispose() => NetworkWriterPool.Return(this);
    }

    public sealed class NetworkReaderPooled : NetworkReader, IDisposable
    {
        public void Dispose() => NetworkReaderPool.Return(this);
    }

    public static class NetworkWriterPool
    {
        static readonly Stack<NetworkWriterPooled> pool = new Stack<NetworkWriterPooled>();

        public static NetworkWriterPooled Get()
        {
            var writer = pool.Count > 0 ? pool.Pop() : new NetworkWriterPooled();
            writer.Reset();
            return writer;
        }

        public static void Return(NetworkWriterPooled writer) => pool.Push(writer);
    }

    public static class NetworkReaderPool
    {
        static readonly Stack<NetworkReaderPooled> pool = new Stack<NetworkReaderPooled>();

        public static NetworkReaderPooled Get(byte[] bytes)
        {
            var reader = pool.Count > 0 ? pool.Pop() : new NetworkReaderPooled();
            reader.SetBuffer(new ArraySegment<byte>(bytes));
            return reader;
        }

        public static void Return(NetworkReaderPooled reader) => pool.Push(reader);
    }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }
}

// Stand-in for Netcode's serialization: FastBufferWriter/FastBufferReader over a byte buffer
// (unmanaged values, fixed strings, INetworkSerializable), BufferSerializer and the delivery modes.
// Writing past the writer's capacity throws, as in Netcode.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        void SerializeValue<T>(ref T value) where T : unmanaged;
    }

    public sealed class BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter _implementation;

        internal BufferSerializer(TReaderWriter implementation)
        {
            _implementation = implementation;
        }

        /// <summary>
        /// Only unmanaged values pass through here. Netcode's BufferSerializer also has overloads
        /// for strings, arrays and nested INetworkSerializable values, which this stub cannot
        /// serialize.
        /// </summary>
        public void SerializeValue<T>(ref T value) where T : unmanaged => _implementation.SerializeValue(ref value);
    }

    public sealed class BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter _writer;

        internal BufferSerializerWriter(FastBufferWriter writer)
        {
            _writer = writer;
        }

        public void SerializeValue<T>(ref T value) where T : unmanaged => _writer.WriteValueSafe(value);
    }

    public sealed class BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader _reader;

        internal BufferSerializerReader(FastBufferReader reader)
        {
            _reader = reader;
        }

        public void SerializeValue<T>(ref T value) where T : unmanaged => _reader.ReadValueSafe(out value);
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new byte[Math.Max(size, maxSize)];
        }

        public int Length { get; private set; }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (Length + size > _buffer.Length)
            {
                throw new OverflowException($"Writing past the end of the buffer ({Length + size} > {_buffer.Length} bytes).");
            }

            MemoryMarshal.Write(_buffer.AsSpan(Length), in value);
            Length += size;
        }

        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }

        public byte[] ToArray() => _buffer.AsSpan(0, Length).ToArray();

        /// <summary>
        /// The body is empty because the buffer is a managed array. In Netcode, Dispose frees the
        /// writer's native memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            _buffer = buffer;
        }

        public int Position { get; private set; }
        public int Length => _buffer.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (Position + size > _buffer.Length)
            {
                throw new OverflowException($"Reading past the end of the buffer ({Position + size} > {_buffer.Length} bytes).");
            }

            value = MemoryMarshal.Read<T>(_buffer.AsSpan(Position));
            Position += size;
        }

        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }

        public void Dispose()
        {
        }
    }
}

// Stand-in for Unity.Collections: the Allocator labels and the fixed-size UTF-8 strings, which are
// unmanaged values of exactly 128 and 512 bytes (2-byte length, then the bytes).
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }

    [InlineArray(126)]
    internal struct Bytes126
    {
        private byte _first;
    }

    [InlineArray(510)]
    internal struct Bytes510
    {
        private byte _first;
    }

    public struct FixedString128Bytes
    {
        private ushort _length;
        private Bytes126 _bytes;

        public FixedString128Bytes(string source)
        {
            _bytes = default;
            // This stub keeps up to 126 bytes. Unity's FixedString128Bytes holds at most 125,
            // leaving one byte for a terminating zero.
            _length = (ushort)FixedUtf8.Write(source, _bytes);
        }

        public override string ToString() => FixedUtf8.Read(_bytes, _length);
    }

    public struct FixedString512Bytes
    {
        private ushort _length;
        private Bytes510 _bytes;

        public FixedString512Bytes(string source)
        {
            _bytes = default;
            _length = (ushort)FixedUtf8.Write(source, _bytes);
        }

        public override string ToString() => FixedUtf8.Read(_bytes, _length);
    }

    internal static class FixedUtf8
    {
        /// <summary>Writes as many whole characters as fit, as Unity's fixed strings truncate.</summary>
        internal static int Write(string source, Span<byte> target)
        {
            byte[] encoded = Encoding.UTF8.GetBytes(source ?? string.Empty);
            int length = Math.Min(encoded.Length, target.Length);
            while (length > 0 && length < encoded.Length && (encoded[length] & 0xC0) == 0x80)
            {
                length--;
            }

            encoded.AsSpan(0, length).CopyTo(target);
            return length;
        }

        internal static string Read(ReadOnlySpan<byte> source, int length) => Encoding.UTF8.GetString(source.Slice(0, length));
    }
}

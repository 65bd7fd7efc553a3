// Stand-in for Netcode's transport: framed messages over TCP on 127.0.0.1. Each connection has a
// reader thread that queues what arrives for the main thread; writes are made on the main thread.
// Also the value codec used for RPC arguments, variable values and spawn data.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    internal enum MessageType : byte
    {
        Welcome = 1,
        Named,
        Spawn,
        Despawn,
        Variable,
        Rpc,
        Transform,
        Ownership
    }

    internal sealed class Connection
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();

        public Connection(TcpClient client, ulong clientId)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            ClientId = clientId;
        }

        public ulong ClientId { get; set; }

        public void Send(byte[] payload)
        {
            lock (_writeLock)
            {
                try
                {
                    _stream.Write(BitConverter.GetBytes(payload.Length));
                    _stream.Write(payload);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // A lost connection is reported by its reader.
                }
            }
        }

        /// <summary>Reads one frame; null when the connection has closed.</summary>
        public byte[] Read()
        {
            byte[] header = ReadExactly(4);
            return header == null ? null : ReadExactly(BitConverter.ToInt32(header, 0));
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            try
            {
                while (read < count)
                {
                    int n = _stream.Read(buffer, read, count - read);
                    if (n == 0)
                    {
                        return null;
                    }

                    read += n;
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                return null;
            }

            return buffer;
        }

        /// <summary>Queues every frame that arrives, then the loss of the connection.</summary>
        public void StartReading(Action<Connection, byte[]> onFrame, Action<Connection> onClosed)
        {
            new Thread(() =>
            {
                byte[] frame;
                while ((frame = Read()) != null)
                {
                    onFrame(this, frame);
                }

                onClosed(this);
            }) { IsBackground = true, Name = "Netcode connection " + ClientId }.Start();
        }

        public void Close() => _client.Close();
    }

    internal static class Codec
    {
        public static byte[] Build(MessageType type, Action<BinaryWriter> body)
        {
            using MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write((byte)type);
                body(writer);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// This stub sends every enum as a four-byte int and throws NotSupportedException for any
        /// type not listed. Netcode serializes an enum by its underlying type and also accepts
        /// INetworkSerializable and other unmanaged types.
        /// </summary>
        public static void Write(BinaryWriter w, object value)
        {
            switch (value)
            {
                case Enum e:
                    w.Write(Convert.ToInt32(e));
                    break;
                case int i:
                    w.Write(i);
                    break;
                case uint u:
                    w.Write(u);
                    break;
                case ulong ul:
                    w.Write(ul);
                    break;
                case float f:
                    w.Write(f);
                    break;
                case double d:
                    w.Write(d);
                    break;
                case bool b:
                    w.Write(b);
                    break;
                case string s:
                    w.Write(s);
                    break;
                case Vector3 v:
                    w.Write(v.x);
                    w.Write(v.y);
                    w.Write(v.z);
                    break;
                case Quaternion q:
                    w.Write(q.x);
                    w.Write(q.y);
                    w.Write(q.z);
                    w.Write(q.w);
                    break;
                case NetworkObjectReference r:
                    w.Write(r.NetworkObjectId);
                    break;
                default:
                    throw new NotSupportedException($"Cannot send a {value?.GetType().Name ?? "null"}.");
            }
        }

        public static object Read(BinaryReader r, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.ToObject(type, r.ReadInt32());
            }

            if (type == typeof(int)) return r.ReadInt32();
            if (type == typeof(uint)) return r.ReadUInt32();
            if (type == typeof(ulong)) return r.ReadUInt64();
            if (type == typeof(float)) return r.ReadSingle();
            if (type == typeof(double)) return r.ReadDouble();
            if (type == typeof(bool)) return r.ReadBoolean();
            if (type == typeof(string)) return r.ReadString();
            if (type == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(Quaternion)) return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(NetworkObjectReference)) return new NetworkObjectReference { NetworkObjectId = r.ReadUInt64() };
            throw new NotSupportedException($"Cannot receive a {type.Name}.");
        }
    }
}

// Stand-in for FishNet's readers and writers: little-endian values in a byte buffer (strings as a length and UTF-8; rotations as four floats).
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppFishNet.Serializing
{
    public enum AutoPackType : byte { Unpacked, PackedLess, Packed }

    public class Reader : Il2CppSystem.Object
    {
        private readonly byte[] _buffer;
        public Reader(byte[] buffer) => _buffer = buffer ?? Array.Empty<byte>();
        public int Position { get; set; }
        public int Length => _buffer.Length;
        public int Remaining => _buffer.Length - Position;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || Position + count > _buffer.Length) throw new IndexOutOfRangeException($"Read of {count} bytes at {Position} exceeds {_buffer.Length}");
            var span = new ReadOnlySpan<byte>(_buffer, Position, count);
            Position += count;
            return span;
        }

        public bool ReadBoolean() => Take(1)[0] != 0;
        public int ReadInt32() => BitConverter.ToInt32(Take(4));
        public float ReadSingle() => BitConverter.ToSingle(Take(4));
        public string ReadString() { int length = ReadInt32(); return length < 0 ? null : Encoding.UTF8.GetString(Take(length)); }
        public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
        /// <summary>
        /// The pack type is ignored and a rotation is always read as four full floats, where
        /// FishNet reads a packed quaternion in fewer bytes unless Unpacked is given.
        /// </summary>
        public Quaternion ReadQuaternion(AutoPackType autoPackType = AutoPackType.Packed) => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        // An object travels as its object id (-1 for none) and is found among the server's spawned objects.
        public NetworkObject ReadNetworkObject()
        {
            int id = ReadInt32();
            return id >= 0 && InstanceFinder.ServerManager?.Objects.Spawned.TryGetValue(id, out var found) == true ? found : null;
        }
    }

    public class PooledReader : Reader
    {
        public PooledReader(byte[] buffer) : base(buffer) { }
    }

    public class Writer : Il2CppSystem.Object
    {
        private readonly List<byte> _buffer = new();
        public int Length => _buffer.Count;
        public byte[] GetBuffer() => _buffer.ToArray();
        public void WriteBoolean(bool value) => _buffer.Add(value ? (byte)1 : (byte)0);
        public void WriteInt32(int value) => _buffer.AddRange(BitConverter.GetBytes(value));
        public void WriteSingle(float value) => _buffer.AddRange(BitConverter.GetBytes(value));
        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(-1); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            _buffer.AddRange(bytes);
        }
        public void WriteVector3(Vector3 value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); }
        public void WriteNetworkObject(NetworkObject value) => WriteInt32(value != null && value.IsSpawned ? value.ObjectId : -1);
        /// <summary>
        /// This also writes four floats whatever the pack type, so it pairs only with the stub
        /// reader above.
        /// </summary>
        public void WriteQuaternion(Quaternion value, AutoPackType autoPackType = AutoPackType.Packed) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); WriteSingle(value.w); }
    }

    public class PooledWriter : Writer { }
}

namespace Il2CppFishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
}

// Stands in for the game's packet serialization (MegaCrit.Sts2.Core.Multiplayer.Serialization): a bit-packed writer/reader.
using System.Text;

namespace MegaCrit.Sts2.Core.Multiplayer.Serialization
{
    /// <summary>Something that writes itself into a packet and reads itself back in the same order.</summary>
    public interface IPacketSerializable
    {
        void Serialize(PacketWriter writer);
        void Deserialize(PacketReader reader);
    }

    /// <summary>Writes values bit by bit (least significant bit first) into a growing buffer.</summary>
    public class PacketWriter
    {
        private int _bitPosition;

        /// <summary>The bytes written so far; the array may be longer than the data (see BytePosition).</summary>
        public byte[] Buffer { get; private set; } = new byte[256];

        /// <summary>The number of bytes holding data.</summary>
        public int BytePosition => (_bitPosition + 7) / 8;

        public void Reset()
        {
            Array.Clear(Buffer);
            _bitPosition = 0;
        }

        private void WriteBits(ulong value, int bits)
        {
            if (bits < 0 || bits > 64) throw new ArgumentOutOfRangeException(nameof(bits));
            int needed = (_bitPosition + bits + 7) / 8;
            if (needed > Buffer.Length)
            {
                var bigger = new byte[Math.Max(needed, Buffer.Length * 2)];
                Array.Copy(Buffer, bigger, Buffer.Length);
                Buffer = bigger;
            }
            for (int i = 0; i < bits; i++, _bitPosition++)
                if (((value >> i) & 1) != 0)
                    Buffer[_bitPosition >> 3] |= (byte)(1 << (_bitPosition & 7));
        }

        private static ulong Fit(long value, int bits, string what)
        {
            if (bits < 64)
            {
                long min = -(1L << (bits - 1)), max = (1L << bits) - 1;
                if (value < min || value > max)
                    throw new OverflowException($"{what} {value} doesn't fit in {bits} bits");
            }
            return (ulong)value;
        }

        public void WriteBool(bool value) => WriteBits(value ? 1UL : 0UL, 1);
        public void WriteByte(byte value, int bits = 8) => WriteBits(Fit(value, bits, "byte"), bits);
        public void WriteInt(int value, int bits = 32) => WriteBits(Fit(value, bits, "int"), bits);
        public void WriteUInt(uint value, int bits = 32) => WriteBits(Fit(value, bits, "uint"), bits);
        public void WriteLong(long value, int bits = 64) => WriteBits(Fit(value, bits, "long"), bits);
        public void WriteULong(ulong value, int bits = 64) => WriteBits(value, bits);

        public void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteInt(bytes.Length);
            foreach (byte b in bytes) WriteBits(b, 8);
        }

        public void Write<T>(T value) where T : IPacketSerializable
        {
            if (value == null) throw new ArgumentNullException(nameof(value), $"a null {typeof(T).Name} can't be written");
            value.Serialize(this);
        }

        /// <summary>The count in <paramref name="countBits"/> bits, then each item.</summary>
        public void WriteList<T>(IReadOnlyList<T> items, int countBits = 32) where T : IPacketSerializable
        {
            WriteInt(items.Count, countBits);
            foreach (T item in items) Write(item);
        }

        public void WriteList<T>(List<T> items, int countBits = 32) where T : IPacketSerializable =>
            WriteList((IReadOnlyList<T>)items, countBits);

        public void WriteUIntList(IReadOnlyList<uint> items, int countBits = 32)
        {
            WriteInt(items.Count, countBits);
            foreach (uint item in items) WriteUInt(item);
        }
    }

    /// <summary>Reads back what a <see cref="PacketWriter"/> wrote, in the same order and widths.</summary>
    public class PacketReader
    {
        private byte[] _buffer = Array.Empty<byte>();
        private int _bitPosition;

        public int BytePosition => (_bitPosition + 7) / 8;

        public void Reset(byte[] buffer)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _bitPosition = 0;
        }

        private ulong ReadBits(int bits)
        {
            if (_bitPosition + bits > _buffer.Length * 8)
                throw new EndOfStreamException($"the packet ends before {bits} more bits at bit {_bitPosition}");
            ulong value = 0;
            for (int i = 0; i < bits; i++, _bitPosition++)
                if ((_buffer[_bitPosition >> 3] & (1 << (_bitPosition & 7))) != 0)
                    value |= 1UL << i;
            return value;
        }

        private static long Signed(ulong raw, int bits) =>
            bits >= 64 || (raw & (1UL << (bits - 1))) == 0 ? (long)raw : (long)raw - (1L << bits);

        public bool ReadBool() => ReadBits(1) != 0;
        public byte ReadByte(int bits = 8) => (byte)ReadBits(bits);
        // An int written in fewer than 32 bits comes back with its sign; one that filled them is taken whole.
        public int ReadInt(int bits = 32) => bits >= 32 ? (int)(uint)ReadBits(bits) : (int)Signed(ReadBits(bits), bits);
        public uint ReadUInt(int bits = 32) => (uint)ReadBits(bits);
        public long ReadLong(int bits = 64) => bits >= 64 ? (long)ReadBits(64) : Signed(ReadBits(bits), bits);
        public ulong ReadULong(int bits = 64) => ReadBits(bits);

        public string ReadString()
        {
            int length = ReadInt();
            if (length < 0 || length > _buffer.Length) throw new InvalidDataException($"bad string length {length}");
            var bytes = new byte[length];
            for (int i = 0; i < length; i++) bytes[i] = (byte)ReadBits(8);
            return Encoding.UTF8.GetString(bytes);
        }

        public T Read<T>() where T : IPacketSerializable, new()
        {
            T value = new();
            value.Deserialize(this);
            return value;
        }

        public List<T> ReadList<T>(int countBits = 32) where T : IPacketSerializable, new()
        {
            int count = ReadInt(countBits);
            if (count < 0) throw new InvalidDataException($"bad list length {count}");
            var list = new List<T>(Math.Min(count, 4096));
            for (int i = 0; i < count; i++) list.Add(Read<T>());
            return list;
        }

        public List<uint> ReadUIntList(int countBits = 32)
        {
            int count = ReadInt(countBits);
            if (count < 0) throw new InvalidDataException($"bad list length {count}");
            var list = new List<uint>();
            for (int i = 0; i < count; i++) list.Add(ReadUInt());
            return list;
        }
    }

    /// <summary>A hash of the content ids the game knows, so recordings from other content can be told apart.</summary>
    public static class ModelIdSerializationCache
    {
        private static uint? _hash;

        /// <summary>FNV-1a over the sorted model ids registered through <see cref="SetIds"/> (or a fixed seed when none).</summary>
        public static uint Hash => _hash ??= Compute(Array.Empty<string>());

        /// <summary>Called by the game when its content is registered.</summary>
        public static void SetIds(IEnumerable<string> ids) => _hash = Compute(ids);

        private static uint Compute(IEnumerable<string> ids)
        {
            uint hash = 2166136261;
            foreach (string id in ids.OrderBy(i => i, StringComparer.Ordinal).Prepend("sts2-standin-content-v1"))
                foreach (byte b in Encoding.UTF8.GetBytes(id + "\n"))
                    hash = (hash ^ b) * 16777619;
            return hash;
        }
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer.Serialization.Polymorphic
{
    /// <summary>Picks the concrete type of a serialized object from a small tag.</summary>
    public static class PolymorphicTypes
    {
        public static void Write<T>(Serialization.PacketWriter writer, T value, IReadOnlyList<Type> types) where T : Serialization.IPacketSerializable
        {
            int tag = types.ToList().IndexOf(value!.GetType());
            if (tag < 0) throw new InvalidOperationException($"{value.GetType().Name} has no tag");
            writer.WriteInt(tag, 8);
            writer.Write(value);
        }

        public static T Read<T>(Serialization.PacketReader reader, IReadOnlyList<Type> types) where T : Serialization.IPacketSerializable
        {
            int tag = reader.ReadInt(8);
            if (tag < 0 || tag >= types.Count) throw new InvalidDataException($"unknown tag {tag}");
            var value = (T)Activator.CreateInstance(types[tag])!;
            value.Deserialize(reader);
            return value;
        }
    }
}

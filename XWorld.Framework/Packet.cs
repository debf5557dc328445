/*
 * Serializes values into a growable byte buffer and reads them back from a byte array. There are
 * no type tags, so the reader must make the same sequence of calls the writer made. Multi-byte
 * numbers go low byte first, floats as their raw 32 bits, and byte arrays and strings as a varuint
 * length followed by the bytes. The reader throws FormatException instead of reading past the end.
 */
using System;
using System.Text;

namespace XWorld.Framework
{
    /// <summary>Writes little-endian numbers, varuints (7 bits a byte, low first) and
    /// length-prefixed bytes and strings.</summary>
    public sealed class PacketWriter
    {
        byte[] _buffer;
        int _length;

        public PacketWriter(int capacity)
        {
            // The floor of 16 keeps the buffer non-empty, so doubling it in WriteByte always adds
            // room; doubling a zero-length buffer would leave it at zero.
            _buffer = new byte[Math.Max(capacity, 16)];
        }

        public void WriteByte(byte value)
        {
            if (_length == _buffer.Length) Array.Resize(ref _buffer, _buffer.Length * 2);
            _buffer[_length++] = value;
        }

        public void WriteUShort(ushort value)
        {
            WriteByte((byte)value);
            WriteByte((byte)(value >> 8));
        }

        public void WriteUInt(uint value)
        {
            // Low byte first, so 0x12345678 becomes 78 56 34 12.
            for (int shift = 0; shift < 32; shift += 8) WriteByte((byte)(value >> shift));
        }

        public void WriteInt(int value) => WriteUInt((uint)value);

        /// <summary>
        /// The float's bit pattern is written unchanged, so NaN and negative zero round-trip
        /// exactly.
        /// </summary>
        public void WriteFloat(float value) => WriteInt(BitConverter.SingleToInt32Bits(value));

        public void WriteVarUInt(uint value)
        {
            // Each byte holds 7 bits, and the high bit marks that more bytes follow. For 300: 0xAC
            // (0x2C with the flag), then 0x02.
            while (value >= 0x80)
            {
                WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            WriteByte((byte)value);
        }

        public void WriteBytes(byte[] value)
        {
            // Null is written as length 0, so it reads back as an empty array rather than null.
            value = value ?? Array.Empty<byte>();
            WriteVarUInt((uint)value.Length);
            foreach (byte b in value) WriteByte(b);
        }

        public void WriteString(string value) => WriteBytes(Encoding.UTF8.GetBytes(value ?? string.Empty));

        public byte[] ToArray()
        {
            // Only the written bytes are copied out, and the writer can keep writing after this.
            var result = new byte[_length];
            Buffer.BlockCopy(_buffer, 0, result, 0, _length);
            return result;
        }
    }

    /// <summary>Reads what PacketWriter writes; FormatException when the data runs out or a
    /// length is malformed.</summary>
    public sealed class PacketReader
    {
        readonly byte[] _data;
        int _pos;

        public PacketReader(byte[] data)
        {
            _data = data ?? Array.Empty<byte>();
        }

        public int Remaining => _data.Length - _pos;

        public byte ReadByte()
        {
            if (_pos >= _data.Length) throw new FormatException("packet too short");
            return _data[_pos++];
        }

        /// <summary>
        /// C# evaluates operands left to right, so the first byte read becomes the low byte.
        /// </summary>
        public ushort ReadUShort() => (ushort)(ReadByte() | ReadByte() << 8);

        public uint ReadUInt()
        {
            uint value = 0;
            for (int shift = 0; shift < 32; shift += 8) value |= (uint)ReadByte() << shift;
            return value;
        }

        public int ReadInt() => (int)ReadUInt();

        public float ReadFloat() => BitConverter.Int32BitsToSingle(ReadInt());

        public uint ReadVarUInt()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadByte();
                // At shift 28 only 4 bits still fit in a uint. A fifth byte with any of its top
                // four bits set, including the continuation flag, throws, so a varuint is at most
                // 5 bytes: FF FF FF FF 0F is uint.MaxValue.
                if (shift == 28 && (b & 0xF0) != 0) throw new FormatException("varuint overflow");
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
        }

        public byte[] ReadBytes()
        {
            uint length = ReadVarUInt();
            // The length is checked against what is left before anything is allocated, so a huge
            // claimed length throws instead of allocating.
            if (length > Remaining) throw new FormatException("length " + length + " past the end");
            var result = new byte[length];
            // The int cast cannot overflow here because length is no more than Remaining.
            Buffer.BlockCopy(_data, _pos, result, 0, (int)length);
            _pos += (int)length;
            return result;
        }

        public string ReadString() => Encoding.UTF8.GetString(ReadBytes());
    }
}

/*
 * Encodes values in MsgPack format into one fixed buffer, which callers fill field by field and
 * then send as Buffer up to Length. Every public write checks the full encoded size with
 * EnsureCapacity before writing, so an oversized write throws without touching the buffer and
 * earlier bytes stay intact. Integers and headers take the shortest form that fits the value.
 * Reset only rewinds the position, so old bytes remain beyond Length.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DorriVio.Net
{
    /// <summary>
    /// Minimal MsgPack encoder: exactly the formats this project's packets use
    /// (maps, small int keys, arrays of floats, short strings, bools, ints up
    /// to 64-bit) - IEEE754 float32 only, no decimals, no extension types.
    /// Writes into one fixed 8192-byte buffer that Reset() rewinds for reuse.
    /// </summary>
    public sealed class MsgPackWriter
    {
        public const int Capacity = 8192;

        private readonly byte[] _buffer;
        private int _position;

        public MsgPackWriter()
        {
            _buffer = new byte[Capacity];
        }

        /// <summary>
        /// Exposes the whole backing array; only the first Length bytes are meaningful, and later
        /// writes after a Reset overwrite them in place.
        /// </summary>
        public byte[] Buffer { get { return _buffer; } }
        public int Length { get { return _position; } }

        public void Reset()
        {
            _position = 0;
        }

        public void WriteNil()
        {
            EnsureCapacity(1);
            _buffer[_position++] = 0xC0;
        }

        public void WriteBool(bool value)
        {
            EnsureCapacity(1);
            _buffer[_position++] = value ? (byte)0xC3 : (byte)0xC2;
        }

        public void WriteInt(long value)
        {
            // Non-negative values share the unsigned encoder, so WriteInt(5) and WriteUInt32(5)
            // both give the single byte 0x05.
            if (value >= 0)
            {
                WriteUnsigned((ulong)value);
                return;
            }
            // Negatives take the shortest signed form: -1 becomes 0xFF, -100 becomes D0 9C, -1000
            // becomes D1 FC 18; the casts keep the low two's-complement bytes.
            if (value >= -32L)
            {
                EnsureCapacity(1);
                _buffer[_position++] = (byte)value;
                return;
            }
            if (value >= -128L)
            {
                EnsureCapacity(2);
                _buffer[_position++] = 0xD0;
                _buffer[_position++] = (byte)value;
                return;
            }
            if (value >= -32768L)
            {
                EnsureCapacity(3);
                _buffer[_position++] = 0xD1;
                WriteBigEndian16((ushort)value);
                return;
            }
            if (value >= -2147483648L)
            {
                EnsureCapacity(5);
                _buffer[_position++] = 0xD2;
                WriteBigEndian32((uint)value);
                return;
            }
            EnsureCapacity(9);
            _buffer[_position++] = 0xD3;
            WriteBigEndian64((ulong)value);
        }

        public void WriteUInt32(uint value)
        {
            WriteUnsigned(value);
        }

        private void WriteUnsigned(ulong value)
        {
            // Shortest unsigned form: 127 stays one byte, 200 becomes CC C8 and 300 becomes CD 01
            // 2C.
            if (value <= 0x7FUL)
            {
                EnsureCapacity(1);
                _buffer[_position++] = (byte)value;
                return;
            }
            if (value <= 0xFFUL)
            {
                EnsureCapacity(2);
                _buffer[_position++] = 0xCC;
                _buffer[_position++] = (byte)value;
                return;
            }
            if (value <= 0xFFFFUL)
            {
                EnsureCapacity(3);
                _buffer[_position++] = 0xCD;
                WriteBigEndian16((ushort)value);
                return;
            }
            if (value <= 0xFFFFFFFFUL)
            {
                EnsureCapacity(5);
                _buffer[_position++] = 0xCE;
                WriteBigEndian32((uint)value);
                return;
            }
            EnsureCapacity(9);
            _buffer[_position++] = 0xD3;
            WriteBigEndian64(value);
        }

        /// <summary>
        /// Standard float32 (0xCA + 4 big-endian bytes of the IEEE754 bit
        /// pattern).
        /// </summary>
        public void WriteFloat32(float value)
        {
            EnsureCapacity(5);
            _buffer[_position++] = 0xCA;
            // Overlaying the float and a uint yields the raw IEEE754 bits without allocating; the
            // shifts then write them most significant byte first on any machine, e.g. 1.0f gives
            // CA 3F 80 00 00.
            FloatBits bits = default(FloatBits);
            bits.AsFloat = value;
            uint b = bits.AsUInt32;
            _buffer[_position++] = (byte)(b >> 24);
            _buffer[_position++] = (byte)(b >> 16);
            _buffer[_position++] = (byte)(b >> 8);
            _buffer[_position++] = (byte)b;
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteNil();
                return;
            }
            // Lengths count UTF-8 bytes, not chars, e.g. "é" is one char but two bytes, so its
            // header is 0xA2.
            int byteCount = Encoding.UTF8.GetByteCount(value);
            if (byteCount <= 31)
            {
                EnsureCapacity(1 + byteCount);
                _buffer[_position++] = (byte)(0xA0 | byteCount);
            }
            else if (byteCount <= 255)
            {
                EnsureCapacity(2 + byteCount);
                _buffer[_position++] = 0xD9;
                _buffer[_position++] = (byte)byteCount;
            }
            else if (byteCount <= 65535)
            {
                EnsureCapacity(3 + byteCount);
                _buffer[_position++] = 0xDA;
                WriteBigEndian16((ushort)byteCount);
            }
            else
            {
                // Longer strings throw before anything is written; there is no 32-bit string form.
                throw new InvalidOperationException("string too long for MsgPackWriter (" + byteCount + " bytes)");
            }
            // Capacity was already checked for header plus payload, so encoding straight into the
            // buffer cannot run past its end.
            Encoding.UTF8.GetBytes(value, 0, value.Length, _buffer, _position);
            _position += byteCount;
        }

        public void WriteMapHeader(int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException("count");
            // Up to 15 entries fit the one-byte fixmap header; above that a 16-bit count follows
            // 0xDE, and there is no 32-bit form.
            if (count <= 15)
            {
                EnsureCapacity(1);
                _buffer[_position++] = (byte)(0x80 | count);
            }
            else if (count <= 65535)
            {
                EnsureCapacity(3);
                _buffer[_position++] = 0xDE;
                WriteBigEndian16((ushort)count);
            }
            else
            {
                throw new InvalidOperationException("map too large for MsgPackWriter (" + count + " entries)");
            }
        }

        public void WriteArrayHeader(int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException("count");
            // Same tiers as maps, e.g. an 80-element array is DC 00 50.
            if (count <= 15)
            {
                EnsureCapacity(1);
                _buffer[_position++] = (byte)(0x90 | count);
            }
            else if (count <= 65535)
            {
                EnsureCapacity(3);
                _buffer[_position++] = 0xDC;
                WriteBigEndian16((ushort)count);
            }
            else
            {
                throw new InvalidOperationException("array too large for MsgPackWriter (" + count + " elements)");
            }
        }

        /// <summary>
        /// These helpers do no capacity check; each caller reserves room for the whole encoding
        /// first.
        /// </summary>
        private void WriteBigEndian16(ushort value)
        {
            _buffer[_position++] = (byte)(value >> 8);
            _buffer[_position++] = (byte)value;
        }

        private void WriteBigEndian32(uint value)
        {
            _buffer[_position++] = (byte)(value >> 24);
            _buffer[_position++] = (byte)(value >> 16);
            _buffer[_position++] = (byte)(value >> 8);
            _buffer[_position++] = (byte)value;
        }

        private void WriteBigEndian64(ulong value)
        {
            _buffer[_position++] = (byte)(value >> 56);
            _buffer[_position++] = (byte)(value >> 48);
            _buffer[_position++] = (byte)(value >> 40);
            _buffer[_position++] = (byte)(value >> 32);
            _buffer[_position++] = (byte)(value >> 24);
            _buffer[_position++] = (byte)(value >> 16);
            _buffer[_position++] = (byte)(value >> 8);
            _buffer[_position++] = (byte)value;
        }

        private void EnsureCapacity(int additional)
        {
            // Throwing keeps every write within Capacity, and the message gives the required size
            // against the limit.
            if (_position + additional > Capacity)
            {
                throw new InvalidOperationException("MsgPackWriter capacity exceeded: " + (_position + additional) + " > " + Capacity + " bytes");
            }
        }

        /// <summary>
        /// Explicit layout puts both fields at offset 0, so they share the same four bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] public float AsFloat;
            [FieldOffset(0)] public uint AsUInt32;
        }
    }
}

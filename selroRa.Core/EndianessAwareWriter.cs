using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace selroRa.Core
{
    /// <summary>
    /// Writes integers in the given byte order, plus the string forms of the code signature
    /// format.
    /// </summary>
    public class EndianessAwareWriter : BinaryWriter
    {
        private readonly Endianess endianess;

        public EndianessAwareWriter(Stream stream, Endianess endianess, bool leaveOpen = false)
            : base(stream, Encoding.ASCII, leaveOpen)
        {
            this.endianess = endianess;
        }

        private bool Reverse
        {
            get { return endianess == Endianess.BigEndian; }
        }

        public void WriteUInt32(uint value)
        {
            Write(Reverse ? BinaryPrimitives.ReverseEndianness(value) : value);
        }

        public void WriteInt32(int value)
        {
            Write(Reverse ? BinaryPrimitives.ReverseEndianness(value) : value);
        }

        public void WriteInt64(long value)
        {
            Write(Reverse ? BinaryPrimitives.ReverseEndianness(value) : value);
        }

        public void WriteByte(byte value)
        {
            Write(value);
        }

        public void WriteBytes(byte[] bytes)
        {
            Write(bytes);
        }

        /// <summary>
        /// ASCII bytes and one terminating NUL.
        /// </summary>
        public void WriteString(string value)
        {
            Write(Encoding.ASCII.GetBytes(value));
            Write((byte)0);
        }

        public void WriteStringAligned(string value)
        {
            WriteBytesAligned(Encoding.ASCII.GetBytes(value));
        }

        /// <summary>
        /// A 4 byte length, the bytes, then zeros up to a multiple of 4 bytes.
        /// </summary>
        public void WriteBytesAligned(byte[] bytes)
        {
            WriteInt32(bytes.Length);
            Write(bytes);
            Write(new byte[(4 - bytes.Length % 4) % 4]);
        }

        /// <summary>
        /// Writes at the given position, then returns to where writing stood.
        /// </summary>
        public void JumpToWriteAndGetBack(long position, Action write)
        {
            var current = BaseStream.Position;
            BaseStream.Position = position;
            write();
            BaseStream.Position = current;
        }
    }
}

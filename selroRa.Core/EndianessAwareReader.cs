using System;
using System.Buffers.Binary;
using System.IO;

namespace selroRa.Core
{
    /// <summary>
    /// Reads 32 and 64 bit integers in the given byte order.
    /// </summary>
    public class EndianessAwareReader : BinaryReader
    {
        private readonly Endianess endianess;

        public EndianessAwareReader(Stream stream, Endianess endianess, bool leaveOpen = false)
            : base(stream, System.Text.Encoding.ASCII, leaveOpen)
        {
            this.endianess = endianess;
        }

        /// <summary>
        /// BinaryReader reads little-endian, so big-endian input is byte-swapped. Only the 32- and
        /// 64-bit reads are overridden.
        /// </summary>
        public override uint ReadUInt32()
        {
            var value = base.ReadUInt32();
            return endianess == Endianess.BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public override int ReadInt32()
        {
            var value = base.ReadInt32();
            return endianess == Endianess.BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }

        public override long ReadInt64()
        {
            var value = base.ReadInt64();
            return endianess == Endianess.BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value;
        }
    }
}

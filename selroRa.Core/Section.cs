using System;

namespace selroRa.Core
{
    public class Section
    {
        private readonly Segment segment;

        public string Name { get; private set; }
        public long Address { get; private set; }
        public long Size { get; private set; }
        public int AlignExponent { get; private set; }
        public long OffsetInSegment { get; private set; }

        public Section(string name, long address, long size, long offsetInSegment, int alignExponent, Segment segment)
        {
            Name = name;
            Address = address;
            Size = size;
            OffsetInSegment = offsetInSegment;
            AlignExponent = alignExponent;
            this.segment = segment;
        }

        public byte[] GetData()
        {
            var bytes = new byte[Size];
            Array.Copy(segment.GetData(), OffsetInSegment, bytes, 0, Size);
            return bytes;
        }
    }
}

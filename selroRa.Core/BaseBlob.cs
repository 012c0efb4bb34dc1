/*
 * Base for code-signature blobs. Each keeps its offset, length and raw bytes, and by default emits
 * those bytes unchanged and reports no full data.
 */
using System;

namespace selroRa.Core
{
    public abstract class BaseBlob
    {
        public virtual int IndexType { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        public byte[] OriginalBlobData { get; set; }
        public abstract CodeSignatureMagic Magic { get; }

        protected BaseBlob(int offset, int lenght, byte[] blobData)
        {
            Offset = offset;
            Length = lenght;
            // Null blob data is rejected, so EmitBlob never returns null.
            OriginalBlobData = blobData ?? throw new ArgumentNullException("blobData");
        }

        public virtual byte[] EmitBlob()
        {
            return OriginalBlobData;
        }

        public virtual byte[] GetFullData()
        {
            return new byte[0];
        }
    }
}

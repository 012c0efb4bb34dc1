/*
 * One superblob index entry: a sub-blob's slot type and byte offset.
 */
using System;

namespace selroRa.Core
{
    public class BlobIndexEntry
    {
        public Int32 Type { get; set; }

        public Int32 Offset { get; set; }
    }
}

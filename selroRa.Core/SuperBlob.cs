/*
 * Models a code-signature container blob: a header, an index of (type, offset) entries and the
 * sub-blobs those entries point to. ParseSubBlobs walks a BlobIndex that must already be filled,
 * reads the big-endian OriginalBlobData, builds a typed blob for each recognised magic and
 * recurses into nested requirements containers. EmitBlob runs the other way: it writes the header,
 * reserves the index, appends each sub-blob, then fills in the index entries and the total length.
 * ToString prints the same tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace selroRa.Core
{
    /// <summary>
    ///  SuperBlobs are blobs that contain multiple sub-blobs of other types,
    ///  along with a blob index for finding the sub-blobs.
    /// </summary>
    public abstract class SuperBlob : BaseBlob
    {
        /// <summary>
        /// Sub-blobs are kept in the order they were parsed. EmitBlob writes them in this order, so
        /// list order decides the emitted offsets.
        /// </summary>
        public IList<BaseBlob> SubBlobs { get; protected set; }

        /// <summary>
        /// Counts SubBlobs, not BlobIndex entries. An index entry whose magic is not recognised
        /// yields no sub-blob, so it is neither counted nor emitted.
        /// </summary>
        public int NumberOfSubBlobs
        {
            get
            {
                return SubBlobs.Count;
            }
        }

        /// <summary>
        /// Must be filled before ParseSubBlobs runs, because the parser reads only these entries
        /// and never scans the data for blobs on its own.
        /// </summary>
        public IList<BlobIndexEntry> BlobIndex { get; protected set; }

        protected SuperBlob(int offset, int length, byte[] blobData)
            : base(offset, length, blobData)
        {
            this.SubBlobs = new List<BaseBlob>();
            this.BlobIndex = new List<BlobIndexEntry>();
        }

        /// <summary>
        ///  Parses the sub blobs from the blob-index.
        /// </summary>
        protected void ParseSubBlobs()
        {
            // Index offsets are relative to the start of OriginalBlobData, because the reader's
            // stream begins at its first byte.
            using (var blobReader = new EndianessAwareReader(new MemoryStream(this.OriginalBlobData), Endianess.BigEndian))
            {
                long blobDataLength = blobReader.BaseStream.Length;
                foreach (var blobIndexEntry in this.BlobIndex)
                {
                    // Each entry needs room for the 8-byte magic-and-size header, so with 100
                    // bytes of data the largest accepted offset is 92.
                    if (blobIndexEntry.Offset < 0 || blobIndexEntry.Offset > blobDataLength - 8)
                    {
                        throw new InvalidDataException("Blob index entry offset is outside of the blob data.");
                    }

                    blobReader.BaseStream.Position = blobIndexEntry.Offset;
                    CodeSignatureMagic magic = (CodeSignatureMagic)blobReader.ReadUInt32();
                    int size = blobReader.ReadInt32();
                    // The declared size includes the 8-byte header, so it must be at least 8 and
                    // must end within the data; ReadBytes(size - 8) below then gets the full
                    // payload.
                    if (size < 8 || size > blobDataLength - blobIndexEntry.Offset)
                    {
                        throw new InvalidDataException("Blob size is outside of the blob data.");
                    }

                    BaseBlob currentBlob = null;
                    switch (magic)
                    {
                        // Plain blobs receive only the payload after the header, but keep the
                        // entry's offset and the full size.
                        case CodeSignatureMagic.CSMAGIC_BLOBWRAPPER:
                            byte[] blobWrapperData = blobReader.ReadBytes(size - 8);
                            currentBlob = new BlobWrapper(blobIndexEntry.Offset, size, blobWrapperData);
                            break;
                        case CodeSignatureMagic.CSMAGIC_ENTITLEMENT:
                            byte[] entitlementData = blobReader.ReadBytes(size - 8);
                            currentBlob = new EntitlementBlob(blobIndexEntry.Offset, size, entitlementData);
                            break;
                        case CodeSignatureMagic.CSMAGIC_ENTITLEMENTDER:
                            byte[] entitlementDERData = blobReader.ReadBytes(size - 8);
                            currentBlob = new EntitlementDERBlob(blobIndexEntry.Offset, size, entitlementDERData);
                            break;
                        case CodeSignatureMagic.CSMAGIC_REQUIREMENT:
                            byte[] requirementData = blobReader.ReadBytes(size - 8);
                            currentBlob = new RequirementBlob(blobIndexEntry.Offset, size, requirementData);
                            break;
                        // A nested container: the reader sits just past its magic and size, so the
                        // next word is its own entry count.
                        case CodeSignatureMagic.CSMAGIC_REQUIREMENTS:
                            long startOffsetOfCurrentBlob = blobReader.BaseStream.Position;
                            int numberOfSubBlobsForRequirements = blobReader.ReadInt32();
                            // The header plus the count take 12 bytes and each entry takes 8, so a
                            // blob of size 28 holds at most (28 - 12) / 8 = 2 entries; a negative
                            // count is rejected too.
                            if (numberOfSubBlobsForRequirements < 0 || numberOfSubBlobsForRequirements > (size - 12) / 8)
                            {
                                throw new InvalidDataException("Requirements blob count does not fit in the blob size.");
                            }

                            BlobIndexEntry[] blobIndexEntries = new BlobIndexEntry[numberOfSubBlobsForRequirements];
                            for (int blobIndex = 0; blobIndex < numberOfSubBlobsForRequirements; blobIndex++)
                            {
                                int requirementType = blobReader.ReadInt32();
                                int offset = blobReader.ReadInt32();
                                blobIndexEntries[blobIndex] = new BlobIndexEntry()
                                {
                                    Type = requirementType,
                                    Offset = offset
                                };
                            } //for blobIndex

                            // Sorting by offset makes the nested sub-blobs parse, and later emit,
                            // in data order rather than index order.
                            blobIndexEntries = blobIndexEntries.OrderBy(o => o.Offset).ToArray();
                            // Stepping back 8 bytes from the position after the header gives the
                            // nested blob's start. requirementsData therefore includes its header,
                            // and the nested offsets stay relative to that start.
                            byte[] requirementsData = this.OriginalBlobData
                                .Skip((int)(startOffsetOfCurrentBlob - 8))
                                .Take(size)
                                .ToArray();

                            var requirementsBlob = new RequirementsBlob(blobIndexEntry.Offset, size, requirementsData);
                            requirementsBlob.BlobIndex = blobIndexEntries;
                            currentBlob = requirementsBlob;
                            // Recursion: the nested blob checks its own entries against
                            // requirementsData, using the same bounds rules as here.
                            requirementsBlob.ParseSubBlobs();
                            break;
                        case CodeSignatureMagic.CSMAGIC_CODEDIRECTORY:
                            byte[] codeDirectorData = blobReader.ReadBytes(size - 8);
                            currentBlob = new CodeDirectory(blobIndexEntry.Offset, size, codeDirectorData);
                            break;
                    } //switch(magic)

                    // An unrecognised magic leaves currentBlob null and is skipped. A recognised
                    // one inherits the entry's type so EmitBlob can write it back.
                    if (currentBlob != null)
                    {
                        currentBlob.IndexType = blobIndexEntry.Type;
                        this.SubBlobs.Add(currentBlob);
                    }
                } //foreach (BlobIndexEntry blobIndexEntry in BlobIndex)
            } //using(EndianessAwareReader blobReader = ...)
        }

        public override byte[] EmitBlob()
        {
            byte[] emittedBlobContents;

            using (EndianessAwareWriter writer = new EndianessAwareWriter(new MemoryStream(), Endianess.BigEndian))
            {
                // Layout, all big-endian: magic, total length, sub-blob count, count × 8 bytes of
                // index, then the sub-blobs.
                writer.WriteUInt32((uint)this.Magic);

                var lengthPositionStart = writer.BaseStream.Position;
                writer.WriteInt32(0);//whatever for now, we (re)write it after writing all the blobs...

                writer.WriteInt32(this.NumberOfSubBlobs);

                // With two sub-blobs, the index starts at 12 and takes 16 bytes, so the first
                // sub-blob starts at 28. MemoryStream zero-fills the skipped gap on the next
                // write, and the index entries later overwrite those bytes.
                int blobIndexPosition = (int)writer.BaseStream.Position;

                //jump over the indexes for now (we'll update them later on, when we create the blobs)...
                writer.BaseStream.Position = blobIndexPosition + (this.NumberOfSubBlobs * 8);

                foreach (var blob in this.SubBlobs)
                {
                    // Offsets written into the index are relative to this blob's own start,
                    // matching how ParseSubBlobs reads them.
                    int subBlobPosition = (int)writer.BaseStream.Position;

                    // A nested container's EmitBlob already writes its own magic and length, so
                    // its bytes are copied as they are.
                    if (blob is SuperBlob) //handles nested blobs (of non-basic magic and size properties)
                    {
                        byte[] subBlobContents = blob.EmitBlob();
                        writer.WriteBytes(subBlobContents);
                    }
                    else
                    {
                        // Other blobs emit only their payload, so the header is added here with a
                        // size of payload plus 8; a 20-byte payload is stored with size 28.
                        writer.WriteUInt32((uint)blob.Magic);
                        byte[] subBlobContents = blob.EmitBlob();
                        writer.WriteInt32(subBlobContents.Length + 8);
                        writer.WriteBytes(subBlobContents);
                    }

                    //goes back to the blob-index and rewrites it (the type and the offset)...
                    writer.JumpToWriteAndGetBack(blobIndexPosition, () => writer.WriteInt32(blob.IndexType));
                    writer.JumpToWriteAndGetBack(blobIndexPosition + 4, () => writer.WriteInt32(subBlobPosition));

                    /* each blob-index is 8 bytes, so we move 8 bytes forwards
                     * getting ready to re-write the next blob-index (type and offset)...
                     */
                    blobIndexPosition += 8;
                }

                // The stream starts at zero, so the end position equals the total byte count, and
                // that count is written into the placeholder length.
                int endPositionValue = (int)writer.BaseStream.Position;
                writer.JumpToWriteAndGetBack(lengthPositionStart, () => writer.WriteInt32(endPositionValue));

                //"return" the bytes containing the "initialized" structure of the blob:
                emittedBlobContents = (writer.BaseStream as MemoryStream).ToArray();
            } //using (EndianessAwareWriter writer = ...)

            return emittedBlobContents;
        }

        /// <summary>
        /// Each sub-blob prints through its own ToString, so a nested container also prints its
        /// sub-blobs.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine(string.Format("Blob at offset: {0} ({1} bytes) is {2}, and has {3} blobs", this.Offset, this.Length, this.Magic, this.NumberOfSubBlobs));

            int count = 0;
            foreach (var blob in this.SubBlobs)
            {
                result.AppendLine();
                result.AppendLine(string.Format("Blob {0}: Offset: {1} Size: {2}", count, blob.Offset, blob.Length));
                result.AppendLine(blob.ToString());
                result.Append(Environment.NewLine);
                count++;
            }

            return result.ToString();
        }
    }
}

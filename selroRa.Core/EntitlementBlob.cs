/*
 * Wraps the two entitlement blobs of a code signature, XML and DER, on a shared base that holds
 * the parsed plist. The base builds the stored form: magic, a length including the 8-byte header,
 * then EmitBlob's bytes. The XML blob parses its data into Plist on construction and re-serializes
 * from it. The DER blob keeps its original bytes and emits them until a Plist is assigned.
 */
using System;
using System.IO;
using System.Linq;

namespace selroRa.Core
{
    public abstract class EntitlementBaseBlob : BaseBlob
    {
        public EntitlementBaseBlob(Int32 offset, Int32 length, Byte[] blobData) : base(offset, length, blobData)
        {
        }

        /// <summary>
        /// Null when the parsed data is not a dictionary, or when it was never parsed, as for the
        /// DER blob.
        /// </summary>
        public PDictionary Plist { get; set; }

        public override byte[] GetFullData()
        {
            using (EndianessAwareWriter writer = new EndianessAwareWriter(new MemoryStream(), Endianess.BigEndian, false))
            {
                /// Add magic and length
                writer.WriteUInt32((UInt32)Magic);
                var blobData = EmitBlob();
                writer.WriteInt32(blobData.Length + 8);
                writer.WriteBytes(blobData);

                return ((MemoryStream)writer.BaseStream).ToArray();
            }
        }

        public override string ToString()
        {
            // Returns null when no plist has been parsed or assigned.
            return Plist?.ToXml();
        }
    }

    public class EntitlementBlob : EntitlementBaseBlob
    {
        public EntitlementBlob(Int32 offset, Int32 length, Byte[] blobData) : base(offset, length, blobData)
        {
            Plist = PObject.FromStream(new MemoryStream(blobData)) as PDictionary;
        }

        /// <summary>
        /// Index type 5 matches special slot -5, which CodeDirectory.UpdateEntitlementsPlistSlot
        /// fills.
        /// </summary>
        public override int IndexType
        {
            get { return 0x5; }
            set { base.IndexType = value; }
        }

        public override CodeSignatureMagic Magic
        {
            get { return CodeSignatureMagic.CSMAGIC_ENTITLEMENT; }
        }

        public override byte[] EmitBlob()
        {
            var data = this.Plist.ToByteArray(PropertyListFormat.Xml);
            return data;
        }
    }

    public class EntitlementDERBlob : EntitlementBaseBlob
    {
        /// <summary>
        /// Original DER bytes, returned by EmitBlob while Plist is null.
        /// </summary>
        private readonly byte[] initialBlobData;

        public EntitlementDERBlob(Int32 offset, Int32 length, Byte[] blobData) : base(offset, length, blobData)
        {
            this.initialBlobData = blobData;
        }

        /// <summary>
        /// Index type 7 matches special slot -7.
        /// </summary>
        public override int IndexType
        {
            get { return 0x7; }
            set { base.IndexType = value; }
        }

        public override CodeSignatureMagic Magic
        {
            get { return CodeSignatureMagic.CSMAGIC_ENTITLEMENTDER; }
        }

        public override byte[] EmitBlob()
        {
            // The constructor never sets Plist, so an unmodified blob emits exactly the bytes it
            // was built from.
            if (Plist != null)
            {
                var data = this.Plist.ToByteArray(PropertyListFormat.Der);
                return data;
            }

            return this.initialBlobData;
        }
    }
}

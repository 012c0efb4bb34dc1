/*
 * Reads and builds the embedded signature superblob that wraps the code directories, requirements,
 * entitlements and signature data. Decode validates the header and index, sorts the index by
 * offset, lets the base parse the sub-blobs, and requires both a SHA-1 and a SHA-256 code
 * directory. EmitEmptyBlobForArchive assembles a new superblob for a bundle's arm64 image. It
 * reserves the index, writes each sub-blob with its header, patches each index entry and the total
 * length back in, and finally runs the bytes through Decode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace selroRa.Core
{
    public class CodeSignatureBlob : SuperBlob
    {
        public override int IndexType
        {
            get { return 0x5; }
            set { base.IndexType = value; }
        }

        public override CodeSignatureMagic Magic
        {
            get { return CodeSignatureMagic.CSMAGIC_EMBEDDED_SIGNATURE; }
        }

        public CodeSignatureBlob(Int32 offset, Int32 length, Byte[] blobData) : base(offset, length, blobData)
        {
        }

        /// <summary>
        /// Decodes the signature bytes carried by a code signature segment.
        /// </summary>
        public static CodeSignatureBlob Decode(CodeSignatureSegment codeSignatureSegment)
        {
            if (codeSignatureSegment == null)
            {
                throw new ArgumentNullException("codeSignatureSegment");
            }

            return CodeSignatureBlob.Decode(codeSignatureSegment.SignatureBlob);
        }

        /// <summary>
        /// Throws ArgumentNullException on null input, and AppleSigningException on a bad index
        /// count or offset or when either code directory is missing.
        /// </summary>
        public static CodeSignatureBlob Decode(Byte[] signatureBlob)
        {
            if (signatureBlob == null)
            {
                throw new ArgumentNullException("signatureBlob");
            }

            using (EndianessAwareReader reader = new EndianessAwareReader(new MemoryStream(signatureBlob), Endianess.BigEndian, false))
            {
                /// Read contents
                CodeSignatureMagic magic = (CodeSignatureMagic)reader.ReadUInt32();
                Int32 length = reader.ReadInt32();
                // Position right after the 8-byte magic and length, passed to the base as the
                // blob's offset.
                Int32 offset = (Int32)reader.BaseStream.Position;

                /// Read index
                Int32 indexCount = reader.ReadInt32();
                // Each index entry takes 8 bytes, so the count can't exceed the remaining bytes
                // divided by 8: a 100-byte blob has 88 bytes left after the count, allowing 11
                // entries.
                if (indexCount < 0 || indexCount > (signatureBlob.Length - reader.BaseStream.Position) / 8)
                {
                    throw new AppleSigningException(String.Format("Invalid blob index count {0}.", indexCount));
                }

                BlobIndexEntry[] index = new BlobIndexEntry[indexCount];

                for (int i = 0; i < indexCount; i++)
                {
                    index[i] = new BlobIndexEntry
                    {
                        Type = reader.ReadInt32(),
                        Offset = reader.ReadInt32(),
                    };

                    // Offsets from 0 up to the buffer length are accepted.
                    if (index[i].Offset < 0 || index[i].Offset > signatureBlob.Length)
                    {
                        throw new AppleSigningException(String.Format("Invalid blob index offset {0}.", index[i].Offset));
                    }
                }

                // Sorting by offset hands ParseSubBlobs the sub-blobs in the order they sit in the
                // data, whatever the stored index order.
                index = index.OrderBy(o => o.Offset).ToArray();

                CodeSignatureBlob codeSignature = new CodeSignatureBlob(offset, length, signatureBlob);
                // BlobIndex is set before ParseSubBlobs runs.
                codeSignature.BlobIndex = index;
                codeSignature.ParseSubBlobs();

                var codeDirectories = codeSignature.SubBlobs.OfType<CodeDirectory>();

                // Code directories are told apart by HashSize; if several match, the first wins.
                var sha1CodeDirectory = codeDirectories.FirstOrDefault(cd => cd.HashSize == HashSize.Sha1);
                if (sha1CodeDirectory == null)
                {
                    throw new AppleSigningException("Can't find sha1 code directory blob");
                }

                var sha256CodeDirectory = codeDirectories.FirstOrDefault(cd => cd.HashSize == HashSize.Sha256);
                if (sha256CodeDirectory == null)
                {
                    throw new AppleSigningException("Can't find sha256 code directory blob");
                }

                return codeSignature;
            }
        }

        #region Bundle code signature

        /// <summary>
        /// Builds a complete superblob for the bundle's arm64 image: SHA-1 and SHA-256 code
        /// directories, requirements, a signature over the directories and, for applications, XML
        /// and DER entitlements. The code directories' special slots are still zero here, so the
        /// signature covers directories without those slot hashes.
        /// </summary>
        public static CodeSignatureBlob EmitEmptyBlobForArchive(Bundle bundle, Signer signer)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException("bundle");
            }

            // Only the arm64 Mach-O of the executable is hashed into the code directories.
            var machO = bundle.Executable.Arm64MachO;

            using (EndianessAwareWriter writer = new EndianessAwareWriter(new MemoryStream(), Endianess.BigEndian, false))
            {
                writer.WriteUInt32((UInt32)CodeSignatureMagic.CSMAGIC_EMBEDDED_SIGNATURE); // 4 bytes magic
                var lengthJumpPosition = writer.BaseStream.Position;
                writer.WriteInt32(0); // 4 bytes length
                // Six entries for applications, because the two entitlements blobs are added
                // below, and four otherwise; this count must match blobsList.
                var blobCount = bundle.BundleType == BundleType.Application ? 6 : 4;
                writer.WriteInt32(blobCount); // 4 bytes blob count

                Int64 indexSectionPosition = writer.BaseStream.Position;
                // Skips 8 bytes per index entry; MemoryStream zero-fills the gap when the first
                // sub-blob is written, and the entries are patched in as each sub-blob lands.
                writer.BaseStream.Position = indexSectionPosition + blobCount * 8;

                /// Emit CodeDirectory
                var codeDirectoryBlobSha1 = CodeDirectory.EmitBlobForExecutable(machO, bundle.NumberOfSpecialSlots, HashSize.Sha1, bundle.BundleIdentifier, "XXXXXXXXXX");
                // Both directories get the same identifier and team ID and differ only in hash
                // size.
                var codeDirectoryBlobSha256 = CodeDirectory.EmitBlobForExecutable(machO, bundle.NumberOfSpecialSlots, HashSize.Sha256, bundle.BundleIdentifier, "XXXXXXXXXX");

                /// Emit Requirements
                var developerCert = signer.CodeDirectorySigner.DeveloperCert;
                // The name returned for DnsName is what the requirement compares with the leaf
                // certificate's subject.CN.
                string friendlyName = developerCert.GetNameInfo(X509NameType.DnsName, false);
                var requirementsBlob = RequirementsBlob.EmitEmptyBlob(bundle.BundleIdentifier, friendlyName);

                /// Signature
                byte[] signatureData = signer.CodeDirectorySigner.GenerateSignature(codeDirectoryBlobSha1.GetFullData(), CryptoUtils.GetSha1HashString(codeDirectoryBlobSha1.GetFullData()), CryptoUtils.GetSha256HashString(codeDirectoryBlobSha256.GetFullData()));
                // The signature is generated from the SHA-1 directory's full data plus SHA-1 and
                // SHA-256 hash strings of the two directories' full data, then wrapped as a plain
                // blob.
                using (BlobWrapper signatureBlob = new BlobWrapper(0, signatureData.Length, signatureData))
                {
                    // List order is both data order and index order: SHA-1 directory,
                    // requirements, SHA-256 directory, signature.
                    var blobsList = new List<BaseBlob> { 
                            codeDirectoryBlobSha1,                         
                            requirementsBlob,     
                            codeDirectoryBlobSha256,
                            signatureBlob
                        };

                    if (bundle.BundleType == BundleType.Application)
                    {
                        var applicationBundle = (ApplicationBundle)bundle;
                        // UpdateEntitlements supplies the plist that is serialized once as XML and
                        // once as DER.
                        var plist = applicationBundle.UpdateEntitlements();
                        var xmlData = plist.ToByteArray(true);
                        var derData = plist.ToByteArray(PropertyListFormat.Der);
                        var entitlementsBlob = new EntitlementBlob(0, xmlData.Length, xmlData);
                        var derEntitlementsBlob = new EntitlementDERBlob(0, derData.Length, derData);
                        // Entitlements go after requirements and before the SHA-256 directory, at
                        // positions 2 and 3.
                        blobsList.Insert(2, entitlementsBlob);
                        blobsList.Insert(3, derEntitlementsBlob);
                    }

                    foreach (var subBlob in blobsList)
                    {
                        // Offsets are measured from the superblob's magic, since the writer began
                        // there.
                        Int32 offset = (Int32)writer.BaseStream.Position;
                        // Superblobs such as RequirementsBlob emit their own magic and length;
                        // other blobs get them prepended here, with a length of data plus 8.
                        if (subBlob is SuperBlob)
                        {
                            var blobData = subBlob.EmitBlob();
                            writer.WriteBytes(blobData);
                        }
                        else
                        {
                            writer.WriteUInt32((UInt32)subBlob.Magic);
                            var blobData = subBlob.EmitBlob();
                            writer.WriteInt32(blobData.Length + 8);
                            writer.WriteBytes(blobData);
                        }

                        // Patches this sub-blob's index entry (type, then offset) and advances to
                        // the next 8-byte entry.
                        writer.JumpToWriteAndGetBack(indexSectionPosition, () => writer.WriteInt32(subBlob.IndexType)); // x bytes of indexes. 8 bytes each (type, offset).
                        writer.JumpToWriteAndGetBack(indexSectionPosition + 4, () => writer.WriteInt32(offset));
                        indexSectionPosition += 8;
                    }
                }

                Int32 endPositionValue = (Int32)writer.BaseStream.Position;
                // The total length is the end position, as the stream started at the magic.
                writer.JumpToWriteAndGetBack(lengthJumpPosition, () => writer.WriteInt32(endPositionValue));

                var codeSignatureData = ((MemoryStream)writer.BaseStream).ToArray();
                // Decoding re-reads and validates what was just written and yields the parsed
                // sub-blobs.
                return CodeSignatureBlob.Decode(codeSignatureData);
            }
        }

        #endregion
    }
}

/*
 * Builds, parses and re-serializes the big-endian code directory blob of a code signature. The
 * blob holds a hash for each 4096-byte page of a Mach-O image, plus a run of special slot hashes
 * stored just before them. EmitBlobForExecutable writes the fixed header and strings, parses those
 * bytes back through the constructor, then fills the page hashes from the image with
 * UpdateCodeSlotHashes. The constructor and EmitBlob must read and write the same version-gated
 * fields in the same order. Every stored offset counts from the start of the blob including its
 * 8-byte magic and length header, which the blob data itself omits and GetFullData adds back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace selroRa.Core
{
    public class CodeDirectory : BaseBlob
    {
        /// <summary>
        /// Size of the image range each code slot hash covers: a 10000-byte image needs ceil(10000
        /// / 4096) = 3 slots, and the last one covers 1808 bytes.
        /// </summary>
        private const int CodePageSize = 4096;

        /// <summary>
        /// Holds the algorithm instance most recently created by the HashAlgorithm getter.
        /// </summary>
        private HashAlgorithm hashAlgorithm;

        /// <summary>
        /// Index slot type reported to the enclosing signature: 0 when HashType is 1 (SHA-1), and
        /// 4096 (0x1000) for any other hash type; the setter forwards to the base, but this getter
        /// never reads it back.
        /// </summary>
        public override int IndexType
        {
            get
            {
                return this.HashType == 1 ? 0 : CodeDirectory.CodePageSize;
            }
            set { base.IndexType = value; }
        }

        public CodeDirectoryVersion Version { get; set; }

        public CodeDirectoryFlags Flags { get; set; }

        /// <summary>
        /// Offset of code slot hash 0, counted from the start of the blob including its 8-byte
        /// header, so it points into blob data at HashOffset - 8; the special slots end right
        /// there.
        /// </summary>
        public UInt32 HashOffset { get; set; }

        /// <summary>
        /// Offset of the zero-terminated ASCII identifier, counted the same way as HashOffset.
        /// </summary>
        public UInt32 IdentOffset { get; set; }

        /// <summary>
        /// Count of special slot hashes stored directly before code slot 0.
        /// </summary>
        public UInt32 NumberOfSpecialSlots { get; set; }

        /// <summary>
        /// One hash per CodePageSize page of the image, up to the code limit.
        /// </summary>
        public UInt32 NumberOfCodeSlots { get; set; }

        /// <summary>
        /// Bytes of the image covered by code slot hashes; CodeLimit64 takes its place wherever it
        /// is nonzero.
        /// </summary>
        public UInt32 CodeLimit { get; set; }

        public Byte HashSize { get; set; }

        public Byte HashType { get; set; }

        public Byte Spare1 { get; set; }

        /// <summary>
        /// Base-2 logarithm of the page size, e.g. 12 for 4096; UpdateCodeSlotHashes hashes in
        /// CodePageSize steps whatever this holds.
        /// </summary>
        public Byte PageSize { get; set; }

        public UInt32 Spare2 { get; set; }

        public UInt32 ScatterOffset { get; set; }

        /// <summary>
        /// Offset of the team ID string, read only from the SupportsTeamID version on.
        /// </summary>
        public UInt32 TeamIDOffset { get; set; }

        public UInt32 Spare3 { get; set; }

        /// <summary>
        /// Read only from the Supports64bitCodeLimit version on; zero means CodeLimit applies.
        /// </summary>
        public Int64 CodeLimit64 { get; set; }

        public Int64 ExecSegBase { get; set; }

        public Int64 ExecSegLimit { get; set; }

        public Int64 ExecSegFlags { get; set; }

        public String Ident { get; set; }

        public String TeamID { get; set; }

        /// <summary>
        /// Code slot hashes; entry i covers image bytes from i * 4096 up to the next page or the
        /// code limit.
        /// </summary>
        public Byte[][] Hashes { get; set; }

        /// <summary>
        /// Special slot hashes in stored order, so slot -1 sits at the last index and slot
        /// -NumberOfSpecialSlots at index 0; see SetSpecialSlotAtIndex.
        /// </summary>
        public Byte[][] SpecialSlots { get; set; }

        public override CodeSignatureMagic Magic
        {
            get { return CodeSignatureMagic.CSMAGIC_CODEDIRECTORY; }
        }

        /// <summary>
        /// Lays out a new code directory for the image with zeroed special slots and no code hashes
        /// in the bytes, then parses them and computes the page hashes; the special slots still
        /// need setting afterwards. Throws when machO is null or when identifier or teamID is null
        /// or empty.
        /// </summary>
        public static CodeDirectory EmitBlobForExecutable(MachO machO, int numberOfSpecialSlots, int hashSize, String identifier, String teamID)
        {
            if (machO == null)
            {
                throw new ArgumentNullException("machO");
            }

            if (String.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("identifier");
            }

            if (String.IsNullOrEmpty(teamID))
            {
                throw new ArgumentException("teamID");
            }

            // Writes big-endian without the magic and length header, matching what the constructor
            // expects as blobData.
            using (EndianessAwareWriter writer = new EndianessAwareWriter(new MemoryStream(), Endianess.BigEndian, false))
            {
                // Each version-gated section below is emitted only if this version reaches its
                // threshold, mirroring the same checks in the constructor.
                var codeDirectoryVersion = CodeDirectoryVersion.XNU_iOS11;

                /// Write Version.
                writer.WriteInt32((Int32)codeDirectoryVersion); // 4 bytes version.

                /// Write Flags (for future options). Not used. Setting to 0.
                writer.WriteUInt32(0); // 4 bytes flags

                /// Write offset of hash slot element at index zero. Set to 0 for now.
                var hashOffset = writer.BaseStream.Position;
                // The position is kept so the hash offset can be patched once the special slots
                // have been written.
                writer.WriteInt32(0);

                /// Write offset of bundle ID (null terminated string). Set to 0 for now.
                var identOffset = writer.BaseStream.Position;
                // Patched below once the identifier's position after the variable-length header is
                // known.
                writer.WriteInt32(0);

                /// Write number of special hash slots.
                writer.WriteUInt32((UInt32)numberOfSpecialSlots);

                /// Write number of ordinary (code hash) slots.
                uint codeSlots = (UInt32)Math.Ceiling((Double)machO.Size / CodeDirectory.CodePageSize);
                // Rounds up so a partial last page still gets a slot: a 10000-byte image gives 3.
                writer.WriteUInt32(codeSlots);

                /// Write limit to main image signature range.
                writer.WriteUInt32((UInt32)machO.Size);

                /// Write size of each hash in bytes.
                writer.WriteByte((Byte)hashSize);

                /// Write type of hash ⁴ (1 for SHA1, 2 for SHA256).
                writer.WriteByte((Byte)(hashSize == selroRa.Core.HashSize.Sha1 ? 1 : 2));

                /// Write spare.
                writer.WriteByte(0); // 1 byte spare1

                /// Write log2 (page size in bytes). 0 for infinite. At 12 (4096)
                writer.WriteByte(12); // 1 byte pageSize

                /// Write Spare 
                writer.WriteUInt32(0);

                /// Write offset of optional scatter vector ¹³ (zero if omitted).
                if (codeDirectoryVersion >= CodeDirectoryVersion.SupportsSCatteredSignature)
                {
                    // The scatter vector offset stays zero, so no scatter vector is emitted.
                    writer.WriteUInt32(0);
                }

                /// Write offset of team ID 
                Int64 teamIdOffset = writer.BaseStream.Position;
                // The team ID offset position is captured even when the version lacks the field;
                // it is only patched when the field was written.
                if (codeDirectoryVersion >= CodeDirectoryVersion.SupportsTeamID)
                {
                    writer.WriteUInt32(0);
                }

                /// Optional 64 bit section
                if (codeDirectoryVersion >= CodeDirectoryVersion.Supports64bitCodeLimit)
                {
                    writer.WriteUInt32(0); // Spare 3
                    // CodeLimit64 is written as zero, so readers fall back to the 32-bit limit
                    // written above.
                    writer.WriteInt64(0);
                }

                /// Optional Execute segment protection section (platform binaries)
                if (codeDirectoryVersion >= CodeDirectoryVersion.ExecSegment)
                {
                    // Takes the first segment named __TEXT; its Size becomes the exec segment
                    // limit.
                    Segment textSegment = machO.GetCommandsOfType<Segment>().FirstOrDefault(s => s.Name == "__TEXT");
                    /// Write execSegBase.
                    writer.WriteInt64(0);
                    /// Write execSegLimit (size of the __TEXT segment as per the segment load comment)
                    writer.WriteInt64(textSegment.Size);

                    // Five or more special slots select the main-executable flags here; fewer
                    // special slots write zero flags.
                    if (numberOfSpecialSlots >= 5)
                    {
                        /// if main executable, write
                        writer.WriteInt64(0x11); // main binary, allow unsigned
                    }
                    else
                    {
                        writer.WriteInt64(0);
                    }
                }

                /// Write identifier.
                Int32 identOffsetValue = (Int32)(writer.BaseStream.Position + 8);
                // Offsets count from the blob start including the 8-byte magic and length that
                // GetFullData prepends, hence the + 8: a string written at data position 88 is
                // recorded as 96.
                writer.JumpToWriteAndGetBack(identOffset, () => writer.WriteInt32(identOffsetValue));
                // The identifier follows immediately after the last header field.
                writer.WriteString(identifier);

                if (codeDirectoryVersion >= CodeDirectoryVersion.SupportsTeamID)
                {
                    // The team ID string follows the identifier and is patched into its reserved
                    // offset the same way.
                    Int32 teamIdOffsetValue = (Int32)(writer.BaseStream.Position + 8);
                    writer.JumpToWriteAndGetBack(teamIdOffset, () => writer.WriteInt32(teamIdOffsetValue));
                    writer.WriteString(teamID);
                }

                /// Write special slot hashes. Left zeroed out for now, but correct length.
                for (int i = 0; i < numberOfSpecialSlots; i++)
                {
                    // One zero-filled hash per special slot, each hashSize bytes long, later
                    // replaced through the Update...Slot methods.
                    writer.WriteBytes(new Byte[hashSize]);
                }

                /// Write code slot hashes. 
                Int32 hashesOffsetValue = (Int32)(writer.BaseStream.Position + 8);
                // Code hashes would start right after the special slots, but none are written
                // here: the data ends at this offset, so HashOffset - 8 equals the data length.
                writer.JumpToWriteAndGetBack(hashOffset, () => writer.WriteInt32(hashesOffsetValue));

                var blobData = ((MemoryStream)writer.BaseStream).ToArray();
                // Parsing back fills every property; the constructor accepts the empty hash area
                // and leaves Hashes as an array of NumberOfCodeSlots nulls.
                var codeDirectory = new CodeDirectory(0, blobData.Length, blobData);
                // Fills each Hashes entry by hashing the image pages, so EmitBlob later writes
                // real code hashes.
                codeDirectory.UpdateCodeSlotHashes(machO);
                return codeDirectory;
            }
        }

        /// <summary>
        /// Parses blobData, which starts at the version field with no magic or length. Fields are
        /// read in the fixed order EmitBlob writes them, skipping version-gated sections when
        /// Version is too low. Slot counts and offsets are checked before strings and hashes are
        /// sliced out. Throws AppleSigningException when hash slots fall outside the blob or the
        /// code slot count exceeds what the code limit allows.
        /// </summary>
        public CodeDirectory(Int32 offset, Int32 length, byte[] blobData) : base(offset, length, blobData)
        {
            using (EndianessAwareReader reader = new EndianessAwareReader(new MemoryStream(blobData), Endianess.BigEndian, false))
            {
                Version = (CodeDirectoryVersion)reader.ReadUInt32();
                Flags = (CodeDirectoryFlags)reader.ReadInt32();
                HashOffset = reader.ReadUInt32();
                IdentOffset = reader.ReadUInt32();
                NumberOfSpecialSlots = reader.ReadUInt32();
                NumberOfCodeSlots = reader.ReadUInt32();
                CodeLimit = reader.ReadUInt32();
                HashSize = reader.ReadByte();
                HashType = reader.ReadByte();
                Spare1 = reader.ReadByte();
                PageSize = reader.ReadByte();
                Spare2 = reader.ReadUInt32();

                if (Version >= CodeDirectoryVersion.SupportsSCatteredSignature)
                {
                    ScatterOffset = reader.ReadUInt32();
                }

                if (Version >= CodeDirectoryVersion.SupportsTeamID)
                {
                    TeamIDOffset = reader.ReadUInt32();
                }

                if (Version >= CodeDirectoryVersion.Supports64bitCodeLimit)
                {
                    Spare3 = reader.ReadUInt32();
                    CodeLimit64 = reader.ReadInt64();
                }

                if (Version >= CodeDirectoryVersion.ExecSegment)
                {
                    ExecSegBase = reader.ReadInt64();
                    ExecSegLimit = reader.ReadInt64();
                    ExecSegFlags = reader.ReadInt64();
                }

                // Data index of code slot 0: stored offsets include the 8-byte header that
                // blobData lacks.
                Int64 hashStart = (Int64)HashOffset - 8;
                Int64 codeHashesLength = (Int64)HashSize * NumberOfCodeSlots;
                Int64 specialHashesLength = (Int64)HashSize * NumberOfSpecialSlots;
                // The 64-bit limit wins when nonzero.
                Int64 codeLimitValue = CodeLimit64 == 0 ? CodeLimit : CodeLimit64;

                // Rejects a zero hash size, a hash start past the end, or special slots that would
                // begin before the data start. A hash start equal to the data length is allowed,
                // which is the layout EmitBlobForExecutable produces.
                if (HashSize == 0 || hashStart > blobData.Length || hashStart - specialHashesLength < 0)
                {
                    throw new AppleSigningException("Code directory hash slots are outside of the blob.");
                }

                // Allows at most ceil(codeLimit / 4096) slots: a 10000-byte limit gives (10000 +
                // 4095) / 4096 = 3, so 4 slots throw.
                if (codeLimitValue < 0 || NumberOfCodeSlots > (codeLimitValue + CodeDirectory.CodePageSize - 1) / CodeDirectory.CodePageSize)
                {
                    throw new AppleSigningException(String.Format("Number of code slots {0} does not match code limit {1}.", NumberOfCodeSlots, codeLimitValue));
                }

                // Strings are read from their offset minus 8 up to the first zero byte and decoded
                // as ASCII.
                var identBytes = blobData.Skip((Int32)IdentOffset - 8).ToArray();
                int indexOfIdentZero = Array.IndexOf(identBytes, (Byte)0);
                Ident = Encoding.ASCII.GetString(identBytes.Take(indexOfIdentZero).ToArray());
                var teamIdBytes = blobData.Skip((Int32)TeamIDOffset - 8).ToArray();
                int indexOfTeamIdZero = Array.IndexOf(teamIdBytes, (Byte)0);
                TeamID = Encoding.ASCII.GetString(teamIdBytes.Take(indexOfTeamIdZero).ToArray());

                /// Hash slots are off before the +8 correction.
                var hashBytes = blobData.Skip((Int32)HashOffset - 8).Take(HashSize * (Int32)NumberOfCodeSlots).ToArray();
                // An empty slice is accepted so a directory emitted without code hashes can still
                // be parsed, while a partial slice is rejected: with 32-byte hashes and 3 slots,
                // anything other than 0 or 96 bytes throws.
                if (hashBytes.Length > 0 && hashBytes.Length != codeHashesLength)
                {
                    throw new AppleSigningException("Code directory hash slots are outside of the blob.");
                }

                // Entries stay null when no hash bytes were present, until UpdateCodeSlotHashes
                // fills them.
                Hashes = new Byte[NumberOfCodeSlots][];
                if (hashBytes.Length > 0)
                {
                    for (int i = 0; i < NumberOfCodeSlots; i++)
                    {
                        Hashes[i] = new Byte[HashSize];
                        Buffer.BlockCopy(hashBytes, i * HashSize, Hashes[i], 0, HashSize);
                    }
                }

                /// Special hash slots are off by NumberOfSpecialSlots before the +8 correction.
                var specialHashBytes = blobData.Skip((Int32)HashOffset - 8 - HashSize * (Int32)NumberOfSpecialSlots).Take(HashSize * (Int32)NumberOfSpecialSlots).ToArray();
                // Special slots are read from the HashSize * NumberOfSpecialSlots bytes before
                // code slot 0; for example, 7 SHA-1 slots of 20 bytes occupy the 140 bytes ending
                // at HashOffset - 8.
                SpecialSlots = new Byte[NumberOfSpecialSlots][];
                if (specialHashBytes.Length > 0)
                {
                    for (int i = 0; i < NumberOfSpecialSlots; i++)
                    {
                        SpecialSlots[i] = new Byte[HashSize];
                        Buffer.BlockCopy(specialHashBytes, i * HashSize, SpecialSlots[i], 0, HashSize);
                    }
                }
            }
        }

        /// <summary>
        /// Re-serializes the current properties in the constructor's layout, without magic and
        /// length. The identifier, team ID and hash offsets are recomputed from the actual string
        /// lengths, so edited Ident or TeamID values get matching offsets. Every SpecialSlots entry
        /// and then every Hashes entry is written in array order.
        /// </summary>
        public override Byte[] EmitBlob()
        {
            Byte[] bytes = null;

            /// Do not include magic and length bytes.
            using (EndianessAwareWriter writer = new EndianessAwareWriter(new MemoryStream(), Endianess.BigEndian, false))
            {
                /// Do not include magic in the signature, write everything else
                writer.WriteInt32((Int32)Version); // 4 bytes version.
                writer.WriteUInt32((uint)Flags); // 4 bytes flags

                var hashOffsetJumpPosition = writer.BaseStream.Position;
                // A zero is reserved for the hash offset and patched after the special slots.
                writer.WriteInt32(0);

                var identOffsetJumpPosition = writer.BaseStream.Position;
                writer.WriteInt32(0);

                writer.WriteUInt32(NumberOfSpecialSlots);
                writer.WriteUInt32(NumberOfCodeSlots);

                // Only the 32-bit limit goes here; the 64-bit one is written in the optional
                // section below.
                writer.WriteUInt32(CodeLimit);

                writer.WriteByte(HashSize);
                writer.WriteByte(HashType);
                writer.WriteByte(Spare1);
                writer.WriteByte(PageSize);

                writer.WriteUInt32(Spare2);

                if (Version >= CodeDirectoryVersion.SupportsSCatteredSignature)
                {
                    writer.WriteUInt32(ScatterOffset);
                }

                // The position is recorded before the version check and only patched when the team
                // ID field exists.
                var teamIdOffsetJumpPosition = writer.BaseStream.Position;
                if (Version >= CodeDirectoryVersion.SupportsTeamID)
                {
                    writer.WriteUInt32(0);
                }

                /// Optional 64 bit section
                if (Version >= CodeDirectoryVersion.Supports64bitCodeLimit)
                {
                    writer.WriteUInt32(Spare3);
                    writer.WriteInt64(CodeLimit64);
                }

                /// Optional Execute segment protection section (platform binaries)
                if (Version >= CodeDirectoryVersion.ExecSegment)
                {
                    writer.WriteInt64(ExecSegBase);
                    writer.WriteInt64(ExecSegLimit);
                    writer.WriteInt64(ExecSegFlags);
                }

                // Same + 8 header correction as in EmitBlobForExecutable.
                Int32 identOffsetValue = (Int32)(writer.BaseStream.Position + 8);
                writer.JumpToWriteAndGetBack(identOffsetJumpPosition, () => writer.WriteInt32(identOffsetValue));
                writer.WriteString(Ident);

                if (Version >= CodeDirectoryVersion.SupportsTeamID)
                {
                    Int32 teamIdOffsetValue = (Int32)(writer.BaseStream.Position + 8);
                    writer.JumpToWriteAndGetBack(teamIdOffsetJumpPosition, () => writer.WriteInt32(teamIdOffsetValue));
                    writer.WriteString(TeamID);
                }

                // Special slots precede the code hashes so that the hash offset marks their end.
                foreach (Byte[] specialSlotHashEntry in SpecialSlots)
                {
                    writer.WriteBytes(specialSlotHashEntry);
                }

                // The hash offset points just past the special slots.
                Int32 hashesOffsetValue = (Int32)(writer.BaseStream.Position + 8);
                writer.JumpToWriteAndGetBack(hashOffsetJumpPosition, () => writer.WriteInt32(hashesOffsetValue));
                foreach (Byte[] hashEntry in Hashes)
                {
                    writer.WriteBytes(hashEntry);
                }

                bytes = ((MemoryStream)writer.BaseStream).ToArray();
            }

            return bytes;
        }

        /// <summary>
        /// Recomputes code slot hashes from the raw Mach-O bytes page by page, starting at page 0.
        /// It updates all NumberOfCodeSlots by default, or only the first numberOfHashesToUpdate
        /// when given. The last page is shortened to what remains under the code limit, and the
        /// algorithm follows HashSize.
        /// </summary>
        public void UpdateCodeSlotHashes(MachO machO, int numberOfHashesToUpdate = -1)
        {
            // -1 selects every code slot.
            uint hashesCountToUpdate = (UInt32)(numberOfHashesToUpdate == -1 ? (Int32)this.NumberOfCodeSlots : numberOfHashesToUpdate);

            // Bytes still to hash, reduced by one page per step: with a limit of 10000 the pages
            // hashed are 4096, 4096, then 1808 bytes.
            var length = CodeLimit64 == 0 ? CodeLimit : CodeLimit64;
            var machoData = machO.GetRawMachO();

            for (int i = 0; i < hashesCountToUpdate; i++)
            {
                // Hashes a full page unless fewer bytes remain under the limit.
                int dataLengthToHash = length > CodePageSize ? CodePageSize : (Int32)length;
                // Page i starts at i * 4096 in the raw image.
                Byte[] hash = HashAlgorithm.ComputeHash(machoData, i * CodePageSize, dataLengthToHash);
                Hashes[i] = hash;
                length -= dataLengthToHash;
            }
        }

        /// <summary>
        /// Full blob as stored in a signature: magic, a total length that includes these 8 bytes,
        /// then EmitBlob's data; 200 bytes of data give a length field of 208.
        /// </summary>
        public override Byte[] GetFullData()
        {
            using (EndianessAwareWriter writer = new EndianessAwareWriter(new MemoryStream(), Endianess.BigEndian, false))
            {
                /// Add magic and length
                writer.WriteUInt32((UInt32)Magic);
                Byte[] blobData = EmitBlob();
                writer.WriteInt32(blobData.Length + 8);
                writer.WriteBytes(blobData);

                return ((MemoryStream)writer.BaseStream).ToArray();
            }
        }

        /// <summary>
        /// Slot -1 maps to the last SpecialSlots entry.
        /// </summary>
        public void UpdateInfoPlistSlot(byte[] hash)
        {
            this.SetSpecialSlotAtIndex(-1, hash);
        }

        public void UpdateInternalRequirementsSlot(byte[] hash)
        {
            this.SetSpecialSlotAtIndex(-2, hash);
        }

        public void UpdateResourceDirectoryPlistSlot(byte[] hash)
        {
            this.SetSpecialSlotAtIndex(-3, hash);
        }

        /// <summary>
        /// Slot -5 lines up with EntitlementBlob's index type 5, just as slot -7 below matches
        /// EntitlementDERBlob's 7.
        /// </summary>
        public void UpdateEntitlementsPlistSlot(byte[] hash)
        {
            this.SetSpecialSlotAtIndex(-5, hash);
        }

        public void UpdateDerEntitlementsPlistSlot(byte[] hash)
        {
            this.SetSpecialSlotAtIndex(-7, hash);
        }

        /// <summary>
        /// Maps a negative slot number to its stored array position by adding NumberOfSpecialSlots:
        /// with 7 slots, -1 goes to index 6 and -7 to index 0. Throws when hash is null or its
        /// length differs from HashSize.
        /// </summary>
        private void SetSpecialSlotAtIndex(Int32 index, Byte[] hash)
        {
            if (hash == null)
            {
                throw new ArgumentNullException("hash");
            }

            if (hash.Length != HashSize)
            {
                throw new AppleSigningException(String.Format("Hash size is incorrect. Actual hash size - {0}. Expected hash size - {1}", hash.Length, HashSize));
            }

            // A slot number below -NumberOfSpecialSlots gives a negative index and throws
            // IndexOutOfRangeException, so slot -7 needs at least 7 special slots.
            SpecialSlots[index + NumberOfSpecialSlots] = hash;
        }

        /// <summary>
        /// Multi-line dump of the header fields and strings; the hashes, CodeLimit64 and exec
        /// segment fields are not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Version: {0}", Version));
            sb.AppendLine(string.Format("Flags: {0}", Flags));
            sb.AppendLine(string.Format("HashOffset: {0}", HashOffset));
            sb.AppendLine(string.Format("IdentOffset: {0}", IdentOffset));
            sb.AppendLine(string.Format("NumberOfSpecialSlots: {0}", NumberOfSpecialSlots));
            sb.AppendLine(string.Format("NumberOfCodeSlots: {0}", NumberOfCodeSlots));
            sb.AppendLine(string.Format("CodeLimit: {0}", CodeLimit));
            sb.AppendLine(string.Format("HashSize: {0}", HashSize));
            sb.AppendLine(string.Format("HashType: {0}", HashType));
            sb.AppendLine(string.Format("Spare1: {0}", Spare1));
            sb.AppendLine(string.Format("PageSize: {0}", PageSize));
            sb.AppendLine(string.Format("Spare2: {0}", Spare2));
            sb.AppendLine(string.Format("ScatterOffset: {0}", ScatterOffset));
            sb.AppendLine(string.Format("TeamIDOffset: {0}", TeamIDOffset));
            sb.AppendLine(string.Format("Spare3: {0}", Spare3));
            sb.AppendLine("TeamID: " + TeamID);
            sb.AppendLine("Ident: " + Ident);

            return sb.ToString();
        }

        /// <summary>
        /// Returns SHA-1 when HashSize equals the SHA-1 size constant, otherwise SHA-256; each
        /// access creates a new instance and stores it in hashAlgorithm.
        /// </summary>
        public HashAlgorithm HashAlgorithm
        {
            get
            {
                return this.HashSize == selroRa.Core.HashSize.Sha1
                    ? (this.hashAlgorithm = new SHA1CryptoServiceProvider())
                    : (this.hashAlgorithm = new SHA256CryptoServiceProvider());
            }
        }
    }
}

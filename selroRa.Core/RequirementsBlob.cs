using System;
using System.IO;
using System.Linq;

namespace selroRa.Core
{
    public class RequirementBlob : BaseBlob
    {
        public override CodeSignatureMagic Magic
        {
            get { return CodeSignatureMagic.CSMAGIC_REQUIREMENT; }
        }

        public RequirementBlob(Int32 offset, Int32 length, Byte[] blobData) : base(offset, length, blobData)
        {
        }
    }

    public class RequirementsBlob : SuperBlob
    {
        /// <summary>
        /// Values follow the requirement type numbering used in code signatures.
        /// kSecInvalidRequirementType is implicitly 6.
        /// </summary>
        private enum RequirementType
        {
            kSecHostRequirementType = 1,    /* what hosts may run us */
            kSecGuestRequirementType = 2,   /* what guests we may run */
            kSecDesignatedRequirementType = 3, /* designated requirement */
            kSecLibraryRequirementType = 4, /* what libraries we may link against */
            kSecPluginRequirementType = 5,  /* what plug-ins we may load */
            kSecInvalidRequirementType, /* invalid type of Requirement (must be last!) */

            kSecRequirementTypeCount = kSecInvalidRequirementType,
        }

        enum CertificatePosition
        {
            leafCert = 0,
            anchorCert = -1,
            certSlot1 = 1
        }

        private enum MatchOperation
        {
            matchExists,            // anything but explicit "false"
            matchEqual,             // equal (CFEqual)
            matchContains,          // partial match (substring)
            matchBeginsWith,        // partial match of initial substring (substring, but anchored at start)
            matchEndsWith,          // partial match of final substring (FILENAME contains ".app" as in "xyzzy.app")
            matchLessThan,          // ordered less than
            matchGreaterThan,       // ordered greater than
            matchLessEqual,         // ordered less than or equal to
            matchGreaterEqual       // ordered greater than or equal to
        }

        private enum Kind
        {
            /* Opcodes with explicit operands are written this way... */
            exprForm = 1,			/* expression closes with ExprOp */
        }

        private enum ExprOp
        {
            /* basic operators */
            opFalse,	/* unconditionally false */
            opTrue,		/* unconditionally true */
            opIdent,	/* match canonical code [string] */
            opAppleAnchor,	/* signed by Apple as Apple's product */
            opAnchorHash,	/* match anchor [cert hash] */
            opInfoKeyValue,	/* *legacy* - use opInfoKeyField [key; value] */
            opAnd,		/* binary prefix expr AND expr [expr; expr] */
            opOr,		/* binary prefix expr OR expr [expr; expr] */
            opCDHash,	/* match hash of CodeDirectory directly [cd hash] */
            opNot,		/* logical inverse [expr] */
            opInfoKeyField,	/* Info.plist key field [string; match suffix] */
            opCertField,	/* Certificate field [cert index; field name; match suffix] */
            opTrustedCert,	/* require trust settings to approve one particular cert [cert index]*/
            opTrustedCerts,	/* require trust settings to approve the cert chain */
            opCertGeneric,	/* Certificate component by OID [cert index; oid; match suffix] */
            opAppleGenericAnchor, /* signed by Apple in any capacity */
            opEntitlementField,	/* entitlement dictionary field [string; match suffix] */
            opCertPolicy,	/* Certificate policy by OID [cert index; oid; match suffix] */
            opNamedAnchor,	/* named anchor type */
            opNamedCode,	/* named subroutine */
            exprOpCount		/* (total opcode count in use) */
        }

        public override int IndexType
        {
            // Always 2. The setter forwards to base but never changes what this getter returns.
            get { return 0x2; }
            set { base.IndexType = value; }
        }

        public override CodeSignatureMagic Magic
        {
            get { return CodeSignatureMagic.CSMAGIC_REQUIREMENTS; }
        }

        public RequirementsBlob(Int32 offset, Int32 length, Byte[] blobData) : base(offset, length, blobData)
        {
        }

        /// <summary>
        /// Builds a requirements superblob with one designated requirement. The identifier must
        /// equal bundleIdentifier, the generic anchor must hold, the leaf subject CN must equal
        /// certificateFriendlyName, and the component named by appleCertIdentifier must exist in
        /// the certificate at slot 1.
        /// </summary>
        public static RequirementsBlob EmitEmptyBlob(String bundleIdentifier, string certificateFriendlyName)
        {
            // Null or empty strings are rejected, because they would produce an unusable
            // requirement.
            if (String.IsNullOrEmpty(bundleIdentifier))
            {
                throw new ArgumentException("bundleIdentifier");
            }

            if (string.IsNullOrEmpty(certificateFriendlyName))
            {
                throw new ArgumentException("certificateFriendlyName");
            }

            // Code signature structures are big-endian, so every integer here is written that way.
            using (EndianessAwareWriter writer = new EndianessAwareWriter(new MemoryStream(), Endianess.BigEndian, false))
            {
                /// Requirements blob
                writer.WriteUInt32((UInt32)CodeSignatureMagic.CSMAGIC_REQUIREMENTS); // 4 bytes magic
                // Placeholder, patched once the total size is known.
                var lengthJumpPosition = writer.BaseStream.Position;
                writer.WriteInt32(0); // 4 bytes length
                var blobCount = 1;
                writer.WriteInt32(blobCount); // 4 bytes blob count
                var requirementsType = 3; // designated stored in a raw blob (https://developer.apple.com/library/mac/documentation/Security/Conceptual/CodeSigningGuide/Procedures/Procedures.html)
                writer.WriteInt32(requirementsType);
                // After magic, length, count and type, the position is 16. The offset written is
                // 20, where the requirement blob starts right after this field.
                writer.WriteInt32((Int32)writer.BaseStream.Position + 4);
                Int32 startRequirementBlob = (Int32)writer.BaseStream.Position;

                /// Requirement blob
                writer.WriteUInt32((UInt32)CodeSignatureMagic.CSMAGIC_REQUIREMENT);
                var requirementLengthJumpPosition = writer.BaseStream.Position;
                writer.WriteUInt32(0); // length
                // Opcodes are prefix-ordered. opAnd(ident, opAnd(anchor, opAnd(certField,
                // certGeneric))) is encoded purely by this sequence, so reordering lines changes
                // the expression.
                writer.WriteInt32((Int32)Kind.exprForm);
                writer.WriteInt32((Int32)ExprOp.opAnd);
                writer.WriteInt32((Int32)ExprOp.opIdent);
                writer.WriteStringAligned(bundleIdentifier);

                writer.WriteInt32((Int32)ExprOp.opAnd);
                writer.WriteInt32((Int32)ExprOp.opAppleGenericAnchor);
                writer.WriteInt32((Int32)ExprOp.opAnd);
                writer.WriteInt32((Int32)ExprOp.opCertField);
                writer.WriteInt32((Int32)CertificatePosition.leafCert);
                writer.WriteStringAligned("subject.CN");
                writer.WriteInt32((Int32)MatchOperation.matchEqual);
                writer.WriteStringAligned(certificateFriendlyName);
                writer.WriteInt32((Int32)ExprOp.opCertGeneric);
                writer.WriteInt32((Int32)CertificatePosition.certSlot1);
                byte[] appleCertIdentifier = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x63, 0x64, 0x6, 0x2, 0x1 };
                // Aligned writes pad to four bytes so the following opcode stays word-aligned.
                writer.WriteBytesAligned(appleCertIdentifier);
                writer.WriteInt32((Int32)MatchOperation.matchExists);

                // The requirement length counts from its own magic at offset 20, so its magic and
                // length fields are included.
                Int64 blobLength = writer.BaseStream.Position - startRequirementBlob;
                writer.JumpToWriteAndGetBack(requirementLengthJumpPosition, () => writer.WriteInt32((Int32)blobLength));

                // lengthJumpPosition is 4, so this equals the current position: the whole
                // superblob size, magic included.
                Int32 length = (Int32)(writer.BaseStream.Position - lengthJumpPosition + 4);
                writer.JumpToWriteAndGetBack(lengthJumpPosition, () => writer.WriteInt32(length));

                var blobIndex = new BlobIndexEntry[blobCount];
                // Offset 20 must equal the offset written into the stream above.
                blobIndex[0] = new BlobIndexEntry
                {
                    Type = requirementsType,
                    Offset = startRequirementBlob
                };

                var blobData = ((MemoryStream)writer.BaseStream).ToArray();
                var requirementsBlob = new RequirementsBlob(0, blobData.Length, blobData);
                // ParseSubBlobs reads through BlobIndex, so the index must be set first.
                requirementsBlob.BlobIndex = blobIndex;
                requirementsBlob.ParseSubBlobs();
                return requirementsBlob;
            }
        }
    }
}

/*
 * Finds the arm64 slice of a Mach-O executable, decodes its code signature superblob and rewrites
 * that signature for a new bundle identifier, team, entitlements and special-slot hashes. The
 * constructor loads the file through MachOReader with thinning on, so a fat file is rewritten on
 * disk as only its arm64 slice. It then decodes the existing blob, and if decoding throws, the
 * signature is stripped instead. Resign edits the decoded blob in place: entitlements (app bundles
 * only), identifiers and special slots. It then asks the CodeDirectorySigner for a new signature,
 * stores it in the blob wrapper and writes the whole blob back. After each file change,
 * UpdateArm64MachO reloads the MachO so the cached load commands and offsets match the bytes on
 * disk.
 */
using System;
using System.Linq;

namespace selroRa.Core
{
    public class Executable : ISignable
    {
        /// <summary>
        /// First code-signature load command of the current arm64 slice, or null when there is
        /// none; refreshed on every reload.
        /// </summary>
        private CodeSignatureSegment codeSignatureSegment;
        /// <summary>
        /// Decoded superblob that Resign edits in place; stays null when the file is unsigned or
        /// when decoding failed.
        /// </summary>
        private CodeSignatureBlob codeSignatureBlob;

        public Executable(string executablePath)
        {
            // Null or empty paths are rejected before any file is touched.
            if (string.IsNullOrEmpty(executablePath))
            {
                throw new ArgumentException(nameof(executablePath));
            }

            ExecutablePath = executablePath;
            // Has to run before the null check below, because it is what sets Arm64MachO and
            // codeSignatureSegment; it throws AppleSigningException when no arm64 slice exists.
            UpdateArm64MachO();
            if (codeSignatureSegment != null)
            {
                // Any exception from decoding, not only format errors, leads to stripping, and
                // codeSignatureBlob then stays null.
                try
                {
                    codeSignatureBlob = CodeSignatureBlob.Decode(codeSignatureSegment);
                }
                catch (Exception)
                {
                    RemoveSignature(); //Scrap the old codesign blob as it's not readable
                }
            }
        }

        public MachO Arm64MachO { get; private set; }

        public string ExecutablePath { get; private set; }

        /// <summary>
        /// Reflects the most recent reload of the file, not the decoded blob.
        /// </summary>
        public bool Signed => codeSignatureSegment != null;

        /// <summary>
        /// Rewrites the file without the signature payload, then reloads, because the old MachO's
        /// offsets describe the previous bytes.
        /// </summary>
        public void RemoveSignature()
        {
            Arm64MachO.RemoveCodeSignature(codeSignatureSegment);
            UpdateArm64MachO();
        }

        /// <summary>
        /// Entitlements are handled first because UpdateEntitlementsBlob stores their hashes in
        /// resignData.SpecialSlotsData, which the shared Resign then writes into the code
        /// directories.
        /// </summary>
        public void Resign(CodeDirectorySigner codeDirectorySigner, AppBundleResignData resignData)
        {
            if (codeDirectorySigner == null)
            {
                throw new ArgumentNullException(nameof(codeDirectorySigner));
            }

            if (resignData == null)
            {
                throw new ArgumentNullException(nameof(resignData));
            }

            UpdateEntitlementsBlob(codeSignatureBlob, resignData);
            // First team identifier prefix from the profile, or null when it lists none.
            var teamId = resignData.ProvisioningProfile.TeamIdentifierPrefix.FirstOrDefault();
            UpdateIdentifiers(teamId, resignData.BundleIdentifier, codeSignatureBlob);
            // The cast selects the private overload, which does the signing and writing shared by
            // both bundle kinds.
            Resign(codeDirectorySigner, (ResignData)resignData);
        }

        /// <summary>
        /// Framework bundles leave the entitlement blobs untouched; only the identifiers change
        /// before the shared signing step.
        /// </summary>
        public void Resign(CodeDirectorySigner codeDirectorySigner, FrameworkBundleResignData resignData)
        {
            var teamId = resignData.ProvisioningProfile.TeamIdentifierPrefix.FirstOrDefault();
            UpdateIdentifiers(teamId, resignData.BundleIdentifier, codeSignatureBlob);
            Resign(codeDirectorySigner, (ResignData)resignData);
        }

        private void UpdateArm64MachO()
        {
            // Passing true makes a fat file be rewritten on disk as its arm64 slice alone, so the
            // returned MachO describes a thin file.
            var machOs = MachOReader.Load(ExecutablePath, true, Core.CPUType.CPU_TYPE_ARM64);
            Arm64MachO = machOs.FirstOrDefault(m => m.CPUType == Core.CPUType.CPU_TYPE_ARM64);
            if (Arm64MachO == null)
            {
                throw new AppleSigningException("No arm64 mach-O found in application bundle at path: " + ExecutablePath);
            }

            // Null here means the slice has no code-signature load command, which makes Signed
            // false.
            codeSignatureSegment = Arm64MachO.GetCommandsOfType<CodeSignatureSegment>().FirstOrDefault();
        }

        /// <summary>
        /// Replaces the payload at the existing DataOff when signed, otherwise appends a new load
        /// command and payload, then reloads so later calls see the new layout.
        /// </summary>
        private void ApplyNewSignature(CodeSignatureBlob codeSignature)
        {
            if (Signed)
            {
                Arm64MachO.ReplaceCodeSignature(codeSignature, (int)codeSignatureSegment.DataOff);
            }
            else
            {
                Arm64MachO.AddCodeSignature(codeSignature);
            }
            UpdateArm64MachO();
        }

        /// <summary>
        /// Special slots have to be written before signing, because the code directory bytes, slot
        /// hashes included, are what the signer hashes. The new signature then goes into the blob
        /// wrapper, and the whole blob is written to the file.
        /// </summary>
        private void Resign(CodeDirectorySigner codeDirectorySigner, ResignData resignData)
        {
            UpdateSpecialSlots(resignData.SpecialSlotsData, codeSignatureBlob);
            var signature = GenerateNewSignature(codeDirectorySigner, codeSignatureBlob);
            //WTF? For some reason, there is always exactly one blob wrapper blob in codesign blob
            var blobWrapper =
                codeSignatureBlob.SubBlobs.FirstOrDefault(b => b.Magic == CodeSignatureMagic.CSMAGIC_BLOBWRAPPER);
            // A missing wrapper aborts before anything is written, so the file is left as it was.
            if (blobWrapper == null)
            {
                throw new AppleSigningException("Initial signature is malformed: no blob wrapper found in the initial signature");
            }

            blobWrapper.OriginalBlobData = signature;
            // Length is kept in step with the new bytes so the emitted superblob sizes this entry
            // correctly.
            blobWrapper.Length = signature.Length;
            ApplyNewSignature(codeSignatureBlob);
        }

        /// <summary>
        /// Every code directory, SHA-1 and SHA-256 alike, gets the same team ID and identifier.
        /// </summary>
        private void UpdateIdentifiers(string teamID, string bundleIdentifier, CodeSignatureBlob codeSignature)
        {
            foreach (CodeDirectory codeDirectory in codeSignature.SubBlobs.OfType<CodeDirectory>())
            {
                codeDirectory.TeamID = teamID;
                codeDirectory.Ident = bundleIdentifier;
            }
        }

        /// <summary>
        /// The XML entitlements blob is required and its hashes are always replaced. The DER blob
        /// is optional, and when it is absent DerEntitlements keeps whatever value it already had.
        /// </summary>
        private void UpdateEntitlementsBlob(CodeSignatureBlob codeSignature, AppBundleResignData resignData)
        {
            var entitlementData = GetEntitlementData(codeSignature, resignData, CodeSignatureMagic.CSMAGIC_ENTITLEMENT);
            // GetHashCodes gives a pair whose Item1 feeds SHA-1 directories and Item2 SHA-256
            // directories, as UpdateSpecialSlots reads them.
            resignData.SpecialSlotsData.Entitlements = resignData.SpecialSlotsData.GetHashCodes(entitlementData);
            var derEntitlementData = GetEntitlementData(codeSignature, resignData, CodeSignatureMagic.CSMAGIC_ENTITLEMENTDER, false);
            if (derEntitlementData == null) return;
            resignData.SpecialSlotsData.DerEntitlements = resignData.SpecialSlotsData.GetHashCodes(derEntitlementData);
        }

        /// <summary>
        /// Finds the first sub-blob with the given magic and overwrites its Plist with the profile
        /// entitlements. It returns the reserialized bytes, which are what get hashed; a missing
        /// blob, or one of another type, throws when required and otherwise returns null.
        /// </summary>
        private byte[] GetEntitlementData(CodeSignatureBlob codeSignature, AppBundleResignData resignData, CodeSignatureMagic magic, bool required = true)
        {
            var entitlementBlob = codeSignature.SubBlobs.FirstOrDefault(s => s.Magic == magic);
            if (!(entitlementBlob is EntitlementBaseBlob))
            {
                if (required)
                {
                    throw new AppleSigningException($"Initial signature is malformed: no {magic} blob found in the initial signature");
                }
                return null;
            }
            var entitlementBaseBlob = (EntitlementBaseBlob)entitlementBlob;
            //Replace entitlements with the one from provisioning profile
            entitlementBaseBlob.Plist = resignData.Entitlements;
            return entitlementBaseBlob.GetFullData();
        }

        /// <summary>
        /// Picks each directory's hash by its HashSize: Item1 for SHA-1, Item2 for SHA-256.
        /// Entitlement, DER and requirement slots are written only when a hash exists, while the
        /// resource directory and Info.plist slots are always written; directories of any other
        /// hash size are left unchanged.
        /// </summary>
        private void UpdateSpecialSlots(SpecialSlotsData specialSlotsData, CodeSignatureBlob codeSignature)
        {
            var codeDirectories = codeSignature.SubBlobs.OfType<CodeDirectory>();
            foreach (CodeDirectory codeDirectory in codeDirectories)
            {
                switch (codeDirectory.HashSize)
                {
                    case selroRa.Core.HashSize.Sha1:
                        if (specialSlotsData.Entitlements.Item1 != null) codeDirectory.UpdateEntitlementsPlistSlot(specialSlotsData.Entitlements.Item1);
                        if (specialSlotsData.DerEntitlements.Item1 != null) codeDirectory.UpdateDerEntitlementsPlistSlot(specialSlotsData.DerEntitlements.Item1);
                        if (specialSlotsData.InternalRequirements.Item1 != null) codeDirectory.UpdateInternalRequirementsSlot(specialSlotsData.InternalRequirements.Item1);
                        codeDirectory.UpdateResourceDirectoryPlistSlot(specialSlotsData.ResourceDirectory.Item1);
                        codeDirectory.UpdateInfoPlistSlot(specialSlotsData.BoundInfoPlist.Item1);
                        break;
                    case selroRa.Core.HashSize.Sha256:
                        if (specialSlotsData.Entitlements.Item2 != null) codeDirectory.UpdateEntitlementsPlistSlot(specialSlotsData.Entitlements.Item2);
                        if (specialSlotsData.DerEntitlements.Item2 != null) codeDirectory.UpdateDerEntitlementsPlistSlot(specialSlotsData.DerEntitlements.Item2);
                        if (specialSlotsData.InternalRequirements.Item2 != null) codeDirectory.UpdateInternalRequirementsSlot(specialSlotsData.InternalRequirements.Item2);
                        codeDirectory.UpdateResourceDirectoryPlistSlot(specialSlotsData.ResourceDirectory.Item2);
                        codeDirectory.UpdateInfoPlistSlot(specialSlotsData.BoundInfoPlist.Item2);
                        break;
                }
            }
        }

        /// <summary>
        /// Serializes both code directories and hands the SHA-1 directory bytes, plus hash strings
        /// of the SHA-1 and SHA-256 directories, to the signer.
        /// </summary>
        private byte[] GenerateNewSignature(CodeDirectorySigner codeDirectorySigner, CodeSignatureBlob codeSignature)
        {
            var codeDirectories = codeSignature.SubBlobs.OfType<CodeDirectory>();
            // One or two directories are accepted; for example, three directories, or none, throw
            // before signing.
            if (!codeDirectories.Any() || codeDirectories.Count() > 2)
            {
                throw new AppleSigningException("Initial signature is malformed: either there were no code directories or there were too many of them");
            }

            var sha1CodeDirectory = codeDirectories.FirstOrDefault(cd => cd.HashSize == HashSize.Sha1);
            var sha1CodeDirectoryData = sha1CodeDirectory.GetFullData();
            var sha256CodeDirectory = codeDirectories.FirstOrDefault(cd => cd.HashSize == HashSize.Sha256);
            var sha256CodeDirectoryData = sha256CodeDirectory.GetFullData();

            var newSignature = codeDirectorySigner.GenerateSignature(sha1CodeDirectoryData, CryptoUtils.GetSha1HashString(sha1CodeDirectoryData), CryptoUtils.GetSha256HashString(sha256CodeDirectoryData));
            return newSignature;
        }
    }
}

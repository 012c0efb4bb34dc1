using System;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using selroRa.Core;
using Xunit;

namespace Security.Tests.SelroRaCore
{
    /// <summary>
    /// IClassFixture shares one Fixtures instance across all tests in this class.
    /// </summary>
    public class SelroRaCoreTests : IClassFixture<Fixtures>
    {
        private readonly Fixtures fixtures;

        public SelroRaCoreTests(Fixtures fixtures)
        {
            this.fixtures = fixtures;
        }

        /// <summary>
        /// Re-signs through the example, frameworks first, then the app; returns the output .app.
        /// </summary>
        private string Resign(string archivePath)
        {
            var output = Path.Combine(fixtures.NewFolder(), "Signed.app");
            // Main returns 0 on success. The arguments are archive, profile, certificate, password
            // and output path.
            Assert.Equal(0, selroRa.Core.Example.Program.Main(new[] { archivePath, fixtures.ProfilePath, fixtures.CertificatePath, Fixtures.Password, output }));
            return output;
        }

        private static CodeSignatureBlob ReadSignature(string executablePath)
        {
            // Single fails unless exactly one ARM64 image and one signature command are found.
            var machO = MachOReader.Load(executablePath, true, CPUType.CPU_TYPE_ARM64).Single();
            return CodeSignatureBlob.Decode(machO.GetCommandsOfType<CodeSignatureSegment>().Single());
        }

        private static byte[] Slot(CodeDirectory codeDirectory, int index)
        {
            // Special slots are stored with negative indices shifted up by the slot count. With 7
            // special slots, index -1 maps to element 6 and -7 maps to element 0.
            return codeDirectory.SpecialSlots[index + codeDirectory.NumberOfSpecialSlots];
        }

        private static byte[] Hash(CodeDirectory codeDirectory, byte[] data)
        {
            // Each directory's slots are compared using the algorithm that directory declares.
            return codeDirectory.HashSize == HashSize.Sha1 ? SHA1.HashData(data) : SHA256.HashData(data);
        }

        private string MakeIpa(string appPath)
        {
            var folder = fixtures.NewFolder();
            // An .ipa holds the app under Payload/.
            new DirectoryInfo(appPath).CopyToRecursively(Path.Combine(folder, "Payload", "Test.app"));
            var ipa = Path.Combine(fixtures.NewFolder(), "Test.ipa");
            Fixtures.Zip(folder, ipa);
            return ipa;
        }

        [Fact]
        public void ResignsAnAppWithItsFramework()
        {
            // Starting from a signed app means re-signing has to replace an existing signature
            // rather than add one.
            var output = Resign(MakeIpa(fixtures.CreateSignedApp(fixtures.NewFolder())));

            var signature = ReadSignature(Path.Combine(output, "Test"));
            var codeDirectories = signature.SubBlobs.OfType<CodeDirectory>().ToList();
            Assert.Equal(2, codeDirectories.Count);
            var entitlementsBlob = signature.SubBlobs.OfType<EntitlementBlob>().Single();
            var derBlob = signature.SubBlobs.OfType<EntitlementDERBlob>().Single();
            var infoPlist = File.ReadAllBytes(Path.Combine(output, "Info.plist"));
            var codeResources = File.ReadAllBytes(Path.Combine(output, "_CodeSignature", "CodeResources"));
            foreach (var codeDirectory in codeDirectories)
            {
                Assert.Equal(Fixtures.BundleId, codeDirectory.Ident);
                Assert.Equal(Fixtures.TeamId, codeDirectory.TeamID);
                // Each special slot holds the hash of the full blob, header included, computed
                // with that directory's own hash algorithm.
                Assert.Equal(Hash(codeDirectory, infoPlist), Slot(codeDirectory, -1));
                Assert.Equal(Hash(codeDirectory, codeResources), Slot(codeDirectory, -3));
                Assert.Equal(Hash(codeDirectory, entitlementsBlob.GetFullData()), Slot(codeDirectory, -5));
                Assert.Equal(Hash(codeDirectory, derBlob.GetFullData()), Slot(codeDirectory, -7));
            }

            var sha1CodeDirectory = codeDirectories.Single(cd => cd.HashSize == HashSize.Sha1).GetFullData();
            var sha256CodeDirectory = codeDirectories.Single(cd => cd.HashSize == HashSize.Sha256).GetFullData();
            // The CMS is detached and its content is the full SHA-1 code directory.
            // CheckSignature(true) verifies only the signature value, not the certificate chain.
            var cms = new SignedCms(new ContentInfo(sha1CodeDirectory), true);
            cms.Decode(signature.SubBlobs.OfType<BlobWrapper>().Single().OriginalBlobData);
            cms.CheckSignature(true);
            var cdhashesAttribute = cms.SignerInfos[0].SignedAttributes.Cast<CryptographicAttributeObject>()
                .Single(a => a.Oid.Value == "1.2.840.113635.100.9.1").Values[0].RawData;
            // The attribute value is a DER octet string wrapping a plist whose "cdhashes" array
            // holds one hash per code directory.
            var cdhashes = ((PDictionary)PObject.FromStream(new MemoryStream(AsnDecoder.ReadOctetString(cdhashesAttribute, AsnEncodingRules.DER, out _))))
                .GetArray("cdhashes").Cast<PData>().Select(d => d.Value).ToList();
            Assert.Equal(SHA1.HashData(sha1CodeDirectory), cdhashes[0]);
            // The second cdhash is the SHA-256 of its code directory truncated to 20 bytes, the
            // same length as the SHA-1 entry. The entries follow the code directory order, SHA-1
            // first.
            Assert.Equal(SHA256.HashData(sha256CodeDirectory).Take(20), cdhashes[1]);

            var entitlements = entitlementsBlob.Plist;
            Assert.Equal(Fixtures.TeamId + "." + Fixtures.BundleId, entitlements.GetString("application-identifier"));
            Assert.Equal(Fixtures.TeamId + ".shared", ((PString)entitlements.GetArray("keychain-access-groups").Single()).Value);
            Assert.True((PBoolean)entitlements["get-task-allow"]);
            // Entitlements the profile does not grant must not survive re-signing.
            Assert.False(entitlements.ContainsKey("com.apple.developer.not-granted"));

            // The framework is signed under the app's bundle id with ".X" appended.
            var frameworkSignature = ReadSignature(Path.Combine(output, "Frameworks", "X.framework", "X"));
            Assert.All(frameworkSignature.SubBlobs.OfType<CodeDirectory>(), cd =>
            {
                Assert.Equal(Fixtures.BundleId + ".X", cd.Ident);
                Assert.Equal(Fixtures.TeamId, cd.TeamID);
            });

            var withoutDer = fixtures.CreateSignedApp(fixtures.NewFolder(), withDerEntitlements: false);
            // A bare .app folder is passed here, and an entitlements blob absent from the input
            // must not be added.
            var resigned = ReadSignature(Path.Combine(Resign(withoutDer), "Test"));
            Assert.Empty(resigned.SubBlobs.OfType<EntitlementDERBlob>());
            Assert.All(resigned.SubBlobs.OfType<CodeDirectory>(), cd => Assert.Equal(Fixtures.TeamId, cd.TeamID));

            var larger = fixtures.CreateSignedApp(fixtures.NewFolder());
            // A 200-character group makes the entitlements larger than those in the original
            // signature, which forces the signature to grow. $(TeamIdentifierPrefix) expands to
            // the team id followed by a dot.
            var group = new string('g', 200);
            Fixtures.WritePlist(Path.Combine(larger, "Entitlements.plist"), ("keychain-access-groups", new PArray { new PString("$(TeamIdentifierPrefix)" + group) }));
            var grown = ReadSignature(Path.Combine(Resign(larger), "Test")).SubBlobs.OfType<EntitlementBlob>().Single().Plist;
            Assert.Equal(Fixtures.TeamId + "." + group, ((PString)grown.GetArray("keychain-access-groups").Single()).Value);
        }

        [Fact]
        public void OpensArchives()
        {
            var appPath = fixtures.CreateUnsignedApp(fixtures.NewFolder());
            var zipFolder = fixtures.NewFolder();
            var zip = Path.Combine(fixtures.NewFolder(), "Test.zip");
            new DirectoryInfo(appPath).CopyToRecursively(Path.Combine(zipFolder, "Test.app"));
            Fixtures.Zip(zipFolder, zip);

            // Three input forms are covered: an .ipa with Payload/, a zip with the .app at its top
            // level, and an unpacked .app folder.
            foreach (var archivePath in new[] { MakeIpa(appPath), zip, appPath })
            {
                var bundle = new ArchiveFactory().GetArchiveFromPath(archivePath).UnarchiveToTemporaryDirectory();
                Assert.Equal(Fixtures.BundleId, bundle.BundleIdentifier);
                bundle.UpdateCodeResources();
                var files2 = (PDictionary)PDictionary.FromFile(bundle.CodeResourcesPath)["files2"];
                Assert.True(files2.ContainsKey("Frameworks/X.framework/Info.plist"));
                Assert.True(files2.ContainsKey("assets/data.txt"));
            }

            var empty = fixtures.NewFolder();
            File.WriteAllText(Path.Combine(empty, "readme.txt"), "no app");
            var noApp = Path.Combine(fixtures.NewFolder(), "none.zip");
            Fixtures.Zip(empty, noApp);
            var noAppError = Assert.Throws<AppleSigningException>(() => new ArchiveFactory().GetArchiveFromPath(noApp).UnarchiveToTemporaryDirectory());
            Assert.Contains("no applications", noAppError.Message);

            var twoApps = fixtures.NewFolder();
            fixtures.CreateUnsignedApp(twoApps, "One.app");
            fixtures.CreateUnsignedApp(twoApps, "Two.app");
            var twoAppsZip = Path.Combine(fixtures.NewFolder(), "two.zip");
            Fixtures.Zip(twoApps, twoAppsZip);
            var twoAppsError = Assert.Throws<AppleSigningException>(() => new ArchiveFactory().GetArchiveFromPath(twoAppsZip).UnarchiveToTemporaryDirectory());
            Assert.Contains("multiple applications", twoAppsError.Message);

            var noPlatforms = fixtures.CreateUnsignedApp(fixtures.NewFolder(), supportedPlatforms: false);
            var platformsError = Assert.Throws<AppleSigningException>(() => new ApplicationBundle(noPlatforms));
            Assert.Contains("CFBundleSupportedPlatforms", platformsError.Message);

            Assert.Throws<MissingInfoPlistException>(() => new ApplicationBundle(fixtures.NewFolder()));
            // A path that is neither an archive nor a bundle yields null instead of throwing.
            Assert.Null(new ArchiveFactory().GetArchiveFromPath(Path.Combine(empty, "readme.txt")));
        }

        [Fact]
        public void SealsResources()
        {
            var app = new ApplicationBundle(fixtures.CreateUnsignedApp(fixtures.NewFolder()));
            // Sealing twice and then resealing in place must still give the expected seal. The
            // seal excludes _CodeSignature and the main executable.
            app.UpdateCodeResources();
            app.UpdateCodeResources();
            new CodeResources().MakeSeal(app.Path, app.Path);

            var seal = PDictionary.FromFile(app.CodeResourcesPath);
            var files = (PDictionary)seal["files"];
            var files2 = (PDictionary)seal["files2"];

            Assert.Equal(SHA1.HashData(File.ReadAllBytes(app.InfoPlistPath)), ((PData)files["Info.plist"]).Value);
            // Info.plist is sealed only in the legacy "files" list.
            Assert.False(files2.ContainsKey("Info.plist"));
            var data = File.ReadAllBytes(Path.Combine(app.Path, "assets", "data.txt"));
            var data2 = (PDictionary)files2["assets/data.txt"];
            Assert.Equal(SHA1.HashData(data), ((PData)data2["hash"]).Value);
            Assert.Equal(SHA256.HashData(data), ((PData)data2["hash2"]).Value);

            var localized = (PDictionary)files["en.lproj/Localizable.strings"];
            // Localized resources are marked optional in both lists.
            Assert.True((PBoolean)localized["optional"]);
            Assert.True((PBoolean)((PDictionary)files2["en.lproj/Localizable.strings"])["optional"]);

            foreach (var list in new[] { files, files2 })
            {
                Assert.False(list.ContainsKey("Test"));
                Assert.DoesNotContain(list, pair => pair.Key.StartsWith("_CodeSignature"));
            }
        }

        [Fact]
        public void UpdatesEntitlements()
        {
            var appPath = fixtures.CreateUnsignedApp(fixtures.NewFolder());
            var app = new ApplicationBundle(appPath);
            using (var profile = MobileProvision.LoadFromFile(fixtures.ProfilePath))
            {
                app.SetProvisioningProfile(profile);
            }

            var fromProfile = app.UpdateEntitlements();
            Assert.Equal(Fixtures.TeamId + ".*", fromProfile.GetString("application-identifier"));
            // The profile-derived entitlements are also written to disk, with three entries.
            Assert.Equal(3, PDictionary.FromFile(app.EntitlementsPath).Count);

            Fixtures.WritePlist(app.EntitlementsPath,
                ("application-identifier", new PString("$(AppIdentifierPrefix)$(CFBundleIdentifier)")),
                ("get-task-allow", new PBoolean(false)),
                ("aps-environment", new PString("development")));
            // Keys the profile does not hold, such as aps-environment, are dropped. Variables are
            // expanded, values from the file win, and missing profile keys are added.
            var merged = app.UpdateEntitlements();
            Assert.Equal(new[] { "application-identifier", "get-task-allow", "keychain-access-groups" }, merged.Select(p => p.Key));
            Assert.Equal("TEAMID.com.test.app", merged.GetString("application-identifier"));
            Assert.False((PBoolean)merged["get-task-allow"]);
            Assert.Equal("TEAMID.*", ((PString)merged.GetArray("keychain-access-groups").Single()).Value);

            var dictionary = new PDictionary();
            dictionary.Add("key3", new PNumber(42));
            dictionary.Add("key", new PBoolean(false));
            dictionary.Add("key2", new PBoolean(true));
            // Keys are inserted out of alphabetical order, so the fixed expected bytes also pin
            // the key order the DER writer emits.
            Assert.Equal("70250201 01B02030 080C036B 65790101 0030090C 046B6579 320101FF 30090C04 6B657933 02012A".Replace(" ", ""),
                Convert.ToHexString(dictionary.ToByteArray(PropertyListFormat.Der)));
            // An empty dictionary still encodes to a non-empty header.
            Assert.Equal("7005020101B000", Convert.ToHexString(new PDictionary().ToByteArray(PropertyListFormat.Der)));
        }

        [Fact]
        public void ReadsAndRewritesMachOFiles()
        {
            var folder = fixtures.NewFolder();
            var thin = Fixtures.MachO();
            var fat = Path.Combine(folder, "fat");
            File.WriteAllBytes(fat, Fixtures.FatMachO(thin));
            var executable = new Executable(fat);
            Assert.False(executable.Signed);
            // Opening a fat file rewrites it on disk to its ARM64 slice, so the file then matches
            // the thin image byte for byte.
            Assert.Equal(thin, File.ReadAllBytes(fat));
            var section = executable.Arm64MachO.GetCommandsOfType<Segment>().First().Sections.Single();
            Assert.Equal("__text", section.Name);
            // The fixture places the 16-byte __text section at file offset 0x400.
            Assert.Equal(thin.Skip(0x400).Take(16), section.GetData());

            var notMachO = Path.Combine(folder, "text");
            File.WriteAllText(notMachO, "plain text, not a binary");
            // A file that is not Mach-O throws InvalidOperationException. An object file throws a
            // type error that names the file.
            Assert.Throws<InvalidOperationException>(() => new Executable(notMachO));
            var objectFile = Path.Combine(folder, "object.o");
            File.WriteAllBytes(objectFile, Fixtures.MachO(FileType.Object));
            var objectError = Assert.Throws<InvalidMachOTypeException>(() => new Executable(objectFile));
            Assert.Contains("object.o", objectError.Message);

            var appPath = fixtures.CreateSignedApp(fixtures.NewFolder());
            var signed = new Executable(Path.Combine(appPath, "Test"));
            Assert.True(signed.Signed);
            var commands = signed.Arm64MachO.GetCommandsOfType<Command>().Count();
            var signature = CodeSignatureBlob.Decode(signed.Arm64MachO.GetCommandsOfType<CodeSignatureSegment>().Single());
            signed.RemoveSignature();
            var unsigned = new Executable(Path.Combine(appPath, "Test"));
            Assert.False(unsigned.Signed);
            // Removing the signature drops exactly one load command.
            Assert.Equal(commands - 1, unsigned.Arm64MachO.GetCommandsOfType<Command>().Count());

            File.WriteAllBytes(fat, Fixtures.FatMachO(thin));
            // Align is a power of two, so 12 means 4096-byte alignment. Size equals the thin image
            // length, placed at 0x2000 inside the fat file.
            var slice = new MachO(fat, new FatArchHeader { CpuType = CPUType.CPU_TYPE_ARM64, Offset = 0x2000, Size = (uint)thin.Length, Align = 12 }, 28);
            Assert.Equal(thin.Skip(0x400).Take(16), slice.GetCommandsOfType<Segment>().First().Sections.Single().GetData());
            slice.AddCodeSignature(signature);
            var fatBytes = File.ReadAllBytes(fat);
            Assert.Equal(0, BinaryPrimitives.ReadInt32BigEndian(fatBytes.AsSpan(32)));
            // After the signature is appended, the big-endian value at 40 must span from the slice
            // start at 0x2000 to the new end of the file.
            Assert.Equal(fatBytes.Length - 0x2000, BinaryPrimitives.ReadInt32BigEndian(fatBytes.AsSpan(40)));
        }

        [Fact]
        public void EmitsANewSignatureBlob()
        {
            var app = new ApplicationBundle(fixtures.CreateUnsignedApp(fixtures.NewFolder()));
            File.Copy(fixtures.ProfilePath, app.EmbeddedProfilePath);
            using (var signer = fixtures.CreateSigner())
            {
                var appBlob = CodeSignatureBlob.EmitEmptyBlobForArchive(app, new Signer(signer));
                // The app blob has six sub-blobs and the framework's has two fewer.
                Assert.Equal(6, appBlob.NumberOfSubBlobs);
                var requirements = appBlob.SubBlobs.OfType<RequirementsBlob>().Single();
                // The requirements embed the developer name and bundle id as ASCII text.
                Assert.Contains(Fixtures.DeveloperName, Encoding.ASCII.GetString(requirements.EmitBlob()));
                Assert.Contains(Fixtures.BundleId, Encoding.ASCII.GetString(requirements.EmitBlob()));

                var framework = new Framework(Path.Combine(app.Path, "Frameworks", "X.framework"));
                Assert.Equal(4, CodeSignatureBlob.EmitEmptyBlobForArchive(framework, new Signer(signer)).NumberOfSubBlobs);
            }
        }

        [Fact]
        public void ProvidesRootAndIntermediateCertificates()
        {
            using (var provider = new AppleCertificatesProvider())
            {
                foreach (var (organizationalUnit, intermediate) in new[] { ("G3", "Intermediate CA G3"), ("Apple Worldwide Developer Relations", "Intermediate CA") })
                {
                    using (var certificate = Fixtures.CreateCertificate("CN=Dev, OU=" + organizationalUnit + ", O=Test, C=US"))
                    {
                        var chain = provider.GetRootCertificates(certificate).ToList();
                        // The chain is returned root first, then the intermediate matching the OU.
                        Assert.Equal(2, chain.Count);
                        Assert.Contains("Root CA", chain[0].Subject);
                        Assert.EndsWith(intermediate, new X509Issuer(chain[1].SubjectName).CN);
                    }
                }

                using (var other = Fixtures.CreateCertificate("CN=Dev, OU=Other, O=Test, C=US"))
                {
                    // An OU matching neither known form is rejected.
                    Assert.Throws<AppleSigningException>(() => provider.GetRootCertificates(other));
                }
            }

            // The quoted organization contains a comma and must stay one value.
            var issuer = new X509Issuer(new X500DistinguishedName("CN=Some Name, OU=G3, O=\"Some, Org\", C=US"));
            Assert.Equal(("US", "Some, Org", "G3", "Some Name"), (issuer.C, issuer.O, issuer.OU, issuer.CN));
        }

        [Fact]
        public void ReplacesBytes()
        {
            var source = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            // A longer replacement grows the array. Here 10 bytes become 12.
            Assert.Equal(new byte[] { 0, 1, 2, 3, 9, 9, 9, 9, 9, 7, 8, 9 }, source.ReplaceBytes(new byte[] { 4, 5, 6 }, new byte[] { 9, 9, 9, 9, 9 }));
            // The match starts at index 1, after the first 1 fails to begin a match.
            Assert.Equal(new byte[] { 1, 7, 3 }, new byte[] { 1, 1, 2, 3 }.ReplaceBytes(new byte[] { 1, 2 }, new byte[] { 7 }));
            // A partial match (1, 1) that fails must not skip the true match starting one byte
            // later.
            Assert.Equal(new byte[] { 1, 9 }, new byte[] { 1, 1, 1, 2 }.ReplaceBytes(new byte[] { 1, 1, 2 }, new byte[] { 9 }));
            // With no match, the same instance is returned rather than a copy.
            Assert.Same(source, source.ReplaceBytes(new byte[] { 5, 4 }, new byte[] { 1 }));
        }
    }
}

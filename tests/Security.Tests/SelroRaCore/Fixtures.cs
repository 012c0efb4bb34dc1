using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using selroRa.Core;

namespace Security.Tests.SelroRaCore
{
    /// <summary>
    /// Builds the test data in a temporary folder: a minimal arm64 Mach-O, an app around it with
    /// one framework, a self-signed developer certificate (.p12) and a signed profile.
    /// </summary>
    public sealed class Fixtures : IDisposable
    {
        public const string TeamId = "TEAMID";
        public const string BundleId = "com.test.app";
        public const string Password = "secret";
        public const string DeveloperName = "iPhone Developer: Test Person";

        public Fixtures()
        {
            Root = Directory.CreateTempSubdirectory("selroRa-tests-").FullName;
            CertificatePath = Path.Combine(Root, "developer.p12");
            ProfilePath = Path.Combine(Root, "profile.mobileprovision");
            using (var certificate = CreateCertificate("CN=" + DeveloperName + ", OU=G3, O=Test, C=US"))
            {
                File.WriteAllBytes(CertificatePath, certificate.Export(X509ContentType.Pkcs12, Password));
                File.WriteAllBytes(ProfilePath, SignProfile(certificate));
            }
        }

        public string Root { get; }
        public string CertificatePath { get; }
        public string ProfilePath { get; }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        public string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Path.GetRandomFileName())).FullName;
        }

        public CodeDirectorySigner CreateSigner()
        {
            var password = new SecureString();
            foreach (var c in Password) password.AppendChar(c);
            return new CodeDirectorySigner(CertificatePath, password);
        }

        public static X509Certificate2 CreateCertificate(string subject)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
        }

        private static byte[] SignProfile(X509Certificate2 certificate)
        {
            var entitlements = new PDictionary();
            entitlements.Add("application-identifier", new PString(TeamId + ".*"));
            entitlements.Add("get-task-allow", new PBoolean(true));
            entitlements.Add("keychain-access-groups", new PArray { new PString(TeamId + ".*") });
            var profile = new PDictionary();
            profile.Add("Name", new PString("Test profile"));
            profile.Add("Entitlements", entitlements);
            profile.Add("TeamIdentifier", new PArray { new PString(TeamId) });
            profile.Add("TimeToLive", new PNumber(365));
            profile.Add("CreationDate", new PDate(DateTime.UtcNow.Date));

            var cms = new SignedCms(new ContentInfo(profile.ToByteArray(PropertyListFormat.Xml)), false);
            cms.ComputeSignature(new CmsSigner(certificate));
            return cms.Encode();
        }

        /// <summary>
        /// Header, __TEXT with one section, __LINKEDIT, and room after the load commands for one
        /// more command.
        /// </summary>
        public static byte[] MachO(FileType fileType = FileType.Execute)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(0xFEEDFACFu);
                writer.Write((int)CPUType.CPU_TYPE_ARM64);
                writer.Write(0);
                writer.Write((uint)fileType);
                writer.Write(2);
                writer.Write(152 + 72);
                writer.Write(0);
                writer.Write(0);

                WriteSegment(writer, "__TEXT", 0x100000000, 0x1000, 0, 0x1000, 5, 1);
                WriteName(writer, "__text");
                WriteName(writer, "__TEXT");
                writer.Write(0x100000400L);
                writer.Write(16L);
                writer.Write(0x400);
                writer.Write(2);
                writer.Write(new byte[24]);
                WriteSegment(writer, "__LINKEDIT", 0x100001000, 0x1000, 0x1000, 0x20, 1, 0);

                stream.Position = 0x400;
                writer.Write(new byte[] { 0x20, 0x00, 0x80, 0x52, 0xC0, 0x03, 0x5F, 0xD6, 1, 2, 3, 4, 5, 6, 7, 8 });
                stream.Position = 0x1000;
                writer.Write(Encoding.ASCII.GetBytes("linkedit data of the test binary"));
            }
            return stream.ToArray();
        }

        /// <summary>
        /// A fat file holding an x86_64 slice of filler bytes, then the arm64 slice.
        /// </summary>
        public static byte[] FatMachO(byte[] arm64)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new byte[] { 0xCA, 0xFE, 0xBA, 0xBE });
                WriteBigEndian(writer, 2);
                foreach (var (cpu, offset, size) in new[] { (0x01000007, 0x1000, 0x10), (0x0100000C, 0x2000, arm64.Length) })
                {
                    WriteBigEndian(writer, cpu);
                    WriteBigEndian(writer, 0);
                    WriteBigEndian(writer, offset);
                    WriteBigEndian(writer, size);
                    WriteBigEndian(writer, 12);
                }
                stream.Position = 0x1000;
                writer.Write(new byte[0x10]);
                stream.Position = 0x2000;
                writer.Write(arm64);
            }
            return stream.ToArray();
        }

        private static void WriteSegment(BinaryWriter writer, string name, long address, long size, long fileOffset, long fileSize, int protection, int sections)
        {
            writer.Write((uint)CommandType.LC_SEGMENT_64);
            writer.Write(72 + 80 * sections);
            WriteName(writer, name);
            writer.Write(address);
            writer.Write(size);
            writer.Write(fileOffset);
            writer.Write(fileSize);
            writer.Write(protection);
            writer.Write(protection);
            writer.Write(sections);
            writer.Write(0);
        }

        private static void WriteName(BinaryWriter writer, string name)
        {
            var bytes = new byte[16];
            Encoding.ASCII.GetBytes(name).CopyTo(bytes, 0);
            writer.Write(bytes);
        }

        private static void WriteBigEndian(BinaryWriter writer, int value)
        {
            writer.Write(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value));
        }

        public static void WritePlist(string path, params (string key, PObject value)[] entries)
        {
            var plist = new PDictionary();
            foreach (var (key, value) in entries) plist.Add(key, value);
            plist.Save(path, false, false);
        }

        /// <summary>
        /// An unsigned app folder: Info.plist, the executable, a localized file, a file in a
        /// subfolder and Frameworks/X.framework.
        /// </summary>
        public string CreateUnsignedApp(string parent, string name = "Test.app", bool supportedPlatforms = true)
        {
            var app = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
            var info = new (string, PObject)[]
            {
                ("CFBundleIdentifier", new PString(BundleId)),
                ("CFBundleExecutable", new PString("Test")),
                ("CFBundleSupportedPlatforms", new PArray { new PString("iPhoneOS") })
            };
            WritePlist(Path.Combine(app, "Info.plist"), supportedPlatforms ? info : info[..2]);
            File.WriteAllBytes(Path.Combine(app, "Test"), MachO());
            Directory.CreateDirectory(Path.Combine(app, "en.lproj"));
            File.WriteAllText(Path.Combine(app, "en.lproj", "Localizable.strings"), "\"hello\" = \"Hello\";");
            Directory.CreateDirectory(Path.Combine(app, "assets"));
            File.WriteAllText(Path.Combine(app, "assets", "data.txt"), "some data");

            var framework = Directory.CreateDirectory(Path.Combine(app, "Frameworks", "X.framework")).FullName;
            WritePlist(Path.Combine(framework, "Info.plist"),
                ("CFBundleIdentifier", new PString(BundleId + ".X")),
                ("CFBundleExecutable", new PString("X")));
            File.WriteAllBytes(Path.Combine(framework, "X"), MachO(FileType.Dylib));
            return app;
        }

        /// <summary>
        /// An app whose executables carry a first signature made the way the library makes one,
        /// over the app's own Entitlements.plist (with variables to expand) merged with the profile.
        /// </summary>
        public string CreateSignedApp(string parent, bool withDerEntitlements = true)
        {
            var appPath = CreateUnsignedApp(parent);
            WritePlist(Path.Combine(appPath, "Entitlements.plist"),
                ("application-identifier", new PString("$(AppIdentifierPrefix)$(CFBundleIdentifier)")),
                ("keychain-access-groups", new PArray { new PString("$(TeamIdentifierPrefix)shared") }),
                ("com.apple.developer.not-granted", new PBoolean(true)));
            using (var signer = CreateSigner())
            {
                var framework = new Framework(Path.Combine(appPath, "Frameworks", "X.framework"));
                Sign(framework, signer, true);

                var app = new ApplicationBundle(appPath);
                File.Copy(ProfilePath, app.EmbeddedProfilePath);
                Sign(app, signer, withDerEntitlements);
            }
            return appPath;
        }

        public static void Sign(Bundle bundle, CodeDirectorySigner signer, bool withDerEntitlements = true)
        {
            var blob = CodeSignatureBlob.EmitEmptyBlobForArchive(bundle, new Signer(signer));
            if (!withDerEntitlements)
            {
                blob.SubBlobs.Remove(blob.SubBlobs.First(b => b is EntitlementDERBlob));
                blob = CodeSignatureBlob.Decode(blob.EmitBlob());
            }
            bundle.Executable.Arm64MachO.AddCodeSignature(blob);
        }

        /// <summary>
        /// Zips a folder with an entry for every directory too, as app archives hold them.
        /// </summary>
        public static void Zip(string folder, string zipPath)
        {
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
                {
                    zip.CreateEntry(Path.GetRelativePath(folder, directory) + "/");
                }
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file));
                }
            }
        }
    }
}

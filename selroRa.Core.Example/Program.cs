using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using selroRa.Core;

namespace selroRa.Core.Example
{
    /// <summary>
    /// Re-signs an app: its frameworks first, then the app itself, and writes the signed .app.
    /// </summary>
    static class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: <app .ipa | .zip | .app> <profile.mobileprovision> <certificate.p12> <password> <output .app folder>");
                return 2;
            }

            try
            {
                var archive = new ArchiveFactory().GetArchiveFromPath(args[0]);
                if (archive == null)
                {
                    throw new AppleSigningException("Not an .ipa, .zip or .app: " + args[0]);
                }
                var app = archive.UnarchiveToTemporaryDirectory();

                using (var profile = MobileProvision.LoadFromFile(args[1]))
                using (var signer = new CodeDirectorySigner(args[2], ToSecureString(args[3])))
                {
                    var frameworksPath = Path.Combine(app.Path, "Frameworks");
                    var frameworkPaths = Directory.Exists(frameworksPath) ? Directory.GetDirectories(frameworksPath, "*.framework") : new string[0];
                    foreach (var frameworkPath in frameworkPaths)
                    {
                        var framework = new Framework(frameworkPath);
                        framework.UpdateCodeResources();
                        framework.Executable.Resign(signer, new FrameworkBundleResignData(new SpecialSlotsData(framework), profile, framework.BundleIdentifier));
                    }

                    app.SetProvisioningProfile(profile);
                    var entitlements = app.UpdateEntitlements();
                    app.UpdateCodeResources();
                    app.Executable.Resign(signer, new AppBundleResignData(new SpecialSlotsData(app), profile, app.BundleIdentifier, entitlements));
                    app.Archive(AppArchiveType.App, args[4]);

                    Console.WriteLine("Bundle identifier: " + app.BundleIdentifier);
                    Console.WriteLine("Signed for team:   " + profile.TeamIdentifierPrefix.FirstOrDefault());
                    Console.WriteLine("Written to:        " + args[4]);
                }
                return 0;
            }
            catch (Exception e) when (e is AppleSigningException || e is FileNotFoundException || e is DirectoryNotFoundException || e is CryptographicException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }
    }
}

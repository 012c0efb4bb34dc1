/*
 * Loads and validates a bundle directory. The constructor requires Info.plist, checks application
 * bundles for the required native keys, resolves the executable named by CFBundleExecutable, and
 * reads the display name and identifier. UpdateCodeResources then regenerates the
 * _CodeSignature/CodeResources seal for the whole directory through CodeResources. Subclasses
 * return constants for BundleType and NumberOfSpecialSlots, which is why the base constructor can
 * read BundleType before their own constructors run.
 */
namespace selroRa.Core
{
    using System;
    using System.IO;

    public abstract class Bundle
    {
        private string executablePath;

        protected readonly PDictionary infoPlist;

        protected readonly CodeResources codeResources;

        public Bundle(string applicactionBundlePath)
        {
            if (string.IsNullOrEmpty(applicactionBundlePath))
            {
                throw new ArgumentException(applicactionBundlePath);
            }

            if (!Directory.Exists(applicactionBundlePath))
            {
                throw new DirectoryNotFoundException(applicactionBundlePath);
            }

            this.Path = applicactionBundlePath;

            this.InfoPlistPath = System.IO.Path.Combine(this.Path, "Info.plist");

            if (!File.Exists(this.InfoPlistPath))
            {
                throw new MissingInfoPlistException("No Info.plist found at " + this.Path + ", " + applicactionBundlePath + " is not a valid bundle");
            }

            infoPlist = PDictionary.FromFile(this.InfoPlistPath);

            // Only application bundles are checked; a framework passes with any Info.plist
            // contents.
            if (this.BundleType == BundleType.Application && !PDictionaryExtensions.IsNativeInfoPlist(infoPlist))
            {
                var requiredKey = PDictionaryExtensions.GetNativeInfoPlistRequiredKey(infoPlist);

                throw new AppleSigningException("The iOS app bundle is invalid. The following key is required in your '" + this.InfoPlistPath + "': " + requiredKey);
            }

            this.CodeResourcesPath = System.IO.Path.Combine(this.Path, "_CodeSignature", "CodeResources");
            // Throws FileNotFoundException when the executable named in Info.plist is absent, so a
            // constructed bundle had an existing executable at that moment.
            this.Executable = new Executable(this.GetExecutablePath());
            this.Name = infoPlist.GetString("CFBundleDisplayName");
            this.BundleIdentifier = infoPlist.GetString("CFBundleIdentifier");
            codeResources = new CodeResources();
        }

        public string InfoPlistPath { get; protected set; }

        public string CodeResourcesPath { get; protected set; }

        public string Path { get; private set; }

        public string BundleIdentifier { get; private set; }

        public Executable Executable { get; private set; }

        public string Name { get; private set; }

        public abstract BundleType BundleType { get; }

        public abstract int NumberOfSpecialSlots { get; }

        public void UpdateCodeResources()
        {
            // Deletes the whole _CodeSignature directory first, so the new seal starts in an empty
            // directory. The executable's full path is passed as the ignore list, so its hash is
            // left out of the seal.
            var sealPath = System.IO.Path.GetDirectoryName(this.CodeResourcesPath);

            if (Directory.Exists(sealPath))
            {
                Directory.Delete(sealPath, true);
            }

            this.codeResources.MakeSeal(this.Path, this.Path, new[]{ GetExecutablePath() });
        }

        /// <summary>
        /// Caches the resolved path in executablePath after the first successful lookup; a failed
        /// lookup caches nothing.
        /// </summary>
        private string GetExecutablePath()
        {
            // if cached, return it
            if (!string.IsNullOrEmpty(executablePath))
                return executablePath;

            var execPath = System.IO.Path.Combine(this.Path, this.infoPlist.GetString("CFBundleExecutable"));

            if (!File.Exists(execPath))
            {
                throw new FileNotFoundException("Could not find executable for " + this.Path);
            }

            return executablePath = execPath;
        }
    }
}

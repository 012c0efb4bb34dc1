/*
 * Models an application bundle on disk and prepares it for signing. It writes a provisioning
 * profile into the bundle as embedded.mobileprovision, then derives entitlements from that
 * profile, merged with any Entitlements.plist already in the bundle, and saves them to
 * Entitlements.plist. SetProvisioningProfile therefore has to run before UpdateEntitlements, which
 * reads the embedded profile.
 */
namespace selroRa.Core
{
    using System;
    using System.IO;

    public class ApplicationBundle : Bundle
    {
        /// <summary>
        /// The base constructor validates the directory and Info.plist first; both paths here are
        /// only computed, and neither file has to exist yet.
        /// </summary>
        public ApplicationBundle(string applicactionBundlePath)
            : base(applicactionBundlePath)
        {
            this.EntitlementsPath = System.IO.Path.Combine(applicactionBundlePath, "Entitlements.plist");
            this.EmbeddedProfilePath = System.IO.Path.Combine(applicactionBundlePath, "embedded.mobileprovision");
        }

        public string EmbeddedProfilePath { get; private set; }

        public string EntitlementsPath { get; protected set; }

        public override BundleType BundleType
        {
            get { return BundleType.Application; }
        }

        public override int NumberOfSpecialSlots
        {
            get { return 7; }
        }

        public void SetProvisioningProfile(MobileProvision provisioningProfile)
        {
            if (provisioningProfile == null)
            {
                throw new ArgumentException("provisioningProfile");
            }

            provisioningProfile.Save(this.EmbeddedProfilePath);
        }

        public void Archive(AppArchiveType archiveType, string destinationPath)
        {
            switch(archiveType)
            {
                case AppArchiveType.App:
                    // App copies the bundle directory, as it stands now, to destinationPath.
                    var originalApp = new DirectoryInfo(this.Path);
                    originalApp.CopyToRecursively(destinationPath);
                    break;
                case AppArchiveType.Zip:
                    throw new NotImplementedException();
                case AppArchiveType.Ipa:
                    throw new NotImplementedException();
            }
        }

        public PDictionary UpdateEntitlements()
        {
            var entitlements = ExtractEntitlements();

            WriteEntitlements(entitlements);

            return entitlements;
        }

        /// <summary>
        /// Without an Entitlements.plist the profile's entitlements are used as they are; with one,
        /// EntitlementsMerger combines the file's entries with the profile, given the bundle
        /// identifier from Info.plist.
        /// </summary>
        private PDictionary ExtractEntitlements()
        {
            using (var embeddedProfile = MobileProvision.LoadFromFile(this.EmbeddedProfilePath))
            {
                if (!File.Exists(this.EntitlementsPath))
                {
                    return embeddedProfile.Entitlements;
                }

                var origElements = PDictionary.FromFile(EntitlementsPath);

                var entitlementsMerger = new EntitlementsMerger(infoPlist.GetString("CFBundleIdentifier"));

                return entitlementsMerger.MergeEntitlements(origElements, embeddedProfile);
            }
        }

        /// <summary>
        /// Saves to EntitlementsPath, so a later ExtractEntitlements reads this result as the
        /// bundle's own file and merges it again.
        /// </summary>
        private void WriteEntitlements(PDictionary entitlements)
        {
            if (entitlements == null)
            {
                throw new ArgumentNullException("entitlements");
            }

            entitlements.Save(this.EntitlementsPath, false, false);
        }
    }
}

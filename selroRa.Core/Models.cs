/*
 * Parameter objects for re-signing. ResignData carries the bundle identifier, the provisioning
 * profile and the SpecialSlotsData that both receives and supplies slot hashes. App bundles add
 * the entitlements dictionary, while frameworks add nothing. The constructors reject null
 * arguments and an empty identifier.
 */
using System;

namespace selroRa.Core
{
    public class AppBundleResignData : ResignData
    {
        public PDictionary Entitlements { get; private set; }

        public AppBundleResignData(SpecialSlotsData specialSlotsData, MobileProvision mobileProvision, string bundleIdentifier, PDictionary entitlements)
            : base(specialSlotsData, mobileProvision, bundleIdentifier)
        {
            Entitlements = entitlements ?? throw new ArgumentNullException(nameof(entitlements));
        }
    }

    public class FrameworkBundleResignData : ResignData
    {
        public FrameworkBundleResignData(SpecialSlotsData specialSlotsData, MobileProvision mobileProvision, string bundleIdentifier)
            : base(specialSlotsData, mobileProvision, bundleIdentifier)
        {
        }
    }

    public abstract class ResignData
    {
        public string BundleIdentifier { get; private set; }
        /// <summary>
        /// Mutable: Executable stores entitlement hashes here before reading every slot back.
        /// </summary>
        public SpecialSlotsData SpecialSlotsData { get; private set; }
        public MobileProvision ProvisioningProfile { get; private set; }

        protected ResignData(SpecialSlotsData specialSlotsData, MobileProvision mobileProvision, string bundleIdentifier)
        {
            if (string.IsNullOrEmpty(bundleIdentifier))
            {
                throw new ArgumentException(nameof(bundleIdentifier));
            }

            SpecialSlotsData = specialSlotsData ?? throw new ArgumentNullException(nameof(specialSlotsData));
            ProvisioningProfile = mobileProvision ?? throw new ArgumentNullException(nameof(mobileProvision));
            BundleIdentifier = bundleIdentifier;
        }
    }
}

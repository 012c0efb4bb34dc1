using System.Linq;

namespace selroRa.Core
{
    /// <summary>
    /// Merges an app's own entitlements into those its provisioning profile grants.
    /// </summary>
    public class EntitlementsMerger
    {
        private const string ApplicationIdentifierKey = "application-identifier";

        private readonly string bundleIdentifier;

        public EntitlementsMerger(string bundleIdentifier)
        {
            this.bundleIdentifier = bundleIdentifier;
        }

        /// <summary>
        /// Starts from the profile's entitlements; a key the app also sets takes the app's value
        /// with its variables expanded. Keys the profile does not grant are left out, and a
        /// wildcard application-identifier ends in the bundle identifier.
        /// </summary>
        public PDictionary MergeEntitlements(PDictionary appEntitlements, MobileProvision profile)
        {
            var teamPrefix = profile.TeamIdentifierPrefix.FirstOrDefault() + ".";
            var result = (PDictionary)profile.Entitlements.Clone();

            foreach (var pair in appEntitlements)
            {
                if (result.ContainsKey(pair.Key))
                {
                    result[pair.Key] = Expand(pair.Value, teamPrefix);
                }
            }

            var applicationIdentifier = result.GetString(ApplicationIdentifierKey);
            if (applicationIdentifier != null && applicationIdentifier.EndsWith("*"))
            {
                result[ApplicationIdentifierKey] = new PString(applicationIdentifier.Substring(0, applicationIdentifier.Length - 1) + bundleIdentifier);
            }

            return result;
        }

        private PObject Expand(PObject value, string teamPrefix)
        {
            switch (value)
            {
                case PString text:
                    return new PString(text.Value
                        .Replace("$(AppIdentifierPrefix)", teamPrefix)
                        .Replace("$(TeamIdentifierPrefix)", teamPrefix)
                        .Replace("$(CFBundleIdentifier)", bundleIdentifier));
                case PArray array:
                    var expandedArray = new PArray();
                    foreach (var item in array)
                    {
                        expandedArray.Add(Expand(item, teamPrefix));
                    }
                    return expandedArray;
                case PDictionary dictionary:
                    var expandedDictionary = new PDictionary();
                    foreach (var pair in dictionary)
                    {
                        expandedDictionary.Add(pair.Key, Expand(pair.Value, teamPrefix));
                    }
                    return expandedDictionary;
                default:
                    return value.Clone();
            }
        }
    }
}

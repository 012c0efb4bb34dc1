/*
 * Decides whether an Info.plist dictionary names a supported platform from a fixed set. It reads
 * the array under a fixed key and returns true at the first string element that equals one of the
 * required values.
 */
using System.Collections.Generic;
using System.Linq;

namespace selroRa.Core
{
    public static class PDictionaryExtensions
    {
        /// <summary>
        /// Returns the same key for every dictionary; the argument is never read.
        /// </summary>
        public static string GetNativeInfoPlistRequiredKey(this PDictionary infoPlist)
        {
            return "CFBundleSupportedPlatforms";
        }

        public static IEnumerable<string> GetNativeInfoPlistRequiredValues(this PDictionary infoPlist)
        {
            return new[] { "iPhoneOS", "iPhoneSimulator" };
        }

        /// <summary>
        /// Tells if this .app bundle has been compiled for native ARM arch
        /// </summary>
        /// <param name="infoPlist">Extracted .app bundle Info.plist</param>
        public static bool IsNativeInfoPlist(this PDictionary infoPlist)
        {
            var requiredKey = infoPlist.GetNativeInfoPlistRequiredKey();

            var infoPlistValues = infoPlist.GetArray(requiredKey);
            foreach (PObject value in infoPlistValues)
            {
                // An element that is not a PString becomes null here and can never match, so it is
                // passed over rather than rejected.
                var currentValue = value as PString;

                var requiredValues = infoPlist.GetNativeInfoPlistRequiredValues();
                var isNative = requiredValues.Any(v => v == currentValue?.Value);
                if (isNative)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

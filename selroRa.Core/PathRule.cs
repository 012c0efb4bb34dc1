/*
 * Represents one resource rule from a CodeResources template: a case-insensitive regex over
 * bundle-relative paths, plus flags and a weight read from the rule's plist value. ResourceBuilder
 * picks, for each file, the matching rule with the highest weight.
 */
namespace selroRa.Core
{
    using System.Text.RegularExpressions;

    public class PathRule
    {
        private readonly PathRuleFlags flags;
        private readonly Regex pattern;

        public double Weight { get; private set;  }

        public bool IsOptional { get { return (flags & PathRuleFlags.OPTIONAL) != 0; } }
        public bool IsOmmited { get { return (flags & PathRuleFlags.OMITTED) != 0; } }
        public bool IsNested { get { return (flags & PathRuleFlags.NESTED) != 0; } }
        public bool IsExclusion { get { return (flags & PathRuleFlags.EXCLUSION) != 0; } }
        public bool IsTop { get { return (flags & PathRuleFlags.TOP) != 0; } }

        /// <summary>
        /// A PBoolean false marks the rule omitted, and true leaves it plain. A dictionary sets
        /// optional, omit and nested for true values and takes weight from a real, ignoring other
        /// keys. A null value gives a plain rule of weight 0.
        /// </summary>
        public PathRule(string pattern = "", PObject properties = null)
        {
            this.pattern = new Regex(pattern, RegexOptions.IgnoreCase);

            flags = PathRuleFlags.NONE;
            Weight = 0;

            if (properties == null)
            {
                return;
            }

            if (properties is PBoolean)
            {
                var flag = properties as PBoolean;

                if (!flag.Value) flags |= PathRuleFlags.OMITTED;

                return;
            }

            if (properties is PDictionary)
            {
                var dictionary = properties as PDictionary;

                foreach (var property in dictionary)
                {
                    var propertyValue = property.Value as PBoolean;

                    switch (property.Key)
                    {
                        case "optional":
                            if (propertyValue) flags |= PathRuleFlags.OPTIONAL;
                            break;
                        case "omit":
                            if (propertyValue) flags |= PathRuleFlags.OMITTED;
                            break;
                        case "nested":
                            if (propertyValue) flags |= PathRuleFlags.NESTED;
                            break;
                        case "weight":
                            this.Weight = (property.Value as PReal).Value;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Only a non-empty match counts, so the default empty pattern matches nothing: its match
        /// on any path succeeds with length 0 and returns false.
        /// </summary>
        public bool Matches(string path)
        {
            return pattern.Match(path).Length > 0;
        }
    }
}

/*
 * Produces the file list of a CodeResources seal. Scan walks every file under the bundle directory
 * and turns its path into a forward-slash path relative to the bundle. It picks the best PathRule
 * for that path, skips excluded, ignored, omitted, executable and _CodeSignature files, and
 * records a hash entry for the rest. respectOmissions switches between the "files" form, SHA-1
 * only, and the "files2" form, which adds SHA-256 and obeys omit rules.
 */
namespace selroRa.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    public class ResourceBuilder
    {
        private const string HashKey = "hash";
        private const string Hash2Key = "hash2";
        private const string OptionalKey = "optional";
        private const string CodeSignatureDir = "_CodeSignature";

        private readonly string sourceAppPath;
        private readonly bool respectOmissions;

        private readonly IList<PathRule> pathRules;
        private readonly PathRule nullPathRule;
        private readonly string executableName;

        public ResourceBuilder(string sourceAppPath, PDictionary rules, bool respectOmissions = false)
        {
            if (string.IsNullOrEmpty(sourceAppPath))
            {
                throw new ArgumentException(sourceAppPath);
            }

            this.sourceAppPath = sourceAppPath;
            // Taken from the bundle directory's name: "/tmp/a/Foo.app" gives "Foo", so a
            // root-level file named "Foo" is treated as the main executable.
            this.executableName = Path.GetFileNameWithoutExtension(sourceAppPath);
            this.respectOmissions = respectOmissions;

            if (rules == null)
            {
                throw new ArgumentNullException("rules");
            }

            pathRules = new List<PathRule>();

            foreach (var rule in rules)
            {
                pathRules.Add(new PathRule(rule.Key, rule.Value));
            }

            // Fallback rule with no flags and weight 0; a file that matches no rule gets it and is
            // hashed.
            nullPathRule = new PathRule();
        }


        public PDictionary Scan(IEnumerable<string> ignoreList)
        {
            var result = new PDictionary();
            ignoreList = ignoreList ?? Enumerable.Empty<string>();

            var appDirFiles = Directory.GetFiles(this.sourceAppPath, "*.*", SearchOption.AllDirectories);

            foreach (var appFilePath in appDirFiles)
            {
                var itemTuple = GetRuleAndPaths(Path.GetFileName(sourceAppPath), appFilePath);

                // ignoreList is compared with full paths as Directory.GetFiles returns them, so
                // its entries must use the same form.
                if (itemTuple.rule.IsExclusion || ignoreList.Contains(appFilePath))
                {
                    continue;
                }

                if (itemTuple.rule.IsOmmited && respectOmissions)
                {
                    continue;
                }

                // The main executable and every file inside _CodeSignature are skipped.
                if (executableName == itemTuple.relativePath || itemTuple.relativePath.StartsWith(CodeSignatureDir + "/"))
                {
                    continue;
                }

                var fileInfo = new PDictionary();
                fileInfo.Add(HashKey, new PData(GetHashBinary(itemTuple.fullPath)));

                if (respectOmissions)
                {
                    fileInfo.Add(Hash2Key, new PData(GetHashBinary(itemTuple.fullPath, true)));
                }

                if (itemTuple.rule.IsOptional)
                {
                    fileInfo.Add(OptionalKey, new PBoolean(true));
                }

                // A file with only a SHA-1 hash is stored as bare data; a hash2 or optional key
                // makes it a dictionary, so every "files2" entry is a dictionary.
                if (fileInfo.Count == 1 && fileInfo.ContainsKey(HashKey))
                {
                    PData hash;
                    fileInfo.TryGetValue(HashKey, out hash);
                    result[itemTuple.relativePath] = new PData(hash.Value);
                }
                else
                {
                    result[itemTuple.relativePath] = fileInfo;
                }
            }

            return result;
        }

        private (PathRule rule, string fullPath, string relativePath) GetRuleAndPaths(string root, string path)
        {
            // sourceAppPath "/tmp/a/Foo.app" and file "/tmp/a/Foo.app/Base.lproj/Main.nib" give
            // the relative URI "Foo.app/Base.lproj/Main.nib", because a base without a trailing
            // slash resolves against its parent. Unescaping restores characters such as %20, and
            // removing "Foo.app/" then leaves "Base.lproj/Main.nib".
            var relativePath = Uri.UnescapeDataString(new Uri(sourceAppPath)
                .MakeRelativeUri(new Uri(path))
                .ToString()
                .Replace('/', Path.DirectorySeparatorChar));

            // Remove root directory
            relativePath = relativePath.Replace(string.Format("{0}{1}", root, Path.DirectorySeparatorChar), string.Empty);

            // Forward slashes on every platform, as the _CodeSignature/ check in Scan expects.
            relativePath = relativePath.Replace(Path.DirectorySeparatorChar, '/');

            var rule = FindRule(relativePath);

            return (rule, path, relativePath);
        }

        /// <summary>
        /// A matching exclusion rule always replaces the current best; otherwise only a strictly
        /// higher weight does. Ties therefore keep the earlier rule, and a matching rule of weight
        /// 0 never beats the fallback: matches of weight 20 and 1000 give the 1000 rule.
        /// </summary>
        private PathRule FindRule(string path)
        {
            var bestRule = nullPathRule;

            foreach (var pathRule in pathRules)
            {
                if (pathRule.Matches(path))
                {
                    if (pathRule.IsExclusion)
                    {
                        bestRule = pathRule;
                    }
                    else if (pathRule.Weight > bestRule.Weight)
                    {
                        bestRule = pathRule;
                    }
                }
            }

            return bestRule;
        }

        /// <summary>
        /// Lowercase hex without separators: bytes 0xAB 0x01 give "ab01".
        /// </summary>
        private string GetHashHex(string path, HashAlgorithm hasher)
        {
            var hash = hasher.ComputeHash(File.ReadAllBytes(path));

            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        /// <summary>
        /// The hex digest goes through CryptoUtils.HexToBase64, whose bytes become the PData value;
        /// the hasher is disposed after one file.
        /// </summary>
        private byte[] GetHashBinary(string path, bool sha256 = false)
        {
            HashAlgorithm hasher;

            if (sha256)
            {
                hasher = new SHA256CryptoServiceProvider();
            }
            else
            {
                hasher = new SHA1CryptoServiceProvider();
            }

            using (hasher)
            {
                return CryptoUtils.HexToBase64(GetHashHex(path, hasher));
            }
        }
    }
}

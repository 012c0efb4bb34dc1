// Stands in for the Squirrel update library: a release entry, one line of a RELEASES file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Squirrel
{
    /// <summary>
    /// "&lt;SHA1 hex&gt; &lt;file name&gt; &lt;size&gt;", optionally prefixed "# NN% " for a release
    /// staged to NN percent of users. The file name is "&lt;id&gt;-&lt;version&gt;-full.nupkg" or
    /// "-delta.nupkg".
    /// </summary>
    public class ReleaseEntry
    {
        private static readonly Regex LinePattern = new Regex(@"^\s*(?:#\s*(\d+(?:\.\d+)?)%\s+)?([0-9a-fA-F]{40})\s+(\S+)\s+(\d+)\s*$");
        private static readonly Regex FileNamePattern = new Regex(@"-(\d+(?:\.\d+)*)-(full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        public ReleaseEntry(string sha1, string filename, long filesize, float? stagingPercentage = null)
        {
            var name = FileNamePattern.Match(filename);
            if (!name.Success)
            {
                throw new FormatException("Not a release package name: " + filename);
            }

            SHA1 = sha1;
            Filename = filename;
            Filesize = filesize;
            StagingPercentage = stagingPercentage;
            Version = new Version(name.Groups[1].Value);
            IsDelta = name.Groups[2].Value.Equals("delta", StringComparison.OrdinalIgnoreCase);
        }

        public string SHA1 { get; }
        public string Filename { get; }
        public long Filesize { get; }
        public bool IsDelta { get; }
        public Version Version { get; }

        /// <summary>
        /// The percentage of users a staged release goes to; null for a release to everybody.
        /// </summary>
        private float? StagingPercentage { get; }

        private string EntryAsString
        {
            get
            {
                var line = SHA1 + " " + Filename + " " + Filesize;
                return StagingPercentage == null ? line : "# " + StagingPercentage.Value.ToString(CultureInfo.InvariantCulture) + "% " + line;
            }
        }

        public static IEnumerable<ReleaseEntry> ParseReleaseFile(string fileContents)
        {
            var entries = new List<ReleaseEntry>();
            foreach (var line in fileContents.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                var match = LinePattern.Match(line);
                if (!match.Success)
                {
                    throw new FormatException("Invalid RELEASES line: " + line.Trim());
                }

                var staging = match.Groups[1].Success ? float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : (float?)null;
                entries.Add(new ReleaseEntry(match.Groups[2].Value, match.Groups[3].Value, long.Parse(match.Groups[4].Value), staging));
            }
            return entries;
        }

        /// <summary>
        /// Keeps the releases to everybody, and a staged release only for a user whose id falls in
        /// its first NN percent of ids.
        /// </summary>
        public static IEnumerable<ReleaseEntry> ParseReleaseFileAndApplyStaging(string fileContents, Guid? userToken)
        {
            return ParseReleaseFile(fileContents)
                .Where(entry => entry.StagingPercentage == null || (userToken != null && PercentileOf(userToken.Value) < entry.StagingPercentage.Value))
                .ToList();
        }

        public static void WriteReleaseFile(IEnumerable<ReleaseEntry> releaseEntries, string path)
        {
            File.WriteAllLines(path, releaseEntries.Select(entry => entry.EntryAsString));
        }

        public static ReleaseEntry GenerateFromFile(string path)
        {
            using (var file = File.OpenRead(path))
            {
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(file));
                return new ReleaseEntry(hash, Path.GetFileName(path), file.Length);
            }
        }

        /// <summary>
        /// Where a user id stands among all ids, from 0 up to (not including) 100.
        /// </summary>
        private static double PercentileOf(Guid userToken)
        {
            return BitConverter.ToUInt32(userToken.ToByteArray(), 0) / (uint.MaxValue + 1.0) * 100;
        }
    }
}

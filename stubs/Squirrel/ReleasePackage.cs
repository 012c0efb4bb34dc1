// Stands in for the Squirrel update library: release packages, and turning a delta package into a
// full one. The stand-in's delta packages carry whole changed files, not binary diffs.
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Squirrel
{
    public class ReleasePackage
    {
        public ReleasePackage(string inputPackageFile, bool isReleasePackage = false)
        {
            InputPackageFile = inputPackageFile;
        }

        public string InputPackageFile { get; }
    }

    public class DeltaPackageBuilder
    {
        public DeltaPackageBuilder(string localAppDirectory = null)
        {
        }

        /// <summary>
        /// Writes the full package outputFile: the base package's entries, each entry of the delta
        /// package replacing or adding the entry of the same name.
        /// </summary>
        public ReleasePackage ApplyDeltaPackage(ReleasePackage basePackage, ReleasePackage deltaPackage, string outputFile)
        {
            using (var basePackageZip = ZipFile.OpenRead(basePackage.InputPackageFile))
            using (var deltaPackageZip = ZipFile.OpenRead(deltaPackage.InputPackageFile))
            using (var output = ZipFile.Open(outputFile, ZipArchiveMode.Create))
            {
                var changed = deltaPackageZip.Entries.Select(entry => entry.FullName).ToHashSet();
                foreach (var entry in basePackageZip.Entries.Where(entry => !changed.Contains(entry.FullName)).Concat(deltaPackageZip.Entries))
                {
                    var copy = output.CreateEntry(entry.FullName);
                    copy.ExternalAttributes = entry.ExternalAttributes;
                    copy.LastWriteTime = entry.LastWriteTime;
                    using (var from = entry.Open())
                    using (var to = copy.Open())
                    {
                        from.CopyTo(to);
                    }
                }
            }
            return new ReleasePackage(outputFile, true);
        }
    }
}

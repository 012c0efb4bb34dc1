/*
 * Locates and extracts the single .app bundle inside a zip archive. The constructor opens the zip
 * for reading and keeps it for the object's lifetime, and FindBundleDirectory scans its entry
 * names with AppDirPattern. UnarchiveToTemporaryDirectory extracts the file a second time through
 * ZipFile into a new temp directory and joins the matched name onto it. Subclasses change where
 * the bundle may sit by overriding AppDirPattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace selroRa.Core
{
    public class AppZipArchive : BaseArchive
    {
        private readonly ZipArchive appZipArchive;

        public AppZipArchive(string archivePath)
            : base(archivePath)
        {

            appZipArchive = ZipFile.Open(archivePath, ZipArchiveMode.Read);
        }

        public virtual string Extension
        {
            get
            {
                return ".zip";
            }
        }

        /// <summary>
        /// Matches only a top-level entry ending in .app, with or without a trailing slash:
        /// "Foo.app/" matches, but "Foo.app/Info.plist" and "x/Foo.app/" do not, so a zip holding
        /// only file entries and no directory entry for the bundle finds nothing.
        /// </summary>
        public virtual Regex AppDirPattern
        {
            get
            {
                return new Regex("^([^/]+\\.app/?$)");
            }
        }

        protected override string FindBundleDirectory()
        {
            if (string.IsNullOrEmpty(ArchivePath)) throw new ArgumentException("ArchivePath"); ;

            var appDirectory = new List<string>();

            var currentDirectory = Environment.CurrentDirectory;

            foreach (var entry in appZipArchive.Entries)
            {
                var matches = this.AppDirPattern.Matches(entry.FullName);

                if (matches.Count == 0) continue;

                string destinationPath = Path.GetFullPath(Path.Combine(currentDirectory, entry.FullName));

                // Rejects the whole archive when a matched entry name resolves outside the current
                // directory.
                if (!destinationPath.StartsWith(Path.GetFullPath(currentDirectory + Path.DirectorySeparatorChar)))
                {
                    throw new AppleSigningException("Entry '" + entry.FullName + "' points outside the destination path");
                }

                appDirectory.Add(matches[0].Value);
            }

            // Exactly one matching entry is required; zero or several both abort.
            if (appDirectory.Count == 0) throw new AppleSigningException("Archive contains no applications");

            if (appDirectory.Count > 1) throw new AppleSigningException("Archive contains multiple applications");

            return appDirectory.First();
        }

        public override ApplicationBundle UnarchiveToTemporaryDirectory()
        {
            var tmpDirPath = this.MakeTempDirectory();

            System.IO.Compression.ZipFile.ExtractToDirectory(this.ArchivePath, tmpDirPath);

            var bundleDir = FindBundleDirectory();

            // The matched entry name is relative to the archive root, so it is joined to the temp
            // directory, without its trailing slash.
            return new ApplicationBundle(Path.Combine(tmpDirPath, bundleDir.TrimEnd('/')));
        }

    }
}

/*
 * Shared base for archive types: it validates and stores the source path and lets subclasses
 * create a private temporary directory to unpack into.
 */
namespace selroRa.Core
{
    using System;
    using System.IO;

    public abstract class BaseArchive : IArchive
    {
        protected string ArchivePath
        {
            get;
            private set;
        }

        public abstract ApplicationBundle UnarchiveToTemporaryDirectory();

        protected BaseArchive(string archivePath)
        {
            if (string.IsNullOrEmpty(archivePath))
            {
                throw new ArgumentException("archivePath");
            }

            // File.GetAttributes throws if nothing exists at the path, so construction fails for a
            // missing file or directory.
            FileAttributes attributes = File.GetAttributes(archivePath);
            bool isFile = !attributes.HasFlag(FileAttributes.Directory);

            if (!isFile && !Directory.Exists(archivePath))
            {
                throw new DirectoryNotFoundException(archivePath);
            }

            if (isFile && !File.Exists(archivePath))
            {
                throw new FileNotFoundException(archivePath);
            }

            this.ArchivePath = archivePath;
        }

        /// <summary>
        /// Each call creates a new, randomly named directory under the system temp path; nothing in
        /// this class deletes it.
        /// </summary>
        protected string MakeTempDirectory()
        {
            var tmpDirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            Directory.CreateDirectory(tmpDirPath);

            return tmpDirPath;
        }

        protected abstract string FindBundleDirectory();
    }
}

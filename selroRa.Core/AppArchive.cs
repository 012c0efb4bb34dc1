/*
 * Treats an unpacked .app directory as an archive: unarchiving copies the whole directory into a
 * fresh temporary directory and opens that copy as an ApplicationBundle, so later steps work on
 * the copy and not on the source.
 */
namespace selroRa.Core
{
    using System.IO;

    public class AppArchive : BaseArchive
    {
        public AppArchive(string archivePath)
            : base(archivePath)
        { }

        protected override string FindBundleDirectory()
        {
            return ArchivePath;
        }

        public override ApplicationBundle UnarchiveToTemporaryDirectory()
        {
            var appDirectory = new DirectoryInfo(this.ArchivePath);
            var tmpDirPath = MakeTempDirectory();

            appDirectory.CopyToRecursively(tmpDirPath);

            return new ApplicationBundle(tmpDirPath);
        }
    }
}

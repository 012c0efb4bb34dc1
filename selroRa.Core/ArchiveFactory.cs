/*
 * Chooses an archive implementation from the path's extension.
 */
namespace selroRa.Core
{
    using System;
    using System.IO;

    public class ArchiveFactory
    {
        public IArchive GetArchiveFromPath(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("path");

            var extension = Path.GetExtension(path);

            IArchive archive = null;

            // Matching is exact and case-sensitive, and any other extension returns null:
            // "App.ZIP" gives null, as does "Foo.app/" with a trailing slash, whose extension is
            // empty.
            switch (extension)
            {
                case ".zip":
                    archive = new AppZipArchive(path);
                    break;
                case ".ipa":
                    archive = new IpaArchive(path);
                    break;
                case ".app":
                    archive = new AppArchive(path);
                    break;
            }

            return archive;
        }
    }
}

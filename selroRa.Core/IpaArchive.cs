/*
 * Handles .ipa files as zip archives whose single bundle must sit directly under Payload, as in
 * "Payload/Foo.app/"; extraction and validation come from AppZipArchive.
 */
using System.Text.RegularExpressions;

namespace selroRa.Core
{
    public class IpaArchive : AppZipArchive
    {
        public IpaArchive(string archivePath)
           : base(archivePath)
        { }

        public override string Extension
        {
            get
            {
                return ".ipa";
            }
        }

        public override Regex AppDirPattern
        {
            get
            {
                return new Regex("^(Payload/[^/]+\\.app/?$)");
            }
        }
    }
}

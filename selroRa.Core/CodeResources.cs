/*
 * Builds the CodeResources seal plist for a bundle directory. It loads a template plist embedded
 * in the assembly and clones it. It fills the clone's "files" entry by scanning the bundle with
 * the template's "rules", and its "files2" entry with "rules2". The result is saved as
 * _CodeSignature/CodeResources under the target directory.
 */
namespace selroRa.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    public class CodeResources
    {
        private const string OutputDirectory = "_CodeSignature";
        private const string OutputFilename = "CodeResources";
        private const string TemplateFilename = "selroRa.Core.Resources.CodeResourceTemplate.xml";

        /// <summary>
        /// Returns the written file's path. With no targetDir the seal goes next to the bundle:
        /// sourceAppPath "/tmp/a/Foo.app" gives "/tmp/a/_CodeSignature/CodeResources".
        /// </summary>
        public string MakeSeal(string sourceAppPath, string targetDir = "", IEnumerable<string> ignoreList = null)
        {
            if (string.IsNullOrEmpty(sourceAppPath))
            {
                throw new ArgumentException("sourceAppPath");
            }

            if (string.IsNullOrEmpty(targetDir))
            {
                targetDir = Path.GetDirectoryName(sourceAppPath);
            }

            PDictionary rootTemplate = GetTemplate();
            // The legacy "files" list is classified by the template's "rules" section, "files2" by "rules2".
            PDictionary rulesTemplate = rootTemplate["rules2"] as PDictionary;

            var plistResult = rootTemplate.Clone() as PDictionary;

            // The "files" builder runs without respectOmissions, so it records only SHA-1 hashes
            // and keeps files whose rule is omitted; the "files2" builder drops those files and
            // adds SHA-256 hashes.
            var filesBuilder = new ResourceBuilder(sourceAppPath, rootTemplate["rules"] as PDictionary);
            plistResult["files"] = filesBuilder.Scan(ignoreList);

            var files2Builder = new ResourceBuilder(sourceAppPath, rulesTemplate, true);
            plistResult["files2"] = files2Builder.Scan(ignoreList);

            return WritePlist(targetDir, plistResult);
        }

        private PDictionary GetTemplate()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(TemplateFilename))
            {
                return PObject.FromStream(stream) as PDictionary;
            }
        }

        /// <summary>
        /// Creates the _CodeSignature directory when it is missing, before saving.
        /// </summary>
        private string WritePlist(string targetDir, PDictionary plist)
        {
            if (string.IsNullOrEmpty(targetDir))
            {
                throw new ArgumentException("targetDir");
            }

            if (plist == null)
            {
                throw new ArgumentNullException("plist");
            }

            var outputDirPath = Path.Combine(targetDir, OutputDirectory);

            if (!Directory.Exists(outputDirPath))
            {
                Directory.CreateDirectory(outputDirPath);
            }

            var outputFilePath = Path.Combine(outputDirPath, OutputFilename);

            plist.Save(outputFilePath, false, false);

            return outputFilePath;
        }
    }
}

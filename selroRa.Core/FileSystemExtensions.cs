/*
 * Copies a directory tree to another location, creating every subdirectory before any file is
 * copied so each file's target folder already exists.
 */
using System.IO;

namespace selroRa.Core
{
    public static class FileSystemExtensions
    {
        public static void CopyToRecursively(this DirectoryInfo sourceDirectoryInfo, string destinationDirectory)
        {
            string sourcePath = sourceDirectoryInfo.FullName;
            Directory.CreateDirectory(destinationDirectory);
            foreach (string newPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Each target path is made by replacing the source root text in the found path
                // with the destination path.
                Directory.CreateDirectory(newPath.Replace(sourcePath, destinationDirectory));
            }

            foreach (string filePath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                // Passing true overwrites a file that already exists at the target.
                File.Copy(filePath, filePath.Replace(sourcePath, destinationDirectory), true);
            }
        }
    }
}

// Stands in for the Squirrel update library: updates an install from a local folder of release
// packages. The install root is the folder above the running app's folder; it holds the
// app-<version> folders and packages/ (the installed packages and their RELEASES).
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        public UpdateManager(string urlOrPath)
        {
            SourcePath = urlOrPath;
        }

        /// <summary>
        /// The folder that holds the release packages to update from.
        /// </summary>
        internal string SourcePath { get; }

        internal static string RootDirectory
        {
            get { return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..")); }
        }

        /// <summary>
        /// Once this process has exited, starts the app from the newest app-* folder the way this
        /// one was started: through its apphost, or through dotnet with its dll.
        /// </summary>
        public static Task RestartAppWhenExited()
        {
            var newest = Directory.GetDirectories(RootDirectory, "app-*")
                .OrderByDescending(directory => VersionOf(directory) ?? new Version(0, 0))
                .First();
            var entryAssembly = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            var processPath = Environment.ProcessPath;
            var start = Path.GetFileNameWithoutExtension(processPath) == Path.GetFileNameWithoutExtension(entryAssembly)
                ? Quote(Path.Combine(newest, Path.GetFileName(processPath)))
                : Quote(processPath) + " " + Quote(Path.Combine(newest, entryAssembly));

            var waiter = new ProcessStartInfo("/bin/sh")
            {
                ArgumentList = { "-c", "while kill -0 " + Environment.ProcessId + " 2>/dev/null; do sleep 0.1; done; exec " + start },
                UseShellExecute = false
            };
            Process.Start(waiter).Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The version of an "app-&lt;version&gt;" folder, or null.
        /// </summary>
        internal static Version VersionOf(string appDirectory)
        {
            var name = Path.GetFileName(appDirectory);
            return name.StartsWith("app-") && Version.TryParse(name.Substring(4), out var version) ? version : null;
        }

        private static string Quote(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }
    }

    public static class EasyModeMixin
    {
        /// <summary>
        /// Installs the newest full release of the source folder when it is newer than the
        /// installed one (the newest release in packages/RELEASES whose app folder exists), and
        /// returns it; returns null when there is nothing newer.
        /// </summary>
        public static Task<ReleaseEntry> UpdateApp(this UpdateManager updateManager)
        {
            var sourceReleases = Path.Combine(updateManager.SourcePath, "RELEASES");
            if (!File.Exists(sourceReleases))
            {
                throw new FileNotFoundException("No RELEASES file in the update source " + updateManager.SourcePath, sourceReleases);
            }

            var newest = ReleaseEntry.ParseReleaseFile(File.ReadAllText(sourceReleases))
                .Where(entry => !entry.IsDelta)
                .OrderByDescending(entry => entry.Version)
                .FirstOrDefault();

            var root = UpdateManager.RootDirectory;
            var packages = Path.Combine(root, "packages");
            var localReleases = Path.Combine(packages, "RELEASES");
            var installed = File.Exists(localReleases)
                ? ReleaseEntry.ParseReleaseFile(File.ReadAllText(localReleases))
                    .Where(entry => Directory.Exists(Path.Combine(root, "app-" + entry.Version)))
                    .Select(entry => entry.Version)
                    .DefaultIfEmpty()
                    .Max()
                : null;
            if (newest == null || (installed != null && newest.Version <= installed))
            {
                return Task.FromResult<ReleaseEntry>(null);
            }

            Directory.CreateDirectory(packages);
            var package = Path.Combine(packages, newest.Filename);
            var sourcePackage = Path.Combine(updateManager.SourcePath, newest.Filename);
            if (Path.GetFullPath(sourcePackage) != Path.GetFullPath(package))
            {
                File.Copy(sourcePackage, package, true);
            }

            var appDirectory = Path.Combine(root, "app-" + newest.Version);
            using (var zip = ZipFile.OpenRead(package))
            {
                foreach (var entry in zip.Entries)
                {
                    // lib/<folder>/<path>: everything below the framework folder is the app.
                    var parts = entry.FullName.Split('/');
                    if (parts.Length < 3 || parts[0] != "lib" || entry.FullName.EndsWith("/"))
                    {
                        continue;
                    }
                    var target = Path.Combine(appDirectory, Path.Combine(parts.Skip(2).ToArray()));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }

            ReleaseEntry.WriteReleaseFile(new[] { newest }, localReleases);
            return Task.FromResult(newest);
        }

        /// <summary>
        /// A shortcut is a Windows shell feature: the stand-in writes &lt;Desktop&gt;/&lt;app name&gt;.lnk,
        /// a text file holding the app's path.
        /// </summary>
        public static void CreateShortcutForThisExe(this UpdateManager updateManager)
        {
            File.WriteAllText(ShortcutPath(), Assembly.GetEntryAssembly().Location);
        }

        public static void RemoveShortcutForThisExe(this UpdateManager updateManager)
        {
            File.Delete(ShortcutPath());
        }

        private static string ShortcutPath()
        {
            var name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
        }
    }
}

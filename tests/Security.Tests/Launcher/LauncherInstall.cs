using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Squirrel;
using Xunit;

namespace Security.Tests.Launcher
{
    /// <summary>
    /// Launchers share one named lock, so the tests that run them never run in parallel.
    /// </summary>
    [CollectionDefinition("launcher", DisableParallelization = true)]
    public class LauncherCollection
    {
    }

    /// <summary>
    /// A temporary install of the built launcher: app-&lt;version&gt;/ with the launcher and the game
    /// stand-in, packages/ with its package and RELEASES, and a HOME with a Desktop.
    /// </summary>
    public sealed class LauncherInstall : IDisposable
    {
        private static readonly string[] LauncherFiles = { "MyApp", "MyApp.dll", "MyApp.runtimeconfig.json", "MyApp.deps.json", "Squirrel.dll", "libuser32.dll.so", "libShell32.dll.so" };

        private readonly string folder;

        public LauncherInstall(string version = "1.0.0", string rootName = "LastWar")
        {
            folder = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
            Root = Directory.CreateDirectory(Path.Combine(folder, rootName)).FullName;
            Desktop = Directory.CreateDirectory(Path.Combine(folder, "home", "Desktop")).FullName;
            Version = version;
            AddApp(version);
            Pack(AppDirectory, Packages, "LastWar-" + version + "-full.nupkg");
            WriteReleases(Packages);
        }

        public string Root { get; }
        public string Desktop { get; }
        public string Version { get; }
        public string AppDirectory => App(Version);
        public string Packages => Path.Combine(Root, "packages");
        public string Log => File.Exists(Path.Combine(Root, "launcher.log")) ? File.ReadAllText(Path.Combine(Root, "launcher.log")) : "";
        public string StandardError => File.Exists(Path.Combine(folder, "stderr.txt")) ? File.ReadAllText(Path.Combine(folder, "stderr.txt")) : "";

        public string App(string version) => Path.Combine(Root, "app-" + version);

        public string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(folder, name)).FullName;

        public string AddApp(string version)
        {
            var app = Directory.CreateDirectory(App(version)).FullName;
            foreach (var file in LauncherFiles)
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(app, file));
            }
            File.Copy(Path.Combine(AppContext.BaseDirectory, "stubs", "LastWar.exe"), Path.Combine(app, "LastWar.exe"));
            foreach (var program in new[] { "MyApp", "LastWar.exe" })
            {
                File.SetUnixFileMode(Path.Combine(app, program), (UnixFileMode)Convert.ToInt32("755", 8));
            }
            return app;
        }

        /// <summary>
        /// A release package: the folder's files under lib/net45/.
        /// </summary>
        public static string Pack(string source, string packages, string fileName)
        {
            Directory.CreateDirectory(packages);
            var package = Path.Combine(packages, fileName);
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    zip.CreateEntryFromFile(file, "lib/net45/" + Path.GetRelativePath(source, file));
                }
            }
            return package;
        }

        /// <summary>
        /// RELEASES listing the folder's packages, in version order.
        /// </summary>
        public static void WriteReleases(string packages)
        {
            var entries = Directory.GetFiles(packages, "*.nupkg").Select(ReleaseEntry.GenerateFromFile).OrderBy(e => e.Version);
            ReleaseEntry.WriteReleaseFile(entries, Path.Combine(packages, "RELEASES"));
        }

        /// <summary>
        /// Starts app-&lt;version&gt;/MyApp from the install root, HOME in the temporary folder,
        /// standard error into a file.
        /// </summary>
        public Process Start(string version, params string[] args)
        {
            var start = new ProcessStartInfo("/bin/sh") { WorkingDirectory = Root, UseShellExecute = false };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add("exec \"$0\" \"$@\" >>\"" + folder + "/stdout.txt\" 2>>\"" + folder + "/stderr.txt\"");
            start.ArgumentList.Add(Path.Combine(App(version), "MyApp"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = Path.GetDirectoryName(Desktop);
            return Process.Start(start);
        }

        public int Run(params string[] args)
        {
            return RunVersion(Version, args);
        }

        public int RunVersion(string version, params string[] args)
        {
            using (var process = Start(version, args))
            {
                Assert.True(process.WaitForExit(60000), "the launcher did not exit");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// What the game stand-in wrote beside itself, once it has started; null if it has not.
        /// </summary>
        public string WaitForGame(string version, int seconds = 40)
        {
            var log = Path.Combine(App(version), "game.log");
            for (var waited = 0; waited < seconds * 10 && !File.Exists(log); waited++)
            {
                Thread.Sleep(100);
            }
            // The launcher that started it may still be closing.
            Thread.Sleep(300);
            return File.Exists(log) ? File.ReadAllText(log) : null;
        }

        public static Process StartRunningGame(string appDirectory, int seconds)
        {
            var game = Path.Combine(appDirectory, "LastWar");
            File.Copy("/usr/bin/sleep", game, true);
            return Process.Start(game, seconds.ToString());
        }

        public void Dispose()
        {
            foreach (var process in Process.GetProcessesByName("LastWar").Concat(Process.GetProcessesByName("MyApp")))
            {
                try
                {
                    if (process.MainModule.FileName.StartsWith(Root))
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}

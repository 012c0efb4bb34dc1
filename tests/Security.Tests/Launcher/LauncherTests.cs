using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MyApp;
using Xunit;

namespace Security.Tests.Launcher
{
    [Collection("launcher")]
    public class LauncherTests
    {
        private static void Touch(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, path);
        }

        [Fact]
        public void StartsTheGame()
        {
            using (var install = new LauncherInstall())
            {
                var data = Path.Combine(install.AppDirectory, "LastWar_Data");
                Touch(Path.Combine(data, "Resources", "unity_default_resources"));
                foreach (var extension in new[] { "dll", "mdl", "rdl" })
                {
                    Touch(Path.Combine(data, "Assemblies", "Priority_Queue." + extension));
                }

                Assert.Equal(0, install.Run());

                Assert.Equal("started \n", install.WaitForGame("1.0.0"));
                Assert.True(File.Exists(Path.Combine(install.Root, "launcher.flag")));
                Assert.True(File.Exists(Path.Combine(install.Root, "no_ace.marker")));
                Assert.True(File.Exists(Path.Combine(data, "Resources", "unity default resources")));
                foreach (var extension in new[] { "dll", "mdl", "rdl" })
                {
                    Assert.True(File.Exists(Path.Combine(data, "Assemblies", "Priority Queue." + extension)));
                }
                Assert.DoesNotContain("RestartAppWhenExited", install.Log);
                Assert.Single(Directory.GetDirectories(install.Root, "app-*"));
            }
        }

        [Fact]
        public void RunsOneInstanceAndWaitsForARunningGame()
        {
            using (var install = new LauncherInstall())
            using (var game = LauncherInstall.StartRunningGame(install.AppDirectory, 60))
            using (var first = install.Start("1.0.0"))
            {
                for (var i = 0; i < 200 && !install.Log.Contains("Waiting for it to exit"); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains("Process LastWar is already running. Waiting for it to exit...", install.Log);

                var second = Stopwatch.StartNew();
                Assert.Equal(0, install.Run());
                Assert.True(second.Elapsed < TimeSpan.FromSeconds(10));
                Assert.Contains("[INFO] Another instance is running", install.Log);
                Assert.False(first.HasExited);
                Assert.False(File.Exists(Path.Combine(install.AppDirectory, "game.log")));

                game.Kill();
                Assert.True(first.WaitForExit(30000));
                Assert.Equal("started \n", install.WaitForGame("1.0.0"));
            }
        }

        [Fact]
        public void UpdatesToANewerPackageAndRestartsIntoIt()
        {
            using (var install = new LauncherInstall())
            {
                var newer = install.NewFolder("newer");
                new DirectoryInfo(install.AppDirectory).GetFiles().ToList().ForEach(f => f.CopyTo(Path.Combine(newer, f.Name)));
                File.WriteAllText(Path.Combine(newer, "AppVersion.info"), "1.0.1|new");
                LauncherInstall.Pack(newer, install.Packages, "LastWar-1.0.1-full.nupkg");
                LauncherInstall.WriteReleases(install.Packages);

                Assert.Equal(0, install.Run());

                Assert.Equal("started \n", install.WaitForGame("1.0.1"));
                Assert.Equal("1.0.1|new", File.ReadAllText(Path.Combine(install.App("1.0.1"), "AppVersion.info")));
                Assert.Contains(" LastWar-1.0.1-full.nupkg ", File.ReadLines(Path.Combine(install.Packages, "RELEASES")).Single());
                Assert.Contains("[INFO] RestartAppWhenExited", install.Log);
                Assert.Contains("Current path : " + Path.Combine(install.App("1.0.1"), "MyApp.dll"), install.Log);
                Assert.False(File.Exists(Path.Combine(install.AppDirectory, "game.log")));
            }

            using (var install = new LauncherInstall())
            {
                Directory.Delete(install.Packages, true);

                Assert.Equal(0, install.Run());

                Assert.Contains("[ERROR] The file is not exist: ", install.Log);
                Assert.False(File.Exists(Path.Combine(install.Root, "launcher.flag")));
                Assert.Null(install.WaitForGame("1.0.0", 1));
            }
        }

        [Fact]
        public void InstallsAnOlderPatchPackageUnderTheTemporaryVersion()
        {
            using (var install = new LauncherInstall("1.0.5"))
            {
                var patch = install.NewFolder("patch");
                var package = LauncherInstall.Pack(install.AppDirectory, patch, "LastWar-1.0.3-full.nupkg");
                LauncherInstall.WriteReleases(patch);
                var sha1 = File.ReadAllText(Path.Combine(patch, "RELEASES")).Split(' ')[0];
                File.WriteAllText(Path.Combine(install.AppDirectory, "patch_update_info.lock"), "patch_dir|" + patch);

                Assert.Equal(0, install.Run());

                Assert.Equal("1.0.3", File.ReadAllText(Path.Combine(install.Root, "version.lock")));
                Assert.True(File.Exists(Path.Combine(install.Packages, "LastWar-1.0.999-full.nupkg")));
                Assert.StartsWith(sha1 + " LastWar-1.0.999-full.nupkg ", File.ReadAllText(Path.Combine(install.Packages, "RELEASES")));
                Assert.True(File.Exists(Path.Combine(install.App("1.0.999"), "MyApp.dll")));
                Assert.False(Directory.Exists(patch));
                Assert.Equal("started \n", install.WaitForGame("1.0.999"));
            }

            using (var install = new LauncherInstall("1.0.5"))
            {
                var changed = install.NewFolder("changed");
                File.WriteAllText(Path.Combine(changed, "AppVersion.info"), "1.0.6|delta");
                var patch = install.NewFolder("patch");
                LauncherInstall.Pack(changed, patch, "LastWar-1.0.6-delta.nupkg");
                LauncherInstall.WriteReleases(patch);
                File.WriteAllText(Path.Combine(install.AppDirectory, "patch_update_info.lock"), "patch_dir|" + patch);

                Assert.Equal(0, install.Run());

                Assert.Equal(new[] { "LastWar-1.0.6-full.nupkg" }, Directory.GetFiles(patch, "*.nupkg").Select(Path.GetFileName));
                Assert.Contains(" LastWar-1.0.6-full.nupkg ", File.ReadAllText(Path.Combine(patch, "RELEASES")));
                Assert.Equal("started \n", install.WaitForGame("1.0.6"));
                Assert.Equal("1.0.6|delta", File.ReadAllText(Path.Combine(install.App("1.0.6"), "AppVersion.info")));
                Assert.True(File.Exists(Path.Combine(install.App("1.0.6"), "MyApp.dll")));
            }
        }

        [Fact]
        public void RemovesTheOtherAppFoldersOnceTheLockedVersionIsInstalled()
        {
            using (var install = new LauncherInstall("1.0.3"))
            {
                Directory.CreateDirectory(install.App("1.0.999"));
                Directory.CreateDirectory(install.App("1.0.1"));
                File.WriteAllText(Path.Combine(install.Root, "version.lock"), "1.0.3");

                Assert.Equal(0, install.Run());

                Assert.Equal("started \n", install.WaitForGame("1.0.3"));
                Assert.Equal(new[] { install.AppDirectory }, Directory.GetDirectories(install.Root, "app-*"));
                Assert.False(File.Exists(Path.Combine(install.Root, "version.lock")));
            }
        }

        [Fact]
        public void HelpersKeepTheirRules()
        {
            Assert.Equal(new Guid("cd5d0bff-2444-5d26-ab53-4f7db1cb733d"), Program.CreateGuidFromHash(Encoding.UTF8.GetBytes("python.org"), Program.IsoOidNamespace));

            var releases = Path.GetTempFileName();
            File.WriteAllText(releases, "# 30% " + new string('a', 40) + " LastWar-1.0.2-full.nupkg 10\n" + new string('B', 40) + " LastWar-1.0.1-delta.nupkg 20\n");
            var entries = Program.LoadLocalReleases(releases).ToList();
            File.Delete(releases);
            Assert.Equal(new[] { new Version(1, 0, 2), new Version(1, 0, 1) }, entries.Select(e => e.Version));
            Assert.Equal(new[] { false, true }, entries.Select(e => e.IsDelta));
            Assert.Equal(new long[] { 10, 20 }, entries.Select(e => e.Filesize));

            Assert.Equal(new[] { "bb", "cc" }, Program.MaxBy(new[] { "a", "bb", "cc", "d" }, s => s.Length));
            Assert.Throws<InvalidOperationException>(() => Program.MaxBy(new string[0], s => s.Length));
        }
    }
}

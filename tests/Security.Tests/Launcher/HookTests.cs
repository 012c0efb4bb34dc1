using System.IO;
using Xunit;

namespace Security.Tests.Launcher
{
    [Collection("launcher")]
    public class HookTests
    {
        private const string GameShortcut = "Last War：Survival Game.lnk";

        private static void AssertNothingStarted(LauncherInstall install)
        {
            Assert.False(File.Exists(Path.Combine(install.Root, "launcher.flag")));
            Assert.Null(install.WaitForGame(install.Version, 1));
        }

        [Fact]
        public void InstallAndUpdateHooksPrepareTheInstall()
        {
            foreach (var (rootName, shortcut) in new[] { ("LastWar", GameShortcut), ("TheLastWarDev", "Last War：Survival Game Dev.lnk") })
            {
                using (var install = new LauncherInstall(rootName: rootName))
                {
                    File.WriteAllText(Path.Combine(install.AppDirectory, "AppVersion.info"), "1.0.0|app");
                    File.WriteAllText(Path.Combine(install.Root, "AppVersion.info"), "0.9.0|user");
                    var resources = Directory.CreateDirectory(Path.Combine(install.AppDirectory, "LastWar_Data", "Resources")).FullName;
                    File.WriteAllText(Path.Combine(resources, "unity_default_resources"), "unity");

                    Assert.Equal(0, install.Run("--squirrel-install", "1.0.0"));

                    Assert.Equal(new[] { Path.Combine(install.Desktop, shortcut) }, Directory.GetFiles(install.Desktop));
                    Assert.Equal(Path.Combine(install.AppDirectory, "MyApp.dll"), File.ReadAllText(Path.Combine(install.Desktop, shortcut)));
                    Assert.True(File.Exists(Path.Combine(resources, "unity default resources")));
                    Assert.Equal("1.0.0|app", File.ReadAllText(Path.Combine(install.Root, "AppVersion.info")));
                    Assert.Equal("@echo off\r\nUpdate.exe --uninstall\r\n", File.ReadAllText(Path.Combine(install.Root, "Uninstall.bat")));
                    AssertNothingStarted(install);
                }
            }

            using (var install = new LauncherInstall())
            {
                File.WriteAllText(Path.Combine(install.AppDirectory, "AppVersion.info"), "1.0.1|app");
                File.WriteAllText(Path.Combine(install.Root, "AppVersion.info"), "1.0.0|user");

                Assert.Equal(0, install.Run("--squirrel-updated", "1.0.1"));

                Assert.True(File.Exists(Path.Combine(install.Desktop, GameShortcut)));
                Assert.Equal("1.0.0|user", File.ReadAllText(Path.Combine(install.Root, "AppVersion.info")));
                Assert.False(File.Exists(Path.Combine(install.Root, "Uninstall.bat")));
                AssertNothingStarted(install);
            }
        }

        [Fact]
        public void UninstallHookRemovesTheShortcutAndTheGameSettings()
        {
            foreach (var withShortcut in new[] { true, false })
            {
                using (var install = new LauncherInstall())
                {
                    var game = Path.Combine(install.Root, "LocalLow", "Company", "Game");
                    var patch = Directory.CreateDirectory(Path.Combine(game, "pc_patch")).FullName;
                    File.WriteAllText(Path.Combine(patch, "config.txt"), "patch settings");
                    File.WriteAllText(Path.Combine(game, "CheckVersion.txt"), "1.0.0");
                    File.WriteAllText(Path.Combine(install.AppDirectory, "AppInfo.config"), "pc_patch|" + patch);
                    Directory.CreateDirectory(Path.Combine(install.AppDirectory, "AntiCheatExpert"));
                    File.WriteAllText(Path.Combine(install.AppDirectory, "AntiCheatExpert", "ACE-Setup64.exe"), "setup");
                    if (withShortcut)
                    {
                        File.WriteAllText(Path.Combine(install.Desktop, GameShortcut), "shortcut");
                    }

                    Assert.Equal(0, install.Run("--squirrel-uninstall", "1.0.0"));

                    Assert.Empty(Directory.GetFiles(install.Desktop));
                    Assert.False(Directory.Exists(patch));
                    Assert.False(File.Exists(Path.Combine(game, "CheckVersion.txt")));
                    Assert.Contains("[ERROR] ClearRegister error: ", install.Log);
                    Assert.Contains("[ERROR] ClearACE error: ", install.Log);
                    AssertNothingStarted(install);
                }
            }
        }

        [Fact]
        public void FirstRunStartsNoGame()
        {
            using (var install = new LauncherInstall())
            {
                Assert.Equal(0, install.Run("--squirrel-firstrun"));

                Assert.Contains("End UpdateApp", install.Log);
                AssertNothingStarted(install);
            }
        }

        [Fact]
        public void AntiCheatUninstallerStopsTheLaunchUntilItRuns()
        {
            using (var install = new LauncherInstall())
            {
                Directory.CreateDirectory(Path.Combine(install.Root, "AntiCheatExpert"));
                File.WriteAllText(Path.Combine(install.Root, "AntiCheatExpert", "Uninstaller.exe"), "uninstaller");

                Assert.Equal(0, install.Run());

                Assert.Contains("Uninstall ACE Confirmation: To uninstall a disabled program, the system will request administrator privileges in the next step.", install.StandardError);
                Assert.Contains("ACE Uninstall Failed: Please allow the uninstallation of the disabled program to continue launching the game.", install.StandardError);
                Assert.Contains("[ERROR] Failed to start ACE uninstaller: ", install.Log);
                Assert.False(File.Exists(Path.Combine(install.Root, "no_ace.marker")));
                AssertNothingStarted(install);

                File.WriteAllText(Path.Combine(install.Root, "no_ace.marker"), "done");
                var before = install.StandardError.Length;

                Assert.Equal(0, install.Run());

                Assert.Equal("started \n", install.WaitForGame("1.0.0"));
                Assert.Equal(before, install.StandardError.Length);
            }
        }
    }
}

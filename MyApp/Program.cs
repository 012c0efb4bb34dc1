using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Squirrel;
using Microsoft.Win32;

namespace MyApp
{
    static class Program
    {
        private static string LastWarExeName = "LastWar.exe";
        private static string LastWarAppName = "Last War：Survival Game";
        private static string LastWarAppNameDev = "Last War：Survival Game Dev";

        //临时使用最大的版本号，以使Squirrel主包能被强制更新升级
        private static string TempBiggestVersion = "1.0.999";
        //最终应该使用的版本，当PC独立包版本比本地版本低时，记录该版本
        private static string VersionLockFile = "version.lock";

        //是否是Dev版本
        private static bool IsDevVersion = false;

        //是否独立包需要更新
        private static bool NeedUpdatePatch = false;
        private static string UpdatePatchPath = "";

        //存储的配置版本文件夹路径
        private static string PCPatchConfigPath = "";
        //存储的CheckVersion.txt所在路径
        private static string CheckVersionConfigPath = "";
        //注册表Software下游戏配置的路径
        private static string RegisterPath = "";

        private static Mutex _mutex;
        private static readonly string MutexName = @"Global\TheLastWar_SingleInstance_Mutex";

        //当前线程同步上下文
        private static readonly SynchronizationContext _syncContext = SynchronizationContext.Current ?? new SynchronizationContext();

        private static string ACEUninstallExecuteMarkFile = "no_ace.marker";

        public static int SHCNE_ASSOCCHANGED = 0x8000000;
        public static int SHCNF_FLUSH = 0x1000;

        public static readonly Guid IsoOidNamespace = new Guid("6ba7b812-9dad-11d1-80b4-00c04fd430c8");

        [DllImport("Shell32.dll")]
        public static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        //检查执行进程锁
        static bool CheckProcessLock()
        {
            try
            {
                // initiallyOwned true means this thread owns the mutex only if createdNew is true.
                // The name is in the Global namespace, so it is visible across sessions, not only
                // within one.
                _mutex = new Mutex(true, MutexName, out bool createdNew);

                // Another launcher holds the mutex. Returning true makes Main exit without
                // updating or starting the game.
                if (!createdNew)
                {
                    Logger.LogInfo("Another instance is running");
                    if (_mutex != null)
                    {
                        _mutex.Close();
                        _mutex = null;
                    }
                    return true;
                }

                // 注册退出回调（用于程序主动关闭时）
                AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                {
                    // Release is posted to the captured context instead of being called directly
                    // from the ProcessExit handler.
                    _syncContext.Post(_ => ReleaseMutex(), null);
                };

                Logger.LogInfo("Acquired process lock");
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Lock error: {ex.Message}");
                // A failure to create the mutex is treated like a running instance, so the
                // launcher exits rather than running unguarded.
                return true;
            }
        }

        static void ReleaseMutex()
        {
            // Taken once, so a second posted release finds nothing to release.
            var mutex = Interlocked.Exchange(ref _mutex, null);
            if (mutex != null)
            {
                try
                {
                    mutex.ReleaseMutex();
                    Logger.LogInfo("Released process lock");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Release error: {ex.Message}");
                }
                finally
                {
                    mutex.Close();
                }
            }
        }

        public static void WriteLaunchFlagFile()
        {
            string currentProcessPath = Assembly.GetExecutingAssembly().Location;
            string exeDirectory = Path.GetDirectoryName(currentProcessPath);
            string targetDirectory = Path.GetDirectoryName(exeDirectory);

            string flagFile = Path.Combine(targetDirectory, "launcher.flag");
            File.WriteAllText(flagFile, $"Executed at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        }

        [STAThread]
        static async Task Main(string[] args)
        {
            Logger.LogInfo("Start Launching");

            string currentProcessPath = Assembly.GetExecutingAssembly().Location;
            string exeDirectory = Path.GetDirectoryName(currentProcessPath);
            Logger.LogInfo("Current path : " + currentProcessPath);

            string targetDirectory = Path.GetDirectoryName(exeDirectory);
            Logger.LogInfo("Root path : " + targetDirectory);

            // 通过全局进程锁判断是否已经运行了启动实例，只能支持同一用户下的单实例程序执行
            // 如果是多用户同时启动则双开游戏
            bool isLocked = CheckProcessLock();
            // Checked before the anti-cheat step and before the update, so a second launcher never
            // runs the uninstaller or Squirrel.
            if (isLocked == true)
            {
                return;
            }

            // The anti-cheat check happens before the try/finally below. If it fails, the launcher
            // returns without reaching the ReleaseMutex posted at the end of Main.
            if(!UninstallACE())
            {
                ShowUninstallFailedConfirmation();
                return;
            }

            try
            {
                //确保获取锁成功后才能执行主进程逻辑
                //如果游戏已经启动，则等待其退出
                IsDevVersion = exeDirectory.Contains("TheLastWarDev");
                string lastWarExe = Path.Combine(exeDirectory, LastWarExeName);
                // Blocks until the running game exits, so that the update does not replace files
                // the game has open.
                WaitLastWarProcessExit(lastWarExe, IsDevVersion);

                //读取独立包的配置信息，存放在exe同目录下patch_update_info.lock文件
                //文件存储数据格式 : patch_dir + | + 独立包路径
                ParseUpdateFileLock(exeDirectory);

                //读取PC独立包配置信息，存放在exe同目录下AppInfo.config
                //文件存储数据格式 : pc_patch + | + 独立包路径
                ParsePCPatchConfigAndCheckVersionConfig(exeDirectory);

                //在使用Squirrel包启动文件之前，先检测PC独立包
                //如果当前版本高于独立包版本，则将独立包改为TempBiggestVersion版本
                if (NeedUpdatePatch == true)
                {
                    HandleDeltaPackages(UpdatePatchPath);
                    CheckPCPatchVersionAndModifyIfNeed(UpdatePatchPath, exeDirectory);
                }

                try
                {
                    bool isFirstLaunch = false;
                    // UpdatePatchPath is used as a local update source. If the lock file exists
                    // but is malformed, it keeps its previous value.
                    using (var mgr = new UpdateManager(UpdatePatchPath))
                    {
                        // HandleEvents handles Squirrel's install, update and uninstall
                        // invocations, so these hooks run only when Squirrel starts the exe with
                        // those arguments.
                        SquirrelAwareApp.HandleEvents(
                            onInitialInstall: v =>
                            {
                                // 添加桌面快捷方式到Last War Last War Dev
                                RunAfterInstalled(mgr);
                                UpdateInstallAppVersion();
                                CreateUninstallBat(targetDirectory);
                            },
                            onAppUpdate: v =>
                            {
                                // Squirrel 主包更新
                                RunAfterInstalled(mgr);
                                UpdateInstallAppVersion(false);
                            },
                            onAppUninstall: v =>
                            {
                                // 卸载游戏（独立安装包方式）
                                RunOnUninstall(mgr);
                                if (!string.IsNullOrEmpty(PCPatchConfigPath))
                                {
                                    DeleteDirectory(PCPatchConfigPath);
                                }
                                // 清除CheckVersion.txt
                                if (!string.IsNullOrEmpty(CheckVersionConfigPath))
                                {
                                    try
                                    {
                                        File.Delete(CheckVersionConfigPath);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.LogError($"Delete CheckVersion.txt Error : " + ex.Message);
                                    }
                                }
                            },
                            onFirstRun: () =>
                             {
                                 // On the first run after install, the game is not started. Only
                                 // the flag and the update check happen.
                                 isFirstLaunch = true;
                             });

                        Logger.LogInfo("Start UpdateApp");
                        ReleaseEntry entry = await EasyModeMixin.UpdateApp(mgr);
                        Logger.LogInfo("End UpdateApp");

                        //如果独立包版本为TempBiggestVersion，则删除独立包目录
                        if (NeedUpdatePatch == true)
                        {
                            CheckPCPatchVersionAndRevertAfterUpdate(UpdatePatchPath, exeDirectory);
                        }

                        // Runs on every launch, not only when NeedUpdatePatch is set, because it
                        // clears the version.lock left by an earlier launch.
                        CheckPCPatchVersionAfterUpdateFinish(exeDirectory);

                        // A non-null entry means UpdateApp applied an update. The launcher then
                        // restarts into the new app folder instead of starting the game from the
                        // old one.
                        if (entry != null)
                        {
                            Logger.LogInfo("RestartAppWhenExited");
                            await UpdateManager.RestartAppWhenExited();
                            Logger.LogInfo("End RestartAppWhenExited");
                        }
                        else
                        {
                            //重命名 Priority_Queue.dll/mdl/rdl 为 Priority Queue.dll/mdl/rdl
                            RenameUnityResources();
                            if (isFirstLaunch == false)
                            {
                                WriteLaunchFlagFile();
                                Process.Start(lastWarExe);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the update or launch is only logged. The game is not started,
                    // and the mutex is still released in the finally block.
                    Logger.LogError("The file is not exist: " + ex.Message);
                }
            }
            finally
            {
                _syncContext.Post(_ => ReleaseMutex(), null);
            }
        }

        /// <summary>
        /// 如果游戏已经启动，则阻塞自己等待游戏退出
        /// </summary>
        /// <param name="exePath"></param>
        /// <param name="isDev"></param>
        static void WaitLastWarProcessExit(string exePath, bool isDev)
        {
            string exeName = Path.GetFileNameWithoutExtension(exePath);
            // Every process with this name is checked, so a game of the other variant does not
            // hide this launcher's own game.
            foreach (Process process in Process.GetProcessesByName(exeName))
            {
                try
                {
                    // MainModule can throw for a process this one cannot inspect, for example when
                    // it runs elevated. The catch then skips waiting.
                    string processPath = process.MainModule.FileName;
                    bool processIsDev = processPath.Contains("TheLastWarDev");
                    Logger.LogInfo($"Process Path : {processPath}, isDev : {processIsDev}");
                    // A Dev launcher waits only for a Dev game, and a release launcher only for a
                    // release game. The two may run side by side.
                    if (isDev == processIsDev)
                    {
                        Logger.LogInfo("Process " + exeName + " is already running. Waiting for it to exit...");
                        process.WaitForExit();
                        Logger.LogInfo("Process " + exeName + " has exited.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError($"WaitLastWarProcessExit Error : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 解析patch_update_info.lock文件内容
        /// </summary>
        /// <param name="exeDirectory"></param>
        private static void ParseUpdateFileLock(string exeDirectory)
        {
            string fileName = Path.Combine(exeDirectory, @"patch_update_info.lock");
            try
            {
                NeedUpdatePatch = false;
                if (File.Exists(fileName))
                {
                    // The expected content is "patch_dir|<path>". Any other content leaves
                    // NeedUpdatePatch false, and a path that does not exist on disk also leaves it
                    // false.
                    string[] infos = File.ReadAllText(fileName).Split('|');
                    if (infos.Length == 2 && infos[0] == "patch_dir")
                    {
                        UpdatePatchPath = infos[1];
                        Logger.LogInfo("patch_update_info : " + UpdatePatchPath);
                        if (Directory.Exists(UpdatePatchPath))
                        {
                            Logger.LogInfo("patch_update_info exists, needUpdatePatch = true");
                            NeedUpdatePatch = true;
                        }
                    }
                }
                else
                {
                    NeedUpdatePatch = false;
                    Logger.LogInfo("patch_update_info.lock is not exist, needUpdatePatch = false");
                    // With no lock file, the packages folder beside the app folders is used,
                    // falling back to one inside the exe folder.
                    UpdatePatchPath = Path.Combine(exeDirectory, "../packages");
                    if (!Directory.Exists(UpdatePatchPath))
                    {
                        UpdatePatchPath = Path.Combine(exeDirectory, "packages");
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Logger.LogError("The file is not exist: " + fileName);
            }
            catch (IOException ex)
            {
                Logger.LogError("Read file error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.LogError("Parse file error: " + ex.Message);
            }
        }

        /// <summary>
        /// 解析AppInfo.config文件内容
        /// </summary>
        /// <param name="exeDirectory"></param>
        private static void ParsePCPatchConfigAndCheckVersionConfig(string exeDirectory)
        {
            string fileName = Path.Combine(exeDirectory, @"AppInfo.config");
            try
            {
                PCPatchConfigPath = "";
                CheckVersionConfigPath = "";
                if (File.Exists(fileName))
                {
                    // The expected content is "pc_patch|<path>". The CheckVersion.txt path and the
                    // registry path are taken from the parent of <path> even when <path> itself
                    // does not exist.
                    string[] infos = File.ReadAllText(fileName).Split('|');
                    if (infos.Length == 2 && infos[0] == "pc_patch")
                    {
                        if (Directory.Exists(infos[1]))
                        {
                            PCPatchConfigPath = infos[1];
                            Logger.LogInfo("current pc_patch : " + PCPatchConfigPath);
                        }
                        // 读取独立包上级目录下的CheckVersion.txt路径
                        string checkVersionPath = Path.Combine(Path.GetDirectoryName(infos[1]), "CheckVersion.txt");
                        if (File.Exists(checkVersionPath))
                        {
                            Logger.LogInfo("current CheckVersion.txt : " + checkVersionPath);
                            CheckVersionConfigPath = checkVersionPath;
                        }
                        // 读取LocalLow下的游戏路径，清除注册表使用
                        string[] sp = Path.GetDirectoryName(infos[1]).Replace('/', '\\').Split('\\');
                        // Requires at least three segments so that index Length - 3 is valid. Any
                        // other layout leaves RegisterPath empty, and nothing is deleted from the
                        // registry.
                        if (sp.Length > 2 && sp[sp.Length - 3] == "LocalLow")
                        {
                            RegisterPath = sp[sp.Length - 2] + "\\" + sp[sp.Length - 1];
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Logger.LogError("The file is not exist: " + fileName);
            }
            catch (IOException ex)
            {
                Logger.LogError("Read file error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.LogError("Parse file error: " + ex.Message);
            }
        }

        /// <summary>
        /// Errors are logged, not thrown. Callers that need the folder gone check Directory.Exists
        /// afterwards.
        /// </summary>
        private static void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(path);
                    foreach (FileInfo fileInfo in directoryInfo.EnumerateFiles())
                    {
                        fileInfo.Delete();
                    }
                    foreach (DirectoryInfo subdirectory in directoryInfo.EnumerateDirectories())
                    {
                        subdirectory.Delete(true);
                    }
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("DeleteDirectory Error : " + ex.Message + " , path : " + path);
            }
        }

        private static void CheckPCPatchVersionAndModifyIfNeed(string patchPath, string exeDirectory)
        {
            try
            {
                Logger.LogInfo($"CheckPCPatchVersionAndModifyIfNeed start : {patchPath} , {exeDirectory}");
                // The exe folder name is expected to look like "app-1.2.3", and element [1] is
                // "1.2.3". A folder name with no '-' throws IndexOutOfRange here, which the catch
                // below logs, and then no package is renamed.
                string version = Path.GetFileName(exeDirectory).Split('-')[1];
                string releaseFile = Path.Combine(patchPath, "RELEASES");
                if (File.Exists(releaseFile))
                {
                    // Only the first RELEASES line is read. Its fields are "<sha1> <filename>
                    // <size>" split on spaces. The filename splits on '-' into id, version and
                    // "full.nupkg", so an id that contains '-' shifts every index.
                    var firstLine = File.ReadLines(releaseFile).First();
                    string[] sp = firstLine.Split(' ');
                    string packageName = sp[1];
                    string[] names = packageName.Split('-');
                    string packageVersion = names[1];
                    Version iVersion = new Version(version);
                    Version packVersion = new Version(packageVersion);
                    //已主动下载诱骗更新包
                    if (iVersion > packVersion)
                    {
                        //版本号升级，先判断PC包中是否已经有备份
                        string targetBackup = Path.Combine(Path.GetDirectoryName(exeDirectory), "app-" + packageVersion);
                        if (Directory.Exists(targetBackup))
                        {
                            DeleteDirectory(targetBackup);
                        }
                        // DeleteDirectory only logs its errors, so the folder's existence is
                        // checked again. The rename is abandoned if it is still present.
                        if (Directory.Exists(targetBackup))
                        {
                            throw new Exception("Delete target version failed");
                        }
                        string src = Path.Combine(patchPath, packageName);
                        // For example, "Name-1.2.3-full.nupkg" becomes "Name-1.0.999-full.nupkg".
                        // The SHA-1 and size in RELEASES stay the same because the file content is
                        // not changed.
                        string dstFileName = names[0] + "-" + TempBiggestVersion + "-" + names[2];
                        string dst = Path.Combine(patchPath, dstFileName);
                        File.Move(src, dst);
                        string content = sp[0] + " " + dstFileName + " " + sp[2];
                        // RELEASES is rewritten with this single line, so any further entries in
                        // the file are dropped.
                        File.WriteAllText(releaseFile, content);
                        // version.lock goes in the parent of the app folder, next to the app-*
                        // folders. Both later checks look for it there.
                        File.WriteAllText(Path.Combine(Path.GetDirectoryName(exeDirectory), VersionLockFile), packageVersion);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("CheckPCPatchVersionAndModifyIfNeed Error : " + e.Message);
            }
        }

        private static void CheckPCPatchVersionAndRevertAfterUpdate(string patchPath, string exeDirectory)
        {
            try
            {
                Logger.LogInfo($"CheckPCPatchVersionAndRevertAfterUpdate start : {patchPath} , {exeDirectory}");
                string lockFile = Path.Combine(Path.GetDirectoryName(exeDirectory), VersionLockFile);
                string releaseFile = Path.Combine(patchPath, "RELEASES");
                // Runs only while version.lock exists, meaning the rename step actually ran during
                // this or an earlier launch.
                if (File.Exists(releaseFile) && File.Exists(lockFile))
                {
                    var firstLine = File.ReadLines(releaseFile).First();
                    string[] sp = firstLine.Split(' ');
                    string packageName = sp[1];
                    string[] names = packageName.Split('-');
                    Version packVersion = new Version(names[1]);
                    Version tempDefaultVersion = new Version(TempBiggestVersion);
                    //已主动下载诱骗更新包
                    if (packVersion == tempDefaultVersion)
                    {
                        //允许微端覆盖文件夹则回退
                        DeleteDirectory(patchPath);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("CheckPCPatchVersionAndRevertAfterUpdate Error : " + e.Message);
            }
        }

        private static void CheckPCPatchVersionAfterUpdateFinish(string exeDirectory)
        {
            Logger.LogInfo($"CheckPCPatchVersionAfterUpdateFinish start : {exeDirectory}");
            string baseFolder = Path.GetDirectoryName(exeDirectory);
            string lockFile = Path.Combine(baseFolder, VersionLockFile);
            // version.lock is cleared over two launches. First, when RELEASES in packages still
            // says 1.0.999, the installed folder and package are renamed to the locked version.
            // Second, when RELEASES already shows the locked version, other app-* folders and the
            // lock file are removed. Any other state throws and is logged, and the lock file is
            // left in place.
            if (File.Exists(lockFile))
            {
                try
                {
                    string lockVersion = File.ReadAllText(lockFile);
                    Version realVersion = new Version(lockVersion);
                    // This reads the packages folder next to the app folders, not UpdatePatchPath.
                    string patchPath = Path.Combine(baseFolder, "packages");
                    string releases = Path.Combine(patchPath, "RELEASES");
                    var firstLine = File.ReadLines(releases).First();
                    var sp = firstLine.Split(' ');
                    var packageName = sp[1];
                    var names = packageName.Split('-');
                    Version fakeVersion = new Version(names[1]);
                    Version tempDefaultVersion = new Version(TempBiggestVersion);

                    if (fakeVersion == tempDefaultVersion)
                    {
                        string packagePath = Path.Combine(patchPath, packageName);
                        var dstFileName = names[0] + "-" + lockVersion + "-" + names[2];
                        var dstPath = Path.Combine(patchPath, dstFileName);
                        string currentVersionDir = Path.Combine(baseFolder, "app-" + TempBiggestVersion);
                        string lockVersionDir = Path.Combine(baseFolder, "app-" + lockVersion);
                        // app-1.0.999 is renamed to app-<lockVersion>, e.g. app-1.2.3. The package
                        // file and RELEASES are renamed only after the folder move succeeds, so a
                        // failed move leaves RELEASES at 1.0.999 and the next launch tries again.
                        if (TryMoveDirectory(currentVersionDir, lockVersionDir))
                        {
                            File.Move(packagePath, dstPath);
                            string content = sp[0] + " " + dstFileName + " " + sp[2];
                            File.WriteAllText(releases, content);
                        }
                        else
                        {
                            throw new Exception("Move app failed");
                        }
                    }
                    else if (fakeVersion == realVersion)
                    {
                        // lockVersion, the raw lock file text, is used as a plain substring test
                        // below. For example, with "1.2.3", a folder named app-1.2.3 is kept and
                        // all other app-* folders under the base folder are deleted.
                        string[] dirs = Directory.GetDirectories(baseFolder);
                        foreach (string directory in dirs)
                        {
                            // 不包含版本号
                            if (!directory.Contains(lockVersion) && directory.Contains("app-"))
                            {
                                DeleteDirectory(directory);
                            }
                        }
                        // The lock file is removed only after the cleanup loop, and
                        // DeleteDirectory does not throw. So this branch runs once per lock file.
                        File.Delete(lockFile);
                    }
                    else
                    {
                        throw new Exception($"诱骗策略失败, fakeVersion : {fakeVersion}, lockVersion : {realVersion}");
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("CheckPCPatchVersionAfterUpdateFinish Error : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Each attempt first kills every process whose main module path starts with the target
        /// folder, then tries Directory.Move. The wait between attempts grows by one second each
        /// time: 1 s, 2 s, 3 s, 4 s. The last failure is rethrown, so false is returned only when
        /// maxRetries is below 1.
        /// </summary>
        private static bool TryMoveDirectory(string source, string target, int maxRetries = 5)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    Logger.LogInfo($"Attempt {attempt} of {maxRetries} to move {source} to {target}");
                    // 主动结束所有可能占用目标路径的进程
                    foreach (var process in Process.GetProcesses())
                    {
                        try
                        {
                            // MainModule throws for processes this one cannot inspect. The empty
                            // catch skips those processes.
                            if (process.MainModule?.FileName?.StartsWith(target, StringComparison.OrdinalIgnoreCase) == true)
                            {
                                Logger.LogInfo($"Found process locking directory: {process.ProcessName} (PID: {process.Id})");
                                // 拿来就杀
                                process.Kill();
                                // Waits at most 5 s per killed process. The move may still fail if
                                // the process has not exited by then, which the retry loop covers.
                                process.WaitForExit(5000);
                            }
                        }
                        catch { }
                    }

                    // 获取父目录权限信息
                    var dir = new DirectoryInfo(Path.GetDirectoryName(target));
                    // The ACL is read only so it can be logged. A failure to read it counts as a
                    // failed attempt and goes to the generic catch.
                    var security = dir.GetAccessControl();
                    Logger.LogInfo($"Directory permissions: {security.GetSecurityDescriptorSddlForm(AccessControlSections.All)}");

                    // 尝试移动目录
                    Directory.Move(source, target);
                    Logger.LogInfo($"Successfully moved directory on attempt {attempt}");
                    return true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.LogError($"Attempt {attempt}: 权限不足: {ex.Message}");
                    if (attempt == maxRetries) throw;
                }
                catch (IOException ex)
                {
                    Logger.LogError($"Attempt {attempt}: 文件夹被占用或路径已存在: {ex.Message}");
                    if (attempt == maxRetries) throw;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Attempt {attempt}: 其他错误: {ex.Message}");
                    if (attempt == maxRetries) throw;
                }
                // 等待后重试（逐步增加等待时间）
                Thread.Sleep(1000 * attempt);
            }
            return false;
        }

        private static void RenameUnityResources()
        {
            //重命名 Priority_Queue.dll/mdl/rdl 为 Priority Queue.dll/mdl/rdl
            Assembly thisExe = Assembly.GetExecutingAssembly();
            var dataPath = Path.Combine(Path.GetDirectoryName(thisExe.Location), "LastWar_Data", "Resources");
            string path1 = Path.Combine(dataPath, "unity_default_resources");
            string path2 = Path.Combine(dataPath, "unity default resources");
            // Renames only when the target name is missing, so repeated launches are no-ops. When
            // both names exist, the underscore file is left as is.
            if(!File.Exists(path2) && File.Exists(path1))
            {
                File.Move(path1, path2);
            }

            var dataPath2 = Path.Combine(Path.GetDirectoryName(thisExe.Location), "LastWar_Data", "Assemblies");
            if (Directory.Exists(dataPath2))
            {
                string path3 = Path.Combine(dataPath2, "Priority_Queue.dll");
                string path4 = Path.Combine(dataPath2, "Priority Queue.dll");
                if (!File.Exists(path4) && File.Exists(path3))
                {
                    File.Move(path3, path4);
                }
                path3 = Path.Combine(dataPath2, "Priority_Queue.mdl");
                path4 = Path.Combine(dataPath2, "Priority Queue.mdl");
                if (!File.Exists(path4) && File.Exists(path3))
                {
                    File.Move(path3, path4);
                }
                path3 = Path.Combine(dataPath2, "Priority_Queue.rdl");
                path4 = Path.Combine(dataPath2, "Priority Queue.rdl");
                if (!File.Exists(path4) && File.Exists(path3))
                {
                    File.Move(path3, path4);
                }
            }
        }

        private static void RunOnUninstall(UpdateManager mgr)
        {
            // 还原桌面快捷方式
            string originLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), (IsDevVersion ? LastWarAppNameDev : LastWarAppName) + ".lnk");
            // Only a shortcut renamed to the game name by RunAfterInstalled is renamed back to the
            // exe name. The Squirrel removal call below is skipped when that shortcut is missing;
            // the registry and anti-cheat cleanup still run.
            if (!File.Exists(originLink))
            {
                ClearRegister();
                ClearACE();
                return;
            }
            string appName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            string realLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), appName + ".lnk");
            // Restores the exe-based name so that RemoveShortcutForThisExe can find the shortcut
            // it created.
            File.Move(originLink, realLink);

            // 移除快捷方式
            EasyModeMixin.RemoveShortcutForThisExe(mgr);

            // 清除注册表内容
            ClearRegister();

            // 清除ACE
            ClearACE();
        }

        private static void ClearRegister()
        {
            try
            {
                if (!string.IsNullOrEmpty(RegisterPath))
                {
                    string[] paths = RegisterPath.Split('\\');
                    // Only a two-part path such as "A\B" is accepted. Then only subkey B under
                    // HKCU\Software\A is deleted, and A itself is left.
                    if (paths.Length == 2)
                    {
                        string parentKeyName = paths[0];
                        string subKeyName = paths[1];
                        RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey("Software", true);
                        if (softwareKey != null)
                        {
                            RegistryKey key = softwareKey.OpenSubKey(parentKeyName, true);
                            if (key != null)
                            {
                                key.DeleteSubKeyTree(subKeyName);
                                key.Flush();
                                key.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"ClearRegister error: " + e.Message);
            }
        }

        private static void ClearACE()
        {
            try
            {
                string thisExe = Assembly.GetExecutingAssembly().Location;
                // When the running exe lives in an app-1.* folder, the setup is looked up beside
                // it. Otherwise the setup is looked for in the first app-1.* subfolder that
                // contains it, and the search stops there.
                if (thisExe.Contains("app-1."))
                {
                    string targetDirectory = Path.GetDirectoryName(thisExe);
                    string aceDirectory = Path.Combine(targetDirectory, "AntiCheatExpert");
                    string destExePath = Path.Combine(aceDirectory, "ACE-Setup64.exe");
                    if (File.Exists(destExePath))
                    {
                        Logger.LogInfo("Start Clear ACE from internal Launch, app path : " + destExePath);
                        // runas with UseShellExecute asks for elevation. A refused prompt throws
                        // and is logged by the catch.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = destExePath,
                            Arguments = "-q",
                            CreateNoWindow = true,
                            UseShellExecute = true,//执行带权限要求的
                            Verb = "runas",
                            WindowStyle = ProcessWindowStyle.Hidden
                        }).WaitForExit();
                    }
                }
                else
                {
                    string targetDirectory = Path.GetDirectoryName(thisExe);
                    foreach (var directory in Directory.GetDirectories(targetDirectory))
                    {
                        if (directory.Contains("app-1."))
                        {
                            var aceDirectory = Path.Combine(directory, "AntiCheatExpert");
                            var destExePath = Path.Combine(aceDirectory, "ACE-Setup64.exe");
                            if (File.Exists(destExePath))
                            {
                                Logger.LogInfo("Start Clear ACE from external Launch, app path : " + destExePath);
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = destExePath,
                                    Arguments = "-q",
                                    CreateNoWindow = true,
                                    UseShellExecute = true,//执行带权限要求的
                                    Verb = "runas",
                                    WindowStyle = ProcessWindowStyle.Hidden
                                }).WaitForExit();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"ClearACE error: " + e.Message);
            }
        }

        private static string GetAppVersion(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                Logger.LogError($"目录不存在或为空: {dir}");
                return null;
            }

            string versionFile = Path.Combine(dir, "AppVersion.info");
            if (!File.Exists(versionFile))
            {
                Logger.LogError($"AppVersion.info 文件不存在: {versionFile}");
                return null;
            }

            try
            {
                string content = File.ReadAllText(versionFile).Trim();
                if (string.IsNullOrEmpty(content))
                {
                    Logger.LogError($"AppVersion.info 文件内容为空: {versionFile}");
                    return null;
                }

                Logger.LogInfo($"读取到版本信息: {content}");
                string[] parts = content.Split('|');
                if (parts.Length < 1 || string.IsNullOrEmpty(parts[0]))
                {
                    Logger.LogError($"版本格式不正确，无法解析: {content}");
                    return null;
                }

                string gameVersion = parts[0].Trim();

                Logger.LogInfo($"成功解析版本号: {gameVersion}");

                return gameVersion;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.LogError($"无权限读取文件 {versionFile}: {ex.Message}");
                return null;
            }
            catch (IOException ex)
            {
                Logger.LogError($"读取文件时发生IO错误 {versionFile}: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"读取版本文件时发生未知错误 {versionFile}: {ex.Message}");
                return null;
            }
        }

        public static bool UninstallACE()
        {
            string currentProcessPath = Assembly.GetExecutingAssembly().Location;
            string exeDirectory = Path.GetDirectoryName(currentProcessPath);
            string targetDirectory = Path.GetDirectoryName(exeDirectory);
            // The marker sits in the parent of the app folder, so it survives app-* folder
            // replacement, and the uninstaller runs at most once per install root.
            string aceExecutedFlagFile = Path.Combine(targetDirectory, ACEUninstallExecuteMarkFile);
            if (File.Exists(aceExecutedFlagFile))
            {
                return true;
            }

            // This uses the ProgramFiles special folder, whose value depends on the bitness of
            // this process.
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string uninstallerPath = Path.Combine(programFilesX86, "AntiCheatExpert", "Uninstaller.exe");
            if (!File.Exists(uninstallerPath))
            {
                Logger.LogInfo($"ACE uninstaller not found at path: {uninstallerPath}");
                // No uninstaller is present, so the marker is written and the check is skipped on
                // later launches.
                File.WriteAllText(aceExecutedFlagFile, $"Executed at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                Logger.LogInfo($"Execution marker created: {aceExecutedFlagFile}");
                return true;
            }

            try
            {
                // The dialog shows only an OK button, so this returns false only if the dialog
                // result is not IDOK.
                if (ShowUninstallConfirmation() == false)
                {
                    return false;
                }

                // 执行带权限要求的
                Logger.LogInfo("Start Clear ACE from external Launch, app path : " + uninstallerPath);
                var startInfo = new ProcessStartInfo
                {
                    FileName = uninstallerPath,
                    Arguments = "-q",                // 添加静默参数
                    CreateNoWindow = true,
                    UseShellExecute = true,         // 允许使用shell执行
                    Verb = "runas",                // 请求管理员权限
                    WindowStyle = ProcessWindowStyle.Hidden // 隐藏控制台窗口
                };

                Process process = null;
                try
                {
                    // A refused elevation prompt throws here, and the outer catch returns false,
                    // which stops the launch.
                    process = Process.Start(startInfo);
                    if (process == null)
                    {
                        Logger.LogError("Process.Start returned null. Failed to start uninstaller.");
                        return false;
                    }

                    Logger.LogInfo("Waiting for ACE uninstaller to complete...");
                    process.WaitForExit();

                    int exitCode = process.ExitCode;
                    // Only exit code 0 writes the marker. Any other code makes the check run again
                    // on the next launch.
                    if (exitCode != 0)
                    {
                        Logger.LogError($"Uninstaller failed with exit code: {exitCode}");
                        return false;
                    }

                    File.WriteAllText(aceExecutedFlagFile, $"Executed at: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    Logger.LogInfo("ACE uninstaller completed successfully.");
                    return true;
                }
                finally
                {
                    process?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to start ACE uninstaller: {ex.Message}");
                return false;
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(
            IntPtr hWnd,          // 父窗口句柄
            string lpText,        // 消息内容
            string lpCaption,     // 对话框标题
            uint uType            // 按钮类型与图标样式
        );

        // 常量定义
        const uint MB_OK = 0x00000000;
        /// <summary>
        /// The type has no button flags, so the dialog shows the default single OK button.
        /// </summary>
        const uint MB_ICONINFORMATION = 0x00000040;
        const int IDOK = 1;

        public static bool ShowUninstallConfirmation()
        {
            // 调用 W 版本函数
            int result = MessageBoxW(
                IntPtr.Zero,
                "To uninstall a disabled program, the system will request administrator privileges in the next step.",
                "Uninstall ACE Confirmation",
                MB_ICONINFORMATION
            );

            // 判断用户点击的按钮
            return result == IDOK;
        }

        public static bool ShowUninstallFailedConfirmation()
        {
            // 调用 W 版本函数
            int result = MessageBoxW(
                IntPtr.Zero,
                "Please allow the uninstallation of the disabled program to continue launching the game.",
                "ACE Uninstall Failed",
                MB_ICONINFORMATION
            );

            // 判断用户点击的按钮
            return result == IDOK;
        }

        /// <summary>
        /// Squirrel creates the shortcut under the exe name. It is renamed to the game's display
        /// name, which is the name RunOnUninstall later looks for. An existing display-name
        /// shortcut skips all of this, including the resource rename and the shell refresh.
        /// </summary>
        private static void RunAfterInstalled(UpdateManager mgr)
        {
            // 判断桌面快捷方式
            string originLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), (IsDevVersion ? LastWarAppNameDev : LastWarAppName) + ".lnk");
            if (File.Exists(originLink))
            {
                return;
            }
            // 判断是否已有快捷方式
            string appName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            string realLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), appName + ".lnk");
            if (!File.Exists(realLink))
            {
                // 尝试创建快捷方式
                EasyModeMixin.CreateShortcutForThisExe(mgr);
            }

            if (File.Exists(realLink))
            {
                // 重命名为 Last War 快捷方式
                File.Move(realLink, originLink);
            }

            RenameUnityResources();

            // Notifies the shell so that the renamed desktop shortcut shows up without a manual
            // refresh.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Copies AppVersion.info from the app folder to its parent. On install, forceReset
        /// replaces any existing copy. On update it is false, so an existing copy is kept as it is.
        /// </summary>
        private static void UpdateInstallAppVersion(bool forceReset = true)
        {
            string currentProcessPath = Assembly.GetExecutingAssembly().Location;
            string exeDirectory = Path.GetDirectoryName(currentProcessPath);
            string sourceFile = Path.Combine(exeDirectory, "AppVersion.info");

            try
            {
                if (File.Exists(sourceFile))
                {
                    string targetDirectory = Path.GetDirectoryName(Path.GetDirectoryName(currentProcessPath));
                    string userInfo = Path.Combine(targetDirectory, "AppVersion.info");
                    if (File.Exists(userInfo))
                    {
                        if (forceReset)
                        {
                            File.Delete(userInfo);
                        }
                        else
                        {
                            return;
                        }
                    }
                    string content = File.ReadAllText(sourceFile);
                    File.WriteAllText(userInfo, content);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("RunOnlyInInitInstall error: " + ex.Message);
            }
        }

        //创建卸载批处理文件
        private static void CreateUninstallBat(string targetDirectory)
        {
            string batFilePath = Path.Combine(targetDirectory, "Uninstall.bat");
            string content = "@echo off\r\nUpdate.exe --uninstall\r\n";
            File.WriteAllText(batFilePath, content);
        }

        // 读取RELEASES文件的逻辑
        public static IEnumerable<ReleaseEntry> LoadLocalReleases(string localReleaseFile)
        {
            // RELEASES is read as UTF-8 and parsed fully before the reader is closed, so the
            // returned entries do not depend on the open stream.
            using (var reader = new StreamReader(File.OpenRead(localReleaseFile), Encoding.UTF8))
            {
                return ReleaseEntry.ParseReleaseFile(reader.ReadToEnd());
            }
        }

        //生成完整包实现
        /// <summary>
        /// 将差量包还原为完整包
        /// 差量包能执行的依据是包存储的路径下面有差量包依赖的完整包
        /// </summary>
        /// <param name="patchPath"></param>
        private static bool HandleDeltaPackages(string patchPath)
        {
            IEnumerable<ReleaseEntry> localReleases = Enumerable.Empty<ReleaseEntry>();
            var baseFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var baseDir = Path.Combine(baseFolder, "../packages");
            if (!Directory.Exists(baseDir))
            {
                baseDir = Path.Combine(baseFolder, "packages");
                if (!Directory.Exists(baseDir))
                {
                    return false;
                }
            }
            //使用 packages下的Releases文件，将包的状态变为落地时的状态
            var baseReleaseFile = Path.Combine(baseDir, "RELEASES");
            if (!File.Exists(baseReleaseFile))
            {
                return false;
            }
            try
            {
                localReleases = Program.LoadLocalReleases(baseReleaseFile);
            }
            catch (Exception exception)
            {
                Logger.LogError(string.Format("Failed to load local releases, starting from scratch {0}", exception));
                return false;
            }

            //至少有 1 个元素才会出现 0
            var currentRelease = localReleases.Count() > 0 ? localReleases.MaxBy((x) => x.Version).First()
                : null;
            if (null == currentRelease)
            {
                return false;
            }

            //重构合并package内全量包内容
            var releasePath = Path.Combine(patchPath, "RELEASES");
            var releasePathInfo = new FileInfo(releasePath);
            if (!releasePathInfo.Exists)
            {
                string message = string.Format("The file {0} does not exist, something is probably broken with your application", releasePathInfo.FullName);
                Logger.LogInfo(message);

                var nupkgFiles = new DirectoryInfo(patchPath).GetFiles("*.nupkg");
                if (nupkgFiles.Length == 0)
                {
                    // With no RELEASES and no .nupkg files, this throws out of HandleDeltaPackages
                    // instead of returning false.
                    throw new Exception(message);
                }

                // Builds a missing RELEASES from the .nupkg files present in the folder.
                ReleaseEntry.WriteReleaseFile(nupkgFiles.Select(x => ReleaseEntry.GenerateFromFile(x.FullName)), releasePathInfo.FullName);
            }

            string text = File.ReadAllText(releasePathInfo.FullName, Encoding.UTF8);

            // check if we are staging a beta/alpha and adjust versions accordingly
            var bid = getOrCreateStagedUserId(baseDir);
            var releases = ReleaseEntry.ParseReleaseFileAndApplyStaging(text, bid);
            if (!releases.Any())
            {
                return true;
            }

            var deltaPackage = releases.Where(x => x.IsDelta);
            if (!deltaPackage.Any())
            {
                return true;
            }

            bool needUpdateReleasesFile = false;
            ReleaseEntry baseFullPackage = null;
            string baseFullPackageFilePath = null;
            //顺序执行
            foreach (var release in releases)
            {
                if (release.IsDelta)
                {
                    string replaceName = release.Filename;
                    replaceName = replaceName.Replace("-delta.nupkg", "-full.nupkg");
                    string fullPackFile = Path.Combine(patchPath, replaceName);
                    if (!File.Exists(fullPackFile))
                    {
                        if (null == baseFullPackage)
                        {
                            // The first delta with no full package uses the newest full package
                            // from the base packages folder. Later deltas use the full package
                            // just written into patchPath.
                            baseFullPackage = currentRelease;
                            baseFullPackageFilePath = Path.Combine(baseDir, baseFullPackage.Filename);
                        }
                        else
                        {
                            baseFullPackageFilePath = Path.Combine(patchPath, baseFullPackage.Filename);
                        }

                        try
                        {
                            var baseFullPackageInfo = new ReleasePackage(baseFullPackageFilePath, false);
                            var deltaPackageInfo = new ReleasePackage(Path.Combine(patchPath, release.Filename), false);
                            var builder = new DeltaPackageBuilder(Directory.GetParent(baseFolder).FullName);
                            var outputPackage = builder.ApplyDeltaPackage(baseFullPackageInfo, deltaPackageInfo, fullPackFile);
                            var tmpInfo = new FileInfo(outputPackage.InputPackageFile);

                            var newVersion = ReleaseEntry.GenerateFromFile(tmpInfo.FullName);
                            if (newVersion == null)
                            {
                                return false;
                            }
                            //删除差量包（还原时需要依赖原始全量包，所以要在生成全量包后删除）
                            if (File.Exists(deltaPackageInfo.InputPackageFile))
                            {
                                File.Delete(deltaPackageInfo.InputPackageFile);
                            }

                            baseFullPackage = newVersion;
                            needUpdateReleasesFile = true;
                        }
                        catch (Exception e)
                        {
                            Logger.LogError("Create full package failed: " + e.Message);
                            return false;
                        }
                    }
                }
                else
                {
                    // A full package listed in RELEASES becomes the base for the next delta in the
                    // list.
                    baseFullPackage = release;
                }
            }

            // RELEASES is rebuilt from every .nupkg now in patchPath, so the full packages just
            // built are listed and the deleted deltas are not.
            if (needUpdateReleasesFile)
            {
                //重新生成全量包Releases文件
                var nupkgFiles = new DirectoryInfo(patchPath).GetFiles("*.nupkg");
                if (nupkgFiles.Length == 0)
                {
                    return false;
                }
                File.Delete(releasePathInfo.FullName);
                ReleaseEntry.WriteReleaseFile(nupkgFiles.Select(x => ReleaseEntry.GenerateFromFile(x.FullName)), releasePathInfo.FullName);
            }

            return true;
        }

        //合并完整包辅助函数
        private static void SwapByteOrder(byte[] guid)
        {
            // Guid.ToByteArray stores its first three fields (4, 2 and 2 bytes) little-endian.
            // Reversing each field gives the big-endian order that the name-based UUID hash uses.
            // The same swap, applied to the result, turns it back into the layout the Guid
            // constructor expects.
            SwapBytes(guid, 0, 3);
            SwapBytes(guid, 1, 2);
            SwapBytes(guid, 4, 5);
            SwapBytes(guid, 6, 7);
        }

        private static void SwapBytes(byte[] guid, int left, int right)
        {
            var temp = guid[left];
            guid[left] = guid[right];
            guid[right] = temp;
        }

        public static Guid CreateGuidFromHash(byte[] nameBytes, Guid namespaceId)
        {
            // convert the namespace UUID to network order (step 2)
            var namespaceBytes = namespaceId.ToByteArray();
            // Swaps in place on a copy from ToByteArray, so namespaceId itself is not changed.
            SwapByteOrder(namespaceBytes);

            // comput the hash of the name space ID concatenated with the name (step 4)
            byte[] hash;
            using (var sha1Provider = SHA1.Create())
            {
                sha1Provider.TransformBlock(namespaceBytes, 0, namespaceBytes.Length, null, 0);
                sha1Provider.TransformFinalBlock(nameBytes, 0, nameBytes.Length);
                hash = sha1Provider.Hash;
            }

            // most bytes from the hash are copied straight to the bytes of the new GUID (steps 5-7, 9, 11-12)
            var newGuid = new byte[16];
            // SHA-1 yields 20 bytes, but a GUID holds only 16, so the last 4 hash bytes are
            // dropped.
            Array.Copy(hash, 0, newGuid, 0, 16);

            // set the four most significant bits (bits 12 through 15) of the time_hi_and_version field to the appropriate 4-bit version number from Section 4.1.3 (step 8)
            newGuid[6] = (byte)((newGuid[6] & 0x0F) | (0x05 << 4));

            // set the two most significant bits (bits 6 and 7) of the clock_seq_hi_and_reserved to zero and one, respectively (step 10)
            newGuid[8] = (byte)((newGuid[8] & 0x3F) | 0x80);

            // convert the resulting UUID to local byte order (step 13)
            SwapByteOrder(newGuid);

            return new Guid(newGuid);
        }

        /// <summary>
        /// The ID is kept in .betaId so that the same install gets the same staging decision across
        /// launches.
        /// </summary>
        private static Guid? getOrCreateStagedUserId(string packagePath)
        {
            var path = Path.Combine(packagePath, ".betaId");
            var ret = default(Guid);

            try
            {
                // A missing file makes ReadAllText throw, and unparsable text throws here. Both
                // cases fall through to creating a new ID.
                if (!Guid.TryParse(File.ReadAllText(path, Encoding.UTF8), out ret))
                {
                    throw new Exception("File was read but contents were invalid");
                }
                Logger.LogInfo("Using existing staging user ID: " + ret.ToString());
                return ret;
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("Couldn't read staging user ID, creating a blank one {0}", ex));
            }

            // okay if the file doesn't exist or we can't read it for
            // whatever reason, write a new ID into it. Just log if we
            // can't write it, this user is going to miss out on a beta
            // at some point.
            var rand = new Random();
            // 4096 random bytes are hashed with the fixed namespace, which gives a version 5 GUID
            // with no link to the machine or user.
            var bytes = new byte[4096];
            rand.NextBytes(bytes);
            ret = CreateGuidFromHash(bytes, IsoOidNamespace);

            try
            {
                File.WriteAllText(path, ret.ToString(), Encoding.UTF8);
                Logger.LogInfo("Generated new staging user ID: " + ret.ToString());
                return ret;
            }
            catch (Exception ex)
            {
                Logger.LogError(string.Format("Couldn't write out staging user ID, this user probably shouldn't get beta anything {0}", ex));
            }

            // Reached only when .betaId could not be read or written. The caller gets null for the
            // ID.
            return default(Guid?);
        }

        public static IList<TSource> MaxBy<TSource, TKey>(
            this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector)
        {
            // Null checks are repeated here because the three-argument overload checks them as
            // well.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }
            return source.MaxBy(keySelector, Comparer<TKey>.Default);
        }

        public static IList<TSource> MaxBy<TSource, TKey>(
            this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector,
            IComparer<TKey> comparer)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }
            if (comparer == null)
            {
                throw new ArgumentNullException("comparer");
            }
            return ExtremaBy(source, keySelector, (key, minValue) => comparer.Compare(key, minValue));
        }

        private static IList<TSource> ExtremaBy<TSource, TKey>(
            IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector,
            Func<TKey, TKey, int> compare)
        {
            // Returns every element that ties for the largest key, in source order, not just one.
            // Callers that want a single item take First().
            var result = new List<TSource>();

            using (var enumerator = source.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    // An empty sequence throws rather than returning an empty list. That is why
                    // HandleDeltaPackages checks Count() first.
                    throw new InvalidOperationException("Source sequence doesn't contain any elements.");
                }
                var current = enumerator.Current;
                var resKey = keySelector(current);
                result.Add(current);
                while (enumerator.MoveNext())
                {
                    var candidate = enumerator.Current;
                    var key = keySelector(candidate);

                    var comparison = compare(key, resKey);
                    if (comparison == 0)
                    {
                        result.Add(candidate);
                    }
                    else if (comparison > 0)
                    {
                        result = new List<TSource> { candidate };
                        resKey = key;
                    }
                }
            }

            return result;
        }
    }
}

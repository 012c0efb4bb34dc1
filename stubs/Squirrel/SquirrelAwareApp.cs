// Stands in for the Squirrel update library: the install, update, uninstall and first-run hooks
// that the installer starts the app with.
using System;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// --squirrel-install V, --squirrel-updated V and --squirrel-uninstall V call their hook with
        /// V and end the process with exit code 0; --squirrel-firstrun calls its hook and returns;
        /// anything else returns.
        /// </summary>
        public static void HandleEvents(
            Action<Version> onInitialInstall = null,
            Action<Version> onAppUpdate = null,
            Action<Version> onAppUninstall = null,
            Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length < 2)
            {
                return;
            }

            if (args[1] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }

            Action<Version> hook;
            switch (args[1])
            {
                case "--squirrel-install":
                    hook = onInitialInstall;
                    break;
                case "--squirrel-updated":
                    hook = onAppUpdate;
                    break;
                case "--squirrel-uninstall":
                    hook = onAppUninstall;
                    break;
                default:
                    return;
            }

            hook?.Invoke(new Version(args[2]));
            Environment.Exit(0);
        }
    }
}

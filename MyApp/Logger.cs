using System;
using System.IO;
using System.Reflection;

namespace MyApp
{
    /// <summary>
    /// Appends "yyyy-MM-dd HH:mm:ss [LEVEL] message" lines to launcher.log in the install root, the
    /// folder above the launcher's folder. It never throws, since catch blocks call it.
    /// </summary>
    static class Logger
    {
        public static void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public static void LogError(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            try
            {
                string exeDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string logFile = Path.Combine(Path.GetDirectoryName(exeDirectory), "launcher.log");
                // Shared for writing, so that two launchers can log at the same time.
                using (var stream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

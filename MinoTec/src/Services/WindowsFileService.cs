namespace MinoTec.Services
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// File work on Windows. Starting with the system is a small command file in the user's
    /// Startup folder that starts the running executable.
    /// </summary>
    public class WindowsFileService : IFileService
    {
        /// <summary>
        /// The name of the command file in the Startup folder.
        /// </summary>
        private const string StartupFileName = "Solnemex.cmd";

        /// <summary>
        /// Gets the path of the command file; null when the system has no Startup folder (as under
        /// Mono on Linux).
        /// </summary>
        private static string StartupFilePath
        {
            get
            {
                var startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                return string.IsNullOrEmpty(startupFolder) ? null : Path.Combine(startupFolder, StartupFileName);
            }
        }

        /// <inheritdoc />
        public bool IsStartupActive()
        {
            return StartupFilePath != null && File.Exists(StartupFilePath);
        }

        /// <inheritdoc />
        public void CreateStartup(string args)
        {
            if (StartupFilePath == null)
            {
                return;
            }

            var executablePath = Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule.FileName;
            // "start" returns at once, so the console window of the command file closes; /D runs
            // the application in its own folder, where its relative paths point.
            File.WriteAllText(
                StartupFilePath,
                "@start \"\" /D \"" + Path.GetDirectoryName(executablePath) + "\" \"" + executablePath + "\" " + args + "\r\n");
        }

        /// <inheritdoc />
        public void DeleteStartup()
        {
            if (StartupFilePath == null)
            {
                return;
            }

            File.Delete(StartupFilePath);
        }
    }
}

using System;
using System.IO;
using System.Threading;
using MinoTec.Models.ApplicationState;

namespace MinoTec.util.SystemNotify
{
    /// <summary>
    /// Watches the folder that a later launch writes shared.txt into and hands the text to the
    /// application state: "start" asks to show the window, anything else is a number to call. The
    /// file is deleted once read, so each launch is handled once.
    /// </summary>
    public class SharedFilesWatcher : IDisposable
    {
        private const string SharedFileName = "shared.txt";
        private const int ReadAttempts = 10;

        private readonly IApplicationState _applicationState;
        private readonly object _readLock = new object();
        private FileSystemWatcher _watcher;

        public SharedFilesWatcher(IApplicationState applicationState)
        {
            _applicationState = applicationState;
        }

        /// <summary>
        /// Starts watching the folder, creating it when it is missing.
        /// </summary>
        public void Run(string folder)
        {
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder, SharedFileName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Created += OnSharedFileWritten;
            _watcher.Changed += OnSharedFileWritten;
            _watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            _watcher?.Dispose();
        }

        /// <summary>
        /// One write raises several events. The first that finds text takes it and deletes the
        /// file; the others find no file or no text.
        /// </summary>
        private void OnSharedFileWritten(object sender, FileSystemEventArgs args)
        {
            lock (_readLock)
            {
                var text = TakeSharedText(args.FullPath);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                // The state acts on the change at once, on this thread. A failure there must not
                // end the process from a watcher thread.
                try
                {
                    if (text == "start")
                    {
                        _applicationState.IsSecondAppStarted = true;
                    }
                    else
                    {
                        _applicationState.TelBrowserNumber = text;
                    }
                }
                catch (Exception exception)
                {
                    Endpoint.instance()?.utilLogWrite(2, "SharedFilesWatcher", "Cannot handle shared file: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// The writer may still hold the file, so a failed read is retried for a while.
        /// </summary>
        private static string TakeSharedText(string path)
        {
            for (var attempt = 0; attempt < ReadAttempts; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    var text = File.ReadAllText(path).Trim();
                    if (text.Length > 0)
                    {
                        File.Delete(path);
                    }
                    return text;
                }
                catch (IOException exception)
                {
                    Endpoint.instance()?.utilLogWrite(4, "SharedFilesWatcher", "Cannot read shared file yet: " + exception.Message);
                    Thread.Sleep(50);
                }
                catch (UnauthorizedAccessException exception)
                {
                    Endpoint.instance()?.utilLogWrite(4, "SharedFilesWatcher", "Cannot read shared file yet: " + exception.Message);
                    Thread.Sleep(50);
                }
            }

            return null;
        }
    }
}

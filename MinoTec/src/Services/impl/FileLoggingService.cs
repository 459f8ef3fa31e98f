namespace MinoTec.Services.impl
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Splat;

    /// <summary>
    /// Service for writing log to file
    /// </summary>
    public class FileLoggingService : IFileLoggingService, ILogger
    {
        public string FilePath { get; }

        public LogLevel Level { get; }

        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Creates instance of a service to log data to file
        /// </summary>
        /// <param name="level">Lowest level that is written</param>
        /// <param name="filePath">Path to logging file, default log.txt</param>
        public FileLoggingService(LogLevel level = LogLevel.Debug, string filePath = "log.txt")
        {
            FilePath = filePath;
            Level = level;
        }
   
        /// <summary>
        /// Log with no type.
        /// </summary>
        /// <param name="msg">
        /// Message.
        /// </param>
        /// <param name="level">
        /// The level.
        /// </param>
        public async Task Log(string msg, LogLevel level)
        {
            await WriteLogEntry($"{DateTime.Now:dd/MM/yyyy HH:mm} | [{level}]: {msg}");
        }

        /// <summary>
        /// Log with type.
        /// </summary>
        /// <param name="msg">
        /// Message.
        /// </param>
        /// <param name="type">
        /// Class type.
        /// </param>
        /// <param name="level">
        /// Log level.
        /// </param>
        /// <returns>
        /// Task.
        /// </returns>
        public async Task LogWithType(string msg, Type type, LogLevel level)
        {
            await WriteLogEntry($"{DateTime.Now:dd/MM/yyyy HH:mm} | [{level}|{type}]: {msg}");
        }

        /// <summary>
        /// Log with exception.
        /// </summary>
        /// <param name="exception">
        /// The exception.
        /// </param>
        /// <param name="msg">
        /// Message.
        /// </param>
        /// <param name="level">
        /// Log level.
        /// </param>
        /// <returns>
        /// Task.
        /// </returns>
        public async Task LogException(Exception exception, string msg, LogLevel level)
        {
            await WriteLogEntry(
                $"{DateTime.Now:dd/MM/yyyy HH:mm} | [{level}] [exception:{exception.GetType()}] [source:{exception.Source}] [message:{exception.Message}]: {msg}");
        }

        /// <summary>
        /// Log with exception and type.
        /// </summary>
        /// <param name="exception">
        /// The exception.
        /// </param>
        /// <param name="msg">
        /// Message.
        /// </param>
        /// <param name="type">
        /// Class type.
        /// </param>
        /// <param name="level">
        /// Log level.
        /// </param>
        /// <returns>
        /// Task.
        /// </returns>
        public async Task LogExceptionWithType(Exception exception, string msg, Type type, LogLevel level)
        {
            await WriteLogEntry(
                $"{DateTime.Now:dd/MM/yyyy HH:mm} | [{level}|{type}] [exception:{exception.GetType()}] [source:{exception.Source}] [message:{exception.Message}]: {msg}");
        }

        /// <summary>
        /// Opens file stream and writes encoded log entry; one entry is written at a time, since
        /// the file is opened for this writer alone.
        /// </summary>
        /// <param name="entry">Log entry.</param>
        /// <returns>Task.</returns>
        private async Task WriteLogEntry(string entry)
        {
            await _writeLock.WaitAsync();
            try
            {
                using (var file = File.Open(FilePath, FileMode.Append, FileAccess.Write))
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(entry + Environment.NewLine);
                    if (!file.CanWrite)
                    {
                        return;
                    }

                    try
                    {
                        await file.WriteAsync(buffer, 0, buffer.Length);
                    }
                    catch (InvalidOperationException e)
                    {
                        Console.WriteLine("Cannot write log! " + e.Message);
                    }
                }
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <inheritdoc />
        public async void Write(string message, LogLevel logLevel)
        {
            if (logLevel >= Level)
            {
                await Log(message, logLevel);
            }
        }

        /// <inheritdoc />
        public async void Write(Exception exception, string message, LogLevel logLevel)
        {
            if (logLevel >= Level)
            {
                await LogException(exception, message, logLevel);
            }
        }

        /// <inheritdoc />
        public async void Write(string message, Type type, LogLevel logLevel)
        {
            if (logLevel >= Level)
            {
                await LogWithType(message, type, logLevel);
            }
        }

        /// <inheritdoc />
        public async void Write(Exception exception, string message, Type type, LogLevel logLevel)
        {
            if (logLevel >= Level)
            {
                await LogExceptionWithType(exception, message, type, logLevel);
            }
        }
    }
}

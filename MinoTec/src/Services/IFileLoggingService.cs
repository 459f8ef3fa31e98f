namespace MinoTec.Services
{
    using System;
    using System.Threading.Tasks;
    using Splat;

    /// <summary>
    /// Writes log entries to a file.
    /// </summary>
    public interface IFileLoggingService
    {
        /// <summary>
        /// Logs a message.
        /// </summary>
        Task Log(string msg, LogLevel level);

        /// <summary>
        /// Logs a message with the type it comes from.
        /// </summary>
        Task LogWithType(string msg, Type type, LogLevel level);

        /// <summary>
        /// Logs a message with an exception.
        /// </summary>
        Task LogException(Exception exception, string msg, LogLevel level);

        /// <summary>
        /// Logs a message with an exception and the type it comes from.
        /// </summary>
        Task LogExceptionWithType(Exception exception, string msg, Type type, LogLevel level);
    }
}

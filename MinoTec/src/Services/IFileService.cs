namespace MinoTec.Services
{
    /// <summary>
    /// File work of the host system: the entry that starts the application with the system.
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// True when the application starts with the system.
        /// </summary>
        bool IsStartupActive();

        /// <summary>
        /// Makes the application start with the system, with the given command line arguments.
        /// </summary>
        /// <param name="args">
        /// The command line arguments; empty for none.
        /// </param>
        void CreateStartup(string args);

        /// <summary>
        /// Stops the application from starting with the system.
        /// </summary>
        void DeleteStartup();
    }
}

// Stand-in for the web API server: the console start, `mono ApiServer.exe <port> <data.json>`.
namespace MinoTec.Stubs.ApiServer
{
    using System;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// Starts the server on the given port with the given data file and runs until Enter or kill.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: ApiServer.exe <port> <data.json>");
                return 1;
            }

            var server = new ApiServer(int.Parse(args[0], CultureInfo.InvariantCulture), args[1]);
            server.Start();
            Console.WriteLine($"ApiServer listening on http://127.0.0.1:{args[0]}/ (Enter stops it)");

            // Without a console input (started in the background) it runs until killed.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }

            server.Stop();
            return 0;
        }
    }
}

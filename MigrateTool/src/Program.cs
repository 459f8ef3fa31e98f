using System;

namespace MigrateTool
{
    public static class Program
    {
        /// <summary>
        /// Takes the old client's settings file, its contact list and the folder that holds
        /// Messages/, and migrates them into the new client's store.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: MigrateTool <settings.ini> <contacts.xml> <folder with Messages/>");
                return 1;
            }

            Migrator.Migrate(args[0], args[1], args[2]);
            return 0;
        }
    }
}

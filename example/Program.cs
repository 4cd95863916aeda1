/*
 * Command-line demo that loads the stored settings, adds one server built from the arguments,
 * saves, and then reads the settings back into a new object to print what was actually stored.
 * Load must run before AddServer so existing servers are kept, and Save must run before the second
 * Load. With a fifth argument it also exports the stored settings to an XML file and prints the
 * servers that importing that file gives.
 */
using System;
using CydaLix.PINsafeTools;

namespace Example
{
    /// <summary>
    /// Usage: Example.exe name host port connectionType [exportFile.xml]
    /// Adds a server to the stored settings, saves them, and prints what is stored.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: Example.exe name host port Direct|IIS|ISA|Proxied [exportFile.xml]");
                return 1;
            }

            Settings settings = new Settings();
            settings.Load();
            // With nothing stored, Load gives one empty server named "default"; start from none.
            if (!settings.Configured) settings.Clear();
            ServerSettings server = settings.AddServer(args[0]);
            // A refused name does not end the run: the settings are still saved and printed, and
            // the exit code stays 0.
            if (server == null)
            {
                Console.WriteLine("AddServer refused the name '" + args[0] + "': it is empty or already there.");
            }
            else
            {
                server.Server = args[1];
                server.Port = args[2];
                // Parsing ignores case, so "iis" works; an unknown type name throws and ends the
                // program before Save.
                server.ConnectionType = (ServerType)Enum.Parse(typeof(ServerType), args[3], true);
                Console.WriteLine("Added " + server);
            }
            settings.Save();

            // A fresh instance, so the printout shows what Load reads back rather than the object
            // just edited.
            Settings stored = new Settings();
            stored.Load();
            Console.WriteLine("Stored servers:");
            PrintServers(stored);

            if (args.Length > 4)
            {
                stored.ExportSettings(args[4]);
                Console.WriteLine("Exported to " + args[4] + "; imported servers:");
                // ImportSettings is static and returns a new Settings built from the file; stored
                // is left as it was.
                PrintServers(Settings.ImportSettings(args[4]));
            }
            return 0;
        }

        static void PrintServers(Settings settings)
        {
            foreach (ServerSettings server in settings)
            {
                Console.WriteLine("  " + server.Index + " " + server);
                Console.WriteLine("    ImageUrl:         " + server.ImageUrl);
                Console.WriteLine("    IndexUrl:         " + server.IndexUrl);
                Console.WriteLine("    StringRequestUrl: " + server.StringRequestUrl);
            }
        }
    }
}

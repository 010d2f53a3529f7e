// Stand-in for the phone (see Phone.cs): reads commands, one a line, from standard input (typed,
// or a file: `< script.txt`) and writes what the phone shows. Arguments: --fresh starts with empty
// app data. The app's data folder is $ANDROID_APP_DATA, else ~/.local/share/<package>.
using System;
using System.IO;
using System.Linq;

namespace Launcher
{
    static class Program
    {
        static int Main(string[] args)
        {
            var dataDir = Android.App.Application.DataDir;
            if (args.Contains("--fresh") && Directory.Exists(dataDir))
                Directory.Delete(dataDir, true);
            var phone = new Phone();
            try
            {
                phone.Start();
                if (!Console.IsInputRedirected)
                    Console.WriteLine("Commands: screen, tap, hold, type, back, menu, home, wait, answer, scan, photo, probe, notify, drop, " +
                                      "bluetooth, offline, online, permission, restrict, token, pick, toggle, quit");
                string line;
                while ((line = Prompt()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length > 0)
                        phone.Execute(line);
                }
                return 0;
            }
            catch (Exception e)
            {
                // On a phone an exception nobody catches ends the app.
                Console.Error.WriteLine($"[Android] the app stopped: {e}");
                return 1;
            }
        }

        static string Prompt()
        {
            if (!Console.IsInputRedirected)
                Console.Write("> ");
            var line = Console.ReadLine();
            if (line != null && Console.IsInputRedirected)
                Console.WriteLine("> " + line);
            return line;
        }
    }
}

using System;

namespace UnholyRites.Example
{
    /// <summary>
    /// Starts the host: <c>--root DIR</c> is the game folder that holds BepInEx/config (a fresh
    /// temporary folder when left out), <c>--cheats</c> loads a save started with cheats enabled.
    /// Events are then read from standard input, one per line.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string root = null;
            bool cheats = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length)
                {
                    root = args[++i];
                }
                else if (args[i] == "--cheats")
                {
                    cheats = true;
                }
                else
                {
                    Console.Error.WriteLine("usage: example [--root DIR] [--cheats] < events");
                    return 2;
                }
            }
            using (var host = new Host(Console.Out, root, cheats))
            {
                host.Run(Console.In);
            }
            return 0;
        }
    }
}

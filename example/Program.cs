using System;
using System.Globalization;
using SULFURTogether;
using SULFURTogether.Api;

namespace UnholyRites.Example
{
    /// <summary>
    /// Starts the host: <c>--root DIR</c> is the game folder that holds BepInEx/config (a fresh
    /// temporary folder when left out), <c>--cheats</c> loads a save started with cheats enabled.
    /// <c>--host PORT</c> / <c>--join PORT</c> loads the multiplayer mod first, which hosts a session on this
    /// machine's port / joins the one hosted there; <c>--friendly-fire</c> is the hosted session's setting.
    /// Events are then read from standard input, one per line.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string root = null;
            bool cheats = false;
            bool friendlyFire = false;
            SessionRole role = SessionRole.None;
            int port = 0;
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
                else if ((args[i] == "--host" || args[i] == "--join") && i + 1 < args.Length
                    && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out port))
                {
                    role = args[i++] == "--host" ? SessionRole.Host : SessionRole.Client;
                }
                else if (args[i] == "--friendly-fire")
                {
                    friendlyFire = true;
                }
                else
                {
                    Console.Error.WriteLine("usage: example [--root DIR] [--cheats] [--host PORT | --join PORT] [--friendly-fire] < events");
                    return 2;
                }
            }
            TogetherPlugin.Open(role, port, friendlyFire);
            using (var host = new Host(Console.Out, root, cheats, role != SessionRole.None))
            {
                host.Run(Console.In);
            }
            return 0;
        }
    }
}

// Stand-in host: the console program that plays BepInEx's loader and the game for one plugin.
// Usage: Host [--plugin ShaderHelper|ShaderHelperForMac] [--world <game folder>]
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string plugin = "ShaderHelper", world = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--plugin": plugin = args[i + 1]; break;
                    case "--world": world = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            var session = HostSession.Start(plugin, world);
            Console.WriteLine("host: game folder " + session.GameRoot + ". " + HostSession.HelpText);
            Console.CancelKeyPress += (s, e) => session.End();
            string line;
            while (!session.Quit && (line = Console.ReadLine()) != null) session.Run(line);
            session.End();
            return 0;
        }
    }
}

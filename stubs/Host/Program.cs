// Stand-in host: the console program that plays BepInEx's loader and the game for one plugin.
// Usage: Host [--plugin ShaderHelper|ShaderHelperForMac] [--world <game folder>] [--script <file>]
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string plugin = "ShaderHelper", world = null, script = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--plugin": plugin = args[i + 1]; break;
                    case "--world": world = args[i + 1]; break;
                    case "--script": script = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            var session = HostSession.Start(plugin, world);
            Console.WriteLine("host: game folder " + session.GameRoot + ". " + HostSession.HelpText);
            var input = script != null ? new StreamReader(script) : Console.In;
            string line;
            while (!session.Quit && (line = input.ReadLine()) != null)
            {
                if (script != null) Console.WriteLine("> " + line);
                session.Run(line);
            }
            return 0;
        }
    }
}

// Test helper shared by both test projects: the host in a process of its own, on a changed copy of the example world.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Host.Tests
{
    public static class ChildHost
    {
        /// <summary>Copies the example world without the files <paramref name="leaveOut"/> picks, lets <paramref name="change"/>
        /// edit the copy, runs the host on it with the arguments and the input lines; returns what it printed.</summary>
        public static string Run(string[] args, Func<string, bool> leaveOut, Action<string> change, string input)
        {
            var world = HostSession.FindWorld();
            var copy = Path.Combine(Path.GetTempPath(), "shaderhelper-child-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            foreach (var file in Directory.GetFiles(world, "*", SearchOption.AllDirectories).Where(f => !leaveOut(f)))
            {
                var to = Path.Combine(copy, Path.GetRelativePath(world, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            change(copy);
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--world", copy }.Concat(args))
                { RedirectStandardInput = true, RedirectStandardOutput = true };
            using var host = Process.Start(start);
            host.StandardInput.Write(input);
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Directory.Delete(copy, true);
            return output;
        }
    }
}

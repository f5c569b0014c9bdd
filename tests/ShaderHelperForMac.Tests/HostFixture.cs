using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Host.Tests;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShaderHelperForMac.Tests
{
    public sealed class HostFixture : PluginHostFixture
    {
        public HostFixture() : base("ShaderHelperForMac") { }

        /// <summary>The plugin's rule file of that name in the session's game folder.</summary>
        public string RuleFile(string name) => Path.Combine(Session.GameRoot, "BepInEx", "config", "ShaderHelperForMac", name);

        /// <summary>Writes a rule file, then waits (at most 10 s) until the plugin's file watcher, on another thread, has
        /// reloaded the rules.</summary>
        public void WriteRules(string file, string text)
        {
            Session.TakeOutput();
            File.WriteAllText(file, text);
            var watch = Stopwatch.StartNew();
            while (!Session.TakeOutput().Contains("Config loaded:"))
            {
                Assert.True(watch.Elapsed.TotalSeconds < 10, "the rule files were not reloaded after " + file + " was written");
                Thread.Sleep(10);
            }
        }

        /// <summary>Writes a bundle file under BepInEx/plugins, as a mod ships one.</summary>
        public void WriteBundle(string path, string text)
        {
            string file = Path.Combine(Session.GameRoot, "BepInEx", "plugins", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        /// <summary>Runs the test with a rule file of that name holding the text, then removes the file and reloads.</summary>
        public void WithRules(string name, string text, System.Action test)
        {
            string file = RuleFile(name);
            try
            {
                WriteRules(file, text);
                test();
            }
            finally
            {
                File.Delete(file);
                Session.Run("shaderhelper reload");
            }
        }

        /// <summary>The console sweep (it reloads the rule files first), run to its end.</summary>
        public string Sweep() => Session.Run("shaderhelper sweep") + Session.Run("frames 3");

        /// <summary>The renderer materials named so (instances included).</summary>
        public static Material[] MaterialsOn(string material) =>
            Resources.FindObjectsOfTypeAll<Renderer>().SelectMany(r => r.sharedMaterials)
                .Where(m => m != null && (m.name == material || m.name == material + " (Instance)")).Distinct().ToArray();

        /// <summary>The shaders of the renderer materials named so (instances included).</summary>
        public static Shader[] ShadersOn(string material) => MaterialsOn(material).Select(m => m.shader).Distinct().ToArray();
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}

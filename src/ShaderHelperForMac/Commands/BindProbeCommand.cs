using System.Linq;
using ShaderHelperForMac.Provenance;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    /// <summary>
    /// `bindprobe`: the [BindProbe] collision scan on demand. For each vanilla shader name with a
    /// loaded shader, every same-named Shader instance (a bundle copy beside the game's own) and
    /// how many live materials bind each one.
    /// </summary>
    internal static class BindProbeCommand
    {
        internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            var materialsByShaderId = Resources.FindObjectsOfTypeAll<Material>()
                .Where(m => m != null && m.shader != null)
                .GroupBy(m => m.shader.GetInstanceID())
                .ToDictionary(g => g.Key, g => g.Count());
            var groups = Resources.FindObjectsOfTypeAll<Shader>()
                .Where(s => s != null && BundleAttribution.IsVanillaShaderName(s.name))
                .GroupBy(s => s.name)
                .OrderBy(g => g.Key, System.StringComparer.Ordinal)
                .ToList();
            int collisions = 0;
            foreach (var g in groups)
            {
                bool collision = g.Count() > 1;
                if (collision) collisions++;
                Plugin.Log.LogInfo($"[BindProbe] name='{g.Key}'  instances={g.Count()}{(collision ? "  COLLISION" : "")}");
                foreach (Shader s in g)
                {
                    materialsByShaderId.TryGetValue(s.GetInstanceID(), out int mats);
                    Plugin.Log.LogInfo($"[BindProbe]   id={s.GetInstanceID()}  isSupported={s.isSupported}" +
                        $"  canonical={Plugin.CanonicalShaderIds.Contains(s.GetInstanceID())}  materials={mats}");
                }
            }
            args.Context.AddString($"ShaderHelperForMac: bindprobe — {groups.Count} vanilla shader name(s) loaded, {collisions} with more than one instance. Check BepInEx/LogOutput.log for [BindProbe] lines.");
        }
    }
}

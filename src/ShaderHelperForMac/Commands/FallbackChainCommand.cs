/*
 * Prints each entry of the plugin's two shader chains with what Shader.Find returns for its name
 * and every loaded shader of that name, and marks the entry whose loaded shader is the one in use.
 * Each line goes to both the console and the BepInEx log through Emit. FallbackChain is checked
 * against Plugin.FallbackShader, and TransparentChain against the shader of
 * Plugin._transparentMat, which shows as none while that material is null.
 */
using System.Linq;
using UnityEngine;

namespace ShaderHelperForMac.Commands
{
    /// <summary>
    /// `fallbackchain`: how each FallbackChain and TransparentChain entry resolves now —
    /// Shader.Find's result, the loaded shaders of that name, and which entry is in use.
    /// </summary>
    internal static class FallbackChainCommand
    {
        internal static void Handle(Plugin instance, Terminal.ConsoleEventArgs args)
        {
            void Emit(string line)
            {
                args.Context.AddString(line);
                Plugin.Log.LogInfo("[FallbackChain] " + line);
            }
            // Fetched once, then filtered for each entry by exact, case-sensitive name.
            Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
            Shader? transparentShader = Plugin._transparentMat != null ? Plugin._transparentMat.shader : null;
            foreach (var (label, chain, active) in new[]
            {
                ("FallbackChain", Plugin.FallbackChain, Plugin.FallbackShader),
                ("TransparentChain", Plugin.TransparentChain, transparentShader),
            })
            {
                Emit($"{label} (in use: {(active != null ? $"'{active.name}' id={active.GetInstanceID()}" : "none")}):");
                for (int i = 0; i < chain.Length; i++)
                {
                    string name = chain[i];
                    Shader found = Shader.Find(name);
                    var matches = loaded.Where(s => s != null && s.name == name).ToList();
                    string findText = found != null
                        ? $"id={found.GetInstanceID()} isSupported={found.isSupported} canonical={Plugin.CanonicalShaderIds.Contains(found.GetInstanceID())}"
                        : "null";
                    // Active is judged by instance id among all loaded shaders of the entry's
                    // name, not by Shader.Find. An entry therefore shows as active even when Find
                    // returns another shader of the same name.
                    bool isActive = active != null && matches.Any(s => s.GetInstanceID() == active.GetInstanceID());
                    Emit($"  [{i + 1}] '{name}'  Shader.Find: {findText}  Resources: {matches.Count} ({matches.Count(s => s.isSupported)} supported" +
                         (matches.Count > 0 ? "; ids " + string.Join(",", matches.Select(s => s.GetInstanceID() + (s.isSupported ? "" : "(unsupported)"))) : "") + ")" +
                         (isActive ? "  ← ACTIVE" : ""));
                }
            }
        }
    }
}

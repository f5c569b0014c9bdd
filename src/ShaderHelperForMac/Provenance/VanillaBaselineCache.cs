using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ShaderHelperForMac.Provenance
{
    // SKELETON: to be written by the start-and-sweep work.
    internal static class VanillaBaselineCache
    {
        internal static string? GetValheimVersionViaReflection() => throw new NotImplementedException();
        internal static bool TryExtractEmbeddedBaseline(string configDir, ManualLogSource log) => throw new NotImplementedException();
        internal static bool TryLoad(string configDir, ManualLogSource log, HashSet<string> matNames, HashSet<string> bundleNames,
            HashSet<string> shaderNames, out string? valheimVersion) => throw new NotImplementedException();
        /// <summary>Writes the cache file (capturevanilla); returns its path.</summary>
        internal static string Save(string configDir, ICollection<string> matNames, ICollection<string> bundleNames,
            ICollection<string> shaderNames, string? valheimVersion) => throw new NotImplementedException();
    }
}

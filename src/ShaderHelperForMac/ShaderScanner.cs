using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ShaderHelperForMac
{
    // SKELETON: to be written by the start-and-sweep work.
    internal static class ShaderScanner
    {
        internal static int ScanPlugins(string pluginPath, Dictionary<string, string> modShaderDlls, ManualLogSource log) => throw new NotImplementedException();
        internal static bool IsLikelySafeShader(string shaderName) => throw new NotImplementedException();
    }
}

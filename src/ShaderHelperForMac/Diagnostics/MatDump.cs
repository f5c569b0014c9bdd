using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelperForMac.Diagnostics
{
    // SKELETON: to be written by the commands work.
    internal static class MatDump
    {
        internal static void DumpMatPropertiesIfTargeted(Material mat, string label) { }
        internal static string RunMatDumpDiff(string labelA, string labelB) => throw new NotImplementedException();
        internal static string SanitizeMatDumpLabel(string label) => throw new NotImplementedException();
        internal static void EmitMatDumpBlock(Material mat, string label, List<Action<string>> emit) => throw new NotImplementedException();
    }
}

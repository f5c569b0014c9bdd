using HarmonyLib;
using ShaderHelper.Apply;
using UnityEngine;

namespace ShaderHelper.Patches
{
    // Material.shader setter Postfix: sees every assignment of any shader to any material from
    // anywhere, after it applied.
    [HarmonyPatch(typeof(Material), "shader", MethodType.Setter)]
    internal static class PatchMaterialShaderSetter
    {
        /// <summary>
        /// Sees this mod's own shader writes too; OnAssigned counts them in its total.
        /// </summary>
        private static void Postfix(Material __instance, Shader value)
            => Scan.LateShaders.OnAssigned(__instance, value);
    }
}

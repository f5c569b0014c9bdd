/*
 * Holds fixed names of Unity's built-in shaders and default materials for name lookups elsewhere.
 * Targets only tries Shader.Find for a name when it is in the case-insensitive ShaderNames set. It
 * hands the count of loaded copies under the pass-through name to PassThroughTarget.
 * DefaultMaterialNames compares case-sensitively, unlike ShaderNames.
 */
using System;
using System.Collections.Generic;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// The shaders that exist without any AssetBundle — Unity's own built-ins.
    /// </summary>
    internal static class UnityBuiltIns
    {
        /// <summary>
        /// The placeholder shape is read from a shader with this name. Targets finds it through a
        /// case-insensitive dictionary, while EnsurePlaceholder needs an exact ordinal match.
        /// Shaders whose shape equals it are refused in the structural and prefab tiers.
        /// </summary>
        internal const string ErrorShaderName = "Hidden/InternalErrorShader";

        /// <summary>
        /// The pass-through built-in shader.
        /// </summary>
        internal const string PassThroughShaderName = "Hidden/BlitCopy";

        // Names of Unity's built-in shaders.
        internal static readonly HashSet<string> ShaderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Standard",
            "Standard (Specular setup)",
            "Standard (Roughness setup)",
            "Sprites/Default",
            "Sprites/Mask",
            "UI/Default",
            "UI/DefaultFont",
            "UI/Unlit/Text",
            "UI/Unlit/Transparent",
            "Unlit/Color",
            "Unlit/Texture",
            "Unlit/Transparent",
            "Unlit/Transparent Cutout",
            "Diffuse",
            "Mobile/Diffuse",
            "Transparent/Diffuse",
            "VertexLit",
            "Mobile/VertexLit",
            "Legacy Shaders/Particles/Alpha Blended",
            "Legacy Shaders/Particles/Additive",
            "Legacy Shaders/Particles/Additive (Soft)",
            "Legacy Shaders/Particles/Multiply",
            "Legacy Shaders/Particles/VertexLit Blended",
            "Particles/Standard Unlit",
            "Particles/Standard Surface",
            "TextMeshPro/Distance Field",
            "TextMeshPro/Distance Field (Surface)",
            "TextMeshPro/Distance Field Overlay",
            "TextMeshPro/Distance Field SSD",
            "TextMeshPro/Mobile/Distance Field",
            "TextMeshPro/Mobile/Distance Field - Masking",
            "TextMeshPro/Mobile/Distance Field Overlay",
            "TextMeshPro/Bitmap",
            "TextMeshPro/Mobile/Bitmap",
            "TextMeshPro/Sprite",
            "GUI/Text Shader",
        };

        /// <summary>
        /// Names of Unity's built-in default materials.
        /// </summary>
        internal static readonly HashSet<string> DefaultMaterialNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "Default-Line",
            "Default-Material",
            "Default-Particle",
            "Default-ParticleSystem",
            "Sprites-Default",
            "Font Material",
        };
    }
}

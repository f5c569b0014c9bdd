/*
 * Holds fixed lists of known shader names and two name predicates. The arrays hold the Valheim,
 * Unity built-in, fallback and transparent names. Two case-insensitive hash sets are built from
 * the first two arrays for fast membership checks. The class keeps no mutable state beyond these
 * static fields, which are set once when the type initializes.
 */
using System;
using System.Collections.Generic;
using ShaderHelperForMac.Replacement;

namespace ShaderHelperForMac.Shaders
{
    /// <summary>
    /// Known shader names and shader classification data.
    /// </summary>
    internal static class ShaderCatalog
    {
        /// <summary>
        /// Uses string equality, which is ordinal and case-sensitive, so "particles/standard unlit"
        /// returns false. Likewise, the built-in "Particles/Standard Surface" returns false,
        /// because only the "Surface2" spelling is listed.
        /// </summary>
        public static bool IsParticleCapableShaderName(string name) =>
            name == "Particles/Standard Unlit"
            || name == "Legacy Shaders/Particles/Alpha Blended"
            || name == "Particles/Standard Surface2";

        /// <summary>
        /// Matching is a case-insensitive prefix test, so "Standard (Specular setup)",
        /// "standardFoo" and "Legacy Shaders/Particles/Additive" all return true, while "" returns
        /// false. No exclusion list is consulted here, so a name in ValheimShaderNames with one of
        /// these prefixes would still return true.
        /// </summary>
        public static bool IsAggressivelySwappable(string shaderName) =>
            shaderName.StartsWith("Standard", StringComparison.OrdinalIgnoreCase)
         || shaderName.StartsWith("Particles/", StringComparison.OrdinalIgnoreCase)
         || shaderName.StartsWith("Legacy Shaders/", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Source for ValheimShaderNameSet; because that set ignores case, "custom/piece" counts as
        /// a match, and a repeated entry here collapses to one set member.
        /// </summary>
        public static readonly string[] ValheimShaderNames = new string[]
        {
            // Shaders shipped in Valheim's own bundles.
            "Custom/Piece", "Custom/Creature", "Custom/Vegetation", "Custom/StaticRock",
            "Custom/Lit", "Custom/LitParticles", "Custom/FlowOpaque", "Custom/Billboard",
            "Custom/DistantLod", "Custom/WaterLily", "Custom/Trilinear", "Custom/Decal",
            "Custom/Cliff", "Custom/Skybox", "Custom/Distortion", "Custom/Player", "Custom/Blob",
            "Custom/Bonemass", "Custom/Grass", "Custom/Heightmap", "Custom/Rug", "Custom/ShadowBlob",
            "Custom/Tar", "Custom/Trilinearmap", "Custom/Yggdrasil", "Custom/Yggdrasil_root",
            "Custom/Water", "Custom/WaterBottom", "Custom/WaterMask", "Custom/Clouds",
            "Custom/Flow", "Custom/SkyboxProcedural", "Custom/SkyObject", "Custom/icon", "Custom/LitGui",
            "Custom/mapshader", "Custom/UI/AntiAliasedCircle", "Custom/UI_BGBlur",
            // Particle shaders that are created by mods rather than bundled by Valheim itself.
            "Custom/AlphaParticle", "Custom/Gradient Mapped Particle (Unlit)", "Custom/Mesh Flipbook Particle",
            "Custom/Particle (Unlit)", "Custom/ParticleDecal",
            "FX/Glass/Stained BumpDistort", "FX/Glass/Stained",
            "Unlit/Lighting",
            // Used by the Cliffdeco prefabs.
            "ToonDeferredShading", "ToonDeferredShading2017",
            "Earthquake/Tree", "Earthquake/Leaf",
            "Hovl/Particles/Additive", "Hovl/Particles/AlphaBlend",
        };

        // ===== Pre-mod Unity-built-in shader names =====
        // Names that Unity loads before any mod runs (Standard, Sprites, UI defaults).
        public static readonly string[] UnityBuiltInShaderNames = new string[]
        {
            "Standard", "Standard (Specular setup)", "Standard (Roughness setup)",
            "Sprites/Default", "Sprites/Mask",
            "UI/Default", "UI/DefaultFont", "UI/Unlit/Text", "UI/Unlit/Transparent",
            "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "Unlit/Transparent Cutout",
            "Diffuse", "Mobile/Diffuse", "Transparent/Diffuse",
            "VertexLit", "Mobile/VertexLit",
            "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive",
            "Legacy Shaders/Particles/Additive (Soft)", "Legacy Shaders/Particles/Multiply",
            "Legacy Shaders/Particles/VertexLit Blended",
            "Particles/Standard Unlit", "Particles/Standard Surface",
        };

        // O(1) lookup over the Valheim and Unity built-in shader names.
        public static readonly HashSet<string> ValheimShaderNameSet
            = new HashSet<string>(ValheimShaderNames, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Static readonly initializers run in textual order, so each set must stay below the array
        /// it copies; moved above it, the constructor would receive null and the type initializer
        /// would throw.
        /// </summary>
        public static readonly HashSet<string> UnityBuiltInShaderNameSet
            = new HashSet<string>(UnityBuiltInShaderNames, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both names here also appear in ValheimShaderNames, so each one is a member of
        /// ValheimShaderNameSet.
        /// </summary>
        public static readonly string[] FallbackChain = new string[]
        {
            "Custom/Creature", "Custom/Piece",
        };
        // ===== Transparent-sweep fallback chain =====
        // Priority ordering over candidate shaders.
        public static readonly string[] TransparentChain = new string[]
        {
            "Particles/Standard Unlit",                "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Standard Surface2",             // URP-renamed Surface variant (Unity 2021+)
            "Sprites/Default", "UI/Default",
        };
    }
}

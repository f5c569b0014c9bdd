using System;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// Unity's instance suffixes and Jotunn's mock prefix, resolved where a name's
    /// <i>identity</i> is read.
    ///
    /// Unity adds <c> (Instance)</c> to an instanced material and <c>(Clone)</c> to any
    /// instantiated object; neither is a renaming, both say the item is a copy, and both are
    /// dropped to give the base name.
    /// </summary>
    internal static class Names
    {
        private const string InstanceSuffix = " (Instance)";
        /// <summary>
        /// Because of the missing space, TrimEnd below removes any space that is left, so "Mat
        /// (Clone)" gives "Mat".
        /// </summary>
        private const string CloneSuffix = "(Clone)"; // Unity drops the space before "(Clone)"
        internal const string JotunnMockPrefix = "JVLmock_";

        /// <summary>
        /// The base name, and whether anything was removed. Right-to-left and repeated, since a
        /// clone of an instance carries both.
        /// </summary>
        internal static string MaterialBase(string name, out bool copy)
        {
            copy = false;
            // A null name is returned as an empty string and copy stays false.
            if (string.IsNullOrEmpty(name)) return name ?? "";
            string s = name;
            // The loop strips suffixes repeatedly: "Mat (Instance)(Clone)" becomes "Mat
            // (Instance)" and then "Mat", with copy set to true.
            for (;;)
            {
                if (s.EndsWith(InstanceSuffix, StringComparison.Ordinal))
                    s = s.Substring(0, s.Length - InstanceSuffix.Length);
                else if (s.EndsWith(CloneSuffix, StringComparison.Ordinal))
                    s = s.Substring(0, s.Length - CloneSuffix.Length).TrimEnd();
                else break;
                copy = true;
            }
            return s;
        }

        /// <summary>
        /// A shader name with Jotunn's mock prefix removed, so a mock is named like the shader
        /// it stands in for.
        /// </summary>
        internal static string Shader(string name)
        {
            // A null name is returned as null here, unlike MaterialBase, so callers pass "" when
            // they need a string.
            if (string.IsNullOrEmpty(name)) return name;
            return name.StartsWith(JotunnMockPrefix, StringComparison.Ordinal)
                ? name.Substring(JotunnMockPrefix.Length)
                : name;
        }

        /// <summary>True for a shader name carrying Jotunn's mock prefix.</summary>
        internal static bool IsMock(string shaderName)
        {
            return shaderName != null && shaderName.StartsWith(JotunnMockPrefix, StringComparison.Ordinal);
        }
    }
}

/*
 * Reads a shader's structure (subshader count, active pass count and pass count per subshader),
 * storing -1 for any value whose read throws, and compares such shapes. One shape is kept
 * process-wide as the placeholder reference: Targets.ReadPlaceholder or EnsurePlaceholder sets it
 * from the error shader via SetPlaceholder. It counts as known only when every value in it is
 * non-negative. Until it is known, IsPlaceholder returns false for every shader.
 */
using System;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// A compiled shader's structural skeleton: subshader and pass counts.
    /// </summary>
    internal readonly struct ShaderShape
    {
        internal readonly int Subshaders;
        internal readonly int ActivePasses;
        internal readonly int[] PassesPerSubshader;

        internal ShaderShape(int subshaders, int activePasses, int[] passesPerSubshader)
        {
            Subshaders = subshaders;
            ActivePasses = activePasses;
            // A null array becomes empty, so IsReadable, Equal and ToString can iterate it without
            // a null check.
            PassesPerSubshader = passesPerSubshader ?? Array.Empty<int>();
        }

        public override string ToString()
            => $"sub={Subshaders} passes={ActivePasses} [{string.Join(",", PassesPerSubshader)}]";
    }

    internal static class ShaderStructure
    {
        // Cap on the number of scans made while hunting for the placeholder.
        private const int MaxEnsureScans = 3;

        private static int _ensureScans;

        internal static ShaderShape Placeholder { get; private set; }
        internal static bool PlaceholderKnown { get; private set; }

        /// <summary>
        /// "Known" requires the placeholder to be fully readable: shaders are compared against it, so
        /// an unreadable placeholder must not become the reference.
        /// </summary>
        internal static void SetPlaceholder(ShaderShape shape, bool known)
        {
            Placeholder = shape;
            // For example, (1, 2, [2]) becomes known, while (1, -1, [2]) stays unknown even when
            // known is passed as true.
            PlaceholderKnown = known && IsReadable(shape);
        }

        internal static ShaderShape Read(Shader sh)
        {
            int subs;
            try { subs = sh.subshaderCount; } catch (Exception) { subs = -1; }
            int active;
            try { active = sh.passCount; } catch (Exception) { active = -1; }

            // A zero or failed (-1) subshader count makes no per-index reads and stores an empty
            // array.
            if (subs <= 0) return new ShaderShape(subs, active, Array.Empty<int>());

            var counts = new int[subs];
            for (int i = 0; i < subs; i++)
            {
                try { counts[i] = sh.GetPassCountInSubshader(i); }
                catch (Exception) { counts[i] = -1; }
            }
            return new ShaderShape(subs, active, counts);
        }

        internal static bool IsReadable(ShaderShape s)
        {
            if (s.Subshaders < 0 || s.ActivePasses < 0) return false;
            foreach (int c in s.PassesPerSubshader)
                if (c < 0) return false;
            return true;
        }

        internal static bool Equal(ShaderShape a, ShaderShape b)
        {
            // Unreadable on either side is never equal.
            if (a.Subshaders < 0 || b.Subshaders < 0 || a.ActivePasses < 0 || b.ActivePasses < 0) return false;
            if (a.Subshaders != b.Subshaders || a.ActivePasses != b.ActivePasses) return false;
            if (a.PassesPerSubshader.Length != b.PassesPerSubshader.Length) return false;
            for (int i = 0; i < a.PassesPerSubshader.Length; i++)
            {
                int x = a.PassesPerSubshader[i], y = b.PassesPerSubshader[i];
                // A -1 at the same index on both sides still compares unequal, so two partly
                // unreadable shapes never match.
                if (x < 0 || y < 0 || x != y) return false;
            }
            return true;
        }

        internal static bool IsPlaceholder(Shader sh)
            => sh != null && PlaceholderKnown && Equal(Read(sh), Placeholder);

        /// <summary>
        /// Re-reads the placeholder while it is still unknown (returns fast once known), at most
        /// <see cref="MaxEnsureScans"/> times.
        /// </summary>
        internal static void EnsurePlaceholder()
        {
            // The attempt is counted before scanning, so a scan that throws or finds nothing still
            // uses up one of the three tries.
            if (PlaceholderKnown || _ensureScans >= MaxEnsureScans) return;
            _ensureScans++;
            try
            {
                foreach (var sh in Resources.FindObjectsOfTypeAll<Shader>())
                {
                    // Only an exact, case-sensitive name match is taken. The first match ends the
                    // scan even if its shape is unreadable; the placeholder then stays unknown,
                    // and a later call may scan again.
                    if (sh == null || !string.Equals(sh.name, UnityBuiltIns.ErrorShaderName, StringComparison.Ordinal)) continue;
                    SetPlaceholder(Read(sh), known: true);
                    return;
                }
            }
            catch (Exception) { }
        }
    }
}

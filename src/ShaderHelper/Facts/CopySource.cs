using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// A copy's declared source, read from its own property storage -- the one fact about a
    /// copy that does not travel through a name.
    ///
    /// For every copy sighted whose shader is not an assigned one and whose name resolves by
    /// name, compare the texture its main texture slot names now against the one the original
    /// -- remembered at first sight -- named:
    ///   - same name (and size): counted as the same texture;
    ///   - different name: counted, and the case listed with its own first sight.
    ///
    /// Recorded, never acted on, never gating. Only the textures' names and sizes are kept.
    /// </summary>
    internal static class CopySource
    {
        // The example cases shown; past this only the count keeps growing.
        private const int ExampleCap = 40;

        // First sighting of each original, by base name.
        private static readonly Dictionary<string, Seen> _originals
            = new Dictionary<string, Seen>(StringComparer.Ordinal);

        // First sighting of each copy, by instance id.
        private static readonly Dictionary<int, Seen> _copies
            = new Dictionary<int, Seen>();

        /// <summary>
        /// Counts how many copies fall under each listed case line; it is cleared every pass,
        /// unlike the readings.
        /// </summary>
        private static readonly Dictionary<string, int> _examples
            = new Dictionary<string, int>(StringComparer.Ordinal);

        private static int _byName, _same, _bothEmpty, _sizeOnly, _own, _notComparable,
                           _overflow;

        /// <summary>
        /// Called at the start of every pass. The readings themselves do <i>not</i> reset: an
        /// object outlives the pass, and one read per object already settles it.
        /// </summary>
        internal static void BeginPass()
        {
            _examples.Clear();
            _byName = _same = _bothEmpty = _sizeOnly = _own = _notComparable = _overflow = 0;
        }

        internal static void NoteOriginal(Material m, string baseName, Shader bound)
        {
            if (m == null || bound == null || string.IsNullOrEmpty(baseName)) return;
            // A later sighting with a different texture never replaces the first one.
            if (_originals.ContainsKey(baseName)) return;        // first sighting kept
            // Materials whose shader is an assigned one are not tracked on either side.
            if (AuthoredShader.IsAssigned(baseName, bound.GetInstanceID())) return;
            if (TryRead(m, baseName, bound, out Seen s)) _originals[baseName] = s;
        }

        internal static void NoteCopy(Material m, int id, string baseName, Shader bound)
        {
            // The first reading of a copy is kept; a failed read leaves no entry, so the next
            // sighting tries again.
            if (m == null || bound == null || string.IsNullOrEmpty(baseName)
                || _copies.ContainsKey(id)) return;
            if (AuthoredShader.IsAssigned(baseName, bound.GetInstanceID())) return;
            if (TryRead(m, baseName, bound, out Seen s)) _copies[id] = s;
        }

        /// <summary>
        /// A copy whose texture name differs from its original's. False when either reading
        /// is missing or either side has no texture.
        /// </summary>
        internal static bool OwnTexture(int id, string baseName)
        {
            // Null names mean an empty texture slot; "no texture" on either side never counts as a
            // different texture.
            return Compare(id, baseName, out Seen original, out Seen copy)
                && original.Name != null && copy.Name != null   // BothEmpty is not a declaration
                && !string.Equals(original.Name, copy.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compare the two readings and record the outcome, for copies whose name resolves by
        /// name. <paramref name="verdict"/> is the caller's own word for what was decided,
        /// echoed into any listed case.
        /// </summary>
        internal static void Judge(int id, string baseName, string verdict)
        {
            // The call returns before any counter, so _byName counts only copies whose name
            // resolves by name.
            if (!AuthoredShader.ResolvesByName(baseName, out string wouldBe)) return;
            _byName++;
            if (!Compare(id, baseName, out Seen original, out Seen copy)) { _notComparable++; return; }

            if (original.Name == null && copy.Name == null) { _bothEmpty++; return; }
            // When only one side has a texture, the pair cannot be compared, so it is counted as
            // not comparable and not as a difference.
            if (original.Name == null || copy.Name == null)
            {
                _notComparable++;
                return;
            }

            if (string.Equals(original.Name, copy.Name, StringComparison.Ordinal))
            {
                // With a matching name but, for example, 512x512 against 1024x1024, the pair is
                // counted as size only.
                if (original.Width == copy.Width && original.Height == copy.Height) { _same++; return; }
                _sizeOnly++; // same name, different size
                return;
            }

            _own++;
            AuthoredShader.TryGetCopyFirstSight(id, baseName, out string firstSight);
            string line = $"'{baseName}' copy {copy} vs source {original}: own first sight '{firstSight}' (name gives '{wouldBe}') -> {verdict}";
            // New distinct cases are dropped once ExampleCap is reached, but repeats of a case
            // already listed still add to its count.
            if (!_examples.ContainsKey(line) && _examples.Count >= ExampleCap) { _overflow++; return; }
            int n; _examples.TryGetValue(line, out n);
            _examples[line] = n + 1;
        }

        internal static string Summary()
        {
            return $"copy source by texture: {_byName} cop(ies) of a captured original's name; "
                + $"same texture {_same}, size only {_sizeOnly}, "
                + $"both empty {_bothEmpty}, not comparable {_notComparable}; "
                + $"texture name differs {_own} (decided from their own first sight); "
                + $"{_examples.Count} distinct case(s) listed"
                + (_overflow > 0 ? $", {_overflow} cop(ies) in cases past the first {ExampleCap}." : ".");
        }

        internal static IEnumerable<string> Examples
        {
            get
            {
                // Commonest cases first.
                return _examples.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key,
                    StringComparer.Ordinal)
                    .Select(kv => $"x{kv.Value} {kv.Key}");
            }
        }

        private static bool Compare(int id, string baseName, out Seen original, out Seen copy)
        {
            original = default;
            copy = default;
            // Both readings must come from the same base name and the same texture slot; otherwise
            // their texture names are not comparable.
            return baseName != null
                && _originals.TryGetValue(baseName, out original)
                && _copies.TryGetValue(id, out copy)
                && string.Equals(copy.Base, baseName, StringComparison.Ordinal)
                && string.Equals(original.Slot, copy.Slot, StringComparison.Ordinal);
        }

        private static bool TryRead(Material m, string baseName, Shader bound, out Seen seen)
        {
            seen = default;
            try
            {
                string slot = MainSlot(bound);
                if (slot == null) return false;                       // nothing to compare on
                Texture t = m.GetTexture(slot);
                // An empty slot is a valid reading with a null name and a 0x0 size.
                if (t == null) { seen = new Seen(baseName, slot, null, 0, 0); return true; }
                string n = t.name;
                // A texture without a name gives no reading at all, so the material is read again
                // on a later sighting.
                if (string.IsNullOrEmpty(n)) return false;            // retry, not a verdict
                // Jotunn's mock prefix stripped so both sides are judged in the same terms.
                if (n.StartsWith(Names.JotunnMockPrefix, StringComparison.Ordinal))
                    n = n.Substring(Names.JotunnMockPrefix.Length);
                seen = new Seen(baseName, slot, n, t.width, t.height);
                return true;
            }
            catch (Exception) { return false; } // object retired between scan steps: retry next pass
        }

        // The name the bound shader calls its main texture property: "_MainTex" when it has
        // one, else its first texture property. A shader with neither has no texture to compare.
        private static string MainSlot(Shader sh)
        {
            // _MainTex is preferred over declaration order, so both sides pick the same slot
            // whenever the shader has it.
            if (sh.FindPropertyIndex("_MainTex") >= 0) return "_MainTex";
            for (int i = 0, n = sh.GetPropertyCount(); i < n; i++)
                if (sh.GetPropertyType(i) == ShaderPropertyType.Texture) return sh.GetPropertyName(i);
            return null;
        }

        private readonly struct Seen
        {
            internal readonly string Base, Slot, Name;
            internal readonly int Width, Height;
            internal Seen(string baseName, string slot, string name, int w, int h)
            { Base = baseName; Slot = slot; Name = name; Width = w; Height = h; }
            public override string ToString() =>
                Name != null ? $"{Slot} '{Name}' {Width}x{Height}" : $"{Slot} none";
        }
    }
}

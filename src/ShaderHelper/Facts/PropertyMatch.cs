using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ShaderHelper.Facts
{
    // finds the one vanilla shader whose property set (name and type of every property) is exactly the bound
    // shader's. Hidden/, UI/, GUI/, TextMeshPro/ and Skybox/ families are never candidates, a few names are
    // never returned, and when several vanilla names share the set the tie-break below decides or nothing is
    // reported
    internal static class PropertyMatch
    {
        // a signature needs at least this many properties; fewer identifies nothing
        private const int MinProperties = 2;

        // names that may match but are never returned
        private static readonly HashSet<string> _neverReturned = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Custom/Creature", "Custom/Piece",
        };

        // families that are never candidates
        private static readonly string[] _neverPrefixes = { "Hidden/", "UI/", "GUI/", "TextMeshPro/", "Skybox/" };

        /// <summary>
        /// set by the first Find after BeginPass; targets that resolve later in the pass are not
        /// indexed
        /// </summary>
        private static bool _built;

        // property signature to the vanilla names carrying it, and shader instance id to signature (null for a
        // shader whose properties could not be read)
        private static readonly Dictionary<string, List<string>> _valheimBySignature = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// null entries are cached too, so an unreadable or too-small shader is not read again
        /// until BeginPass
        /// </summary>
        private static readonly Dictionary<int, string> _signatureById = new Dictionary<int, string>();

        // _signatureById keys on instance id, and ids are recycled across bundle generations, so the
        // cache is dropped with every pass.
        internal static void BeginPass()
        {
            _valheimBySignature.Clear();
            _signatureById.Clear();
            _built = false;
        }

        internal static string Find(Shader bound, string boundName)
        {
            if (bound == null) return null;
            if (!_built) Build();

            string signature = Signature(bound);
            if (signature == null || !_valheimBySignature.TryGetValue(signature, out var names)) return null;

            // the never-returned filter runs after the choice. If the tie-break picks such a name,
            // the answer is null, with no fallback to another name.
            string chosen = names.Count == 1 ? names[0] : TieBreak(names, boundName);
            return chosen != null && !_neverReturned.Contains(chosen) ? chosen : null;
        }

        // several vanilla names share the signature: a single exact normalised match wins, else the unique
        // longest normalised name contained in the bound name; otherwise no answer
        private static string TieBreak(List<string> names, string boundName)
        {
            string normBound = Normal(boundName);
            // an empty normalised bound name can match nothing, so no answer
            if (normBound.Length == 0) return null;
            string exact = null, longest = null;
            int exacts = 0, longestLength = 0, longests = 0;
            foreach (string name in names)
            {
                string norm = Normal(name);
                if (norm.Length == 0) continue;
                // e.g. candidates "A/Lit" and "A/Lit Leaves" with bound "A Lit Leaves Alpha": both
                // are contained and no name is exact, so the unique longest "A/Lit Leaves" wins
                if (norm == normBound) { exact = name; ++exacts; continue; }
                if (!normBound.Contains(norm)) continue;
                if (norm.Length > longestLength) { longestLength = norm.Length; longest = name; longests = 1; }
                else if (norm.Length == longestLength) ++longests;
            }
            if (exacts == 1) return exact;
            // two or more exact matches give null, without falling back to the longest containment
            return exacts == 0 && longests == 1 ? longest : null;
        }

        // letters and digits only, lower-cased
        private static string Normal(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static void Build()
        {
            // set first, so a build that throws part-way is not retried within the pass
            _built = true;

            // every vanilla shader name that resolves to a live target, outside the never-candidate families,
            // indexed by property signature
            foreach (string name in VanillaBaseline.ShaderNames)
            {
                if (IsNeverCandidate(name)) continue;
                // Names with no resolved target are skipped, so Targets.Build must run earlier in
                // the pass or the index stays empty.
                if (!Targets.TryGet(name, out var target)) continue;
                var sh = target.Shader;
                if (sh == null) continue;
                string signature = Signature(sh);
                if (signature == null) continue;
                if (!_valheimBySignature.TryGetValue(signature, out var names))
                {
                    _valheimBySignature[signature] = names = new List<string>(1);
                }
                // case-insensitive dedupe keeps the first spelling seen
                if (!names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) names.Add(name);
            }
            // Deterministic tie-order; the singleton case needs no order at all.
            foreach (var names in _valheimBySignature.Values)
            {
                names.Sort(StringComparer.Ordinal);
            }
        }

        private static bool IsNeverCandidate(string name)
        {
            foreach (string prefix in _neverPrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string Signature(Shader sh)
        {
            int id = sh.GetInstanceID();
            if (_signatureById.TryGetValue(id, out string known)) return known;
            string s = null;
            try
            {
                int count = sh.GetPropertyCount();
                // fewer than two properties leave the signature null, so the shader is never
                // matched
                if (count >= MinProperties)
                {
                    var names = new string[count];
                    // e.g. "_Color:0;_MainTex:4;" by ShaderPropertyType values. The ordinal sort
                    // makes declaration order irrelevant, but name case still matters.
                    for (int i = 0; i < count; ++i) names[i] = sh.GetPropertyName(i) + ":" + (int)sh.GetPropertyType(i);
                    Array.Sort(names, StringComparer.Ordinal);
                    var sb = new StringBuilder();
                    foreach (string name in names) sb.Append(name).Append(';');
                    s = sb.ToString();
                }
            }
            catch (Exception)
            {
                // unreadable properties: this shader is no candidate rather than a guess
            }
            _signatureById[id] = s;
            return s;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// Matches an unknown shader to a vanilla name by its property signature, only when the match
    /// is unambiguous.
    /// </summary>
    internal static class PropertyMatch
    {
        private static bool _built;

        // Minimum property count for a signature to be a candidate.
        private const int MinProperties = 2;

        // Names that are never returned as a match.
        private static readonly HashSet<string> _neverReturned = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Custom/Creature",
            "Custom/Piece",
        };

        // Shader name prefixes that are never candidates.
        private static readonly string[] _neverPrefixes = { "Hidden/", "UI/", "GUI/", "TextMeshPro/", "Skybox/" };
        /// <summary>
        /// Signature to every vanilla name carrying it; built lazily on the first Find of a pass.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _valheimBySignature =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private static readonly Dictionary<int, string> _signatureById = new Dictionary<int, string>();

        // _signatureById keys on instance id, and ids are recycled across bundle generations, so the
        // cache is dropped with every pass.
        internal static void BeginPass()
        {
            _valheimBySignature.Clear();
            _signatureById.Clear();
            _built = false;
        }

        // The vanilla shader name whose property signature matches the bound shader, or null.
        internal static string Find(Shader bound, string boundName)
        {
            if (bound == null) return null;
            if (!_built) Build();

            // A shader with fewer than MinProperties properties, or one whose properties cannot be
            // read, has a null signature and never matches.
            string sig = Signature(bound);
            if (sig == null || !_valheimBySignature.TryGetValue(sig, out var names)) return null;

            string pick = names.Count == 1 ? names[0] : TieBreak(names, boundName);
            // A tie that the bound name cannot settle returns null, as does a pick listed in
            // _neverReturned.
            return (pick != null && !_neverReturned.Contains(pick)) ? pick : null;
        }

        // Several vanilla names can share a signature. Never pick by list order: the bound name
        // decides only when it matches exactly one candidate, or contains exactly one longest one.
        private static string TieBreak(List<string> names, string boundName)
        {
            string bound = Normal(boundName);
            // A name with no letters or digits cannot settle a tie, so nothing is picked.
            if (bound.Length == 0) return null;

            string exact = null, prefix = null;
            int exactHits = 0, longest = 0, prefixHits = 0;
            foreach (string n in names)
            {
                string v = Normal(n);
                if (v.Length == 0) continue;

                // Names that normalize alike count as exact hits; two such hits make the tie
                // unresolved.
                if (v == bound) { exact = n; exactHits++; }
                else if (bound.Contains(v))
                {
                    // Only the longest contained candidate competes. For "mypiecewood" with
                    // "piece" and "piecewood", "piecewood" wins alone; two candidates of equal
                    // longest length give null.
                    if (v.Length > longest) { longest = v.Length; prefix = n; prefixHits = 1; }
                    else if (v.Length == longest) prefixHits++;
                }
            }

            if (exactHits == 1) return exact;
            // Any exact hit, even a duplicated one, outranks a containment match.
            if (exactHits == 0 && prefixHits == 1) return prefix;
            return null;
        }

        // Letters and digits only, lower-cased.
        private static string Normal(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        private static void Build()
        {
            // Set first, so a failure during the walk is not retried again within this pass.
            _built = true;

            // Walk the baseline and key it by signature.
            foreach (string name in VanillaBaseline.ShaderNames)
            {
                // Names with no resolved target are skipped, so Targets.Build must run earlier in
                // the pass or the index stays empty.
                if (IsNeverCandidate(name) || !Targets.TryGet(name, out var t) || t.Shader == null) continue;

                string k = Signature(t.Shader);
                if (k == null) continue;

                if (!_valheimBySignature.TryGetValue(k, out var list))
                    _valheimBySignature[k] = list = new List<string>(1);
                // Case-insensitive dedupe, matching the case-insensitive keys of Targets.
                if (!list.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                    list.Add(name);
            }

            // Deterministic tie-order; the singleton case needs no order at all.
            foreach (var list in _valheimBySignature.Values)
                list.Sort(StringComparer.Ordinal);
        }

        private static bool IsNeverCandidate(string name)
        {
            foreach (string p in _neverPrefixes)
                if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The sorted set of (name, type) pairs, cached per pass by instance id.
        private static string Signature(Shader sh)
        {
            int id = sh.GetInstanceID();
            if (_signatureById.TryGetValue(id, out var cached)) return cached;

            string sig = null;
            try
            {
                int count = sh.GetPropertyCount();
                if (count >= MinProperties)
                {
                    string[] pairs = new string[count];
                    for (int i = 0; i < count; i++)
                        pairs[i] = sh.GetPropertyName(i) + ":" + (int)sh.GetPropertyType(i);
                    Array.Sort(pairs, StringComparer.Ordinal);

                    var sb = new StringBuilder();
                    foreach (string p in pairs) sb.Append(p).Append(';');
                    sig = sb.ToString();
                }
            }
            catch (Exception)
            {
                sig = null;
            }

            // Null results are cached too, so a shader that fails is read only once per pass.
            _signatureById[id] = sig;
            return sig;
        }
    }
}

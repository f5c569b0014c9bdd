using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelper.Facts
{
    // the blend pair of a particle material on its authored shader: whether the material lists the pair,
    // whether it sits at the shader's declared default, and what kind of blend the pair makes
    internal readonly struct BlendReading
    {
        /// <summary>
        /// the source property name of the matched pair; null when the shader declares neither pair
        /// </summary>
        internal readonly string Pair;
        internal readonly bool Listed;
        internal readonly bool AtDefault;
        internal readonly bool Failed;
        internal readonly float Src, Dst;
        internal readonly BlendKind Kind;

        internal BlendReading(string pair, bool listed, bool atDefault, float src, float dst, BlendKind kind, bool failed = false)
        {
            Pair = pair; Listed = listed; AtDefault = atDefault; Src = src; Dst = dst; Kind = kind; Failed = failed;
        }
    }

    internal static class ParticleBlend
    {
        // the live pair spellings per build: the SRP standard pair, else the built-in renderer's
        private static readonly (string Src, string Dst)[] _pairs = { ("_SrcBlend", "_DstBlend"), ("_BUILTIN_SrcBlend", "_BUILTIN_DstBlend") };

        // a declared property reads whether or not the material ever set it, so the values are read alongside
        // whether the material lists them, and a value equal to the shader's declared default is counted as such
        private static readonly Dictionary<string, int> _groups = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<BlendKind, int> _listed = new Dictionary<BlendKind, int>();
        private static readonly Dictionary<BlendKind, int> _unlisted = new Dictionary<BlendKind, int>();
        /// <summary>
        /// all reset by BeginPass; _probed includes the readings that found no pair
        /// </summary>
        private static int _probed, _noPair, _atDefault, _offAuthored, _rebound, _cacheNamed, _failed;

        internal static void BeginPass()
        {
            _groups.Clear(); _listed.Clear(); _unlisted.Clear();
            _probed = _noPair = _atDefault = _offAuthored = _rebound = _cacheNamed = _failed = 0;
        }

        // the probe itself, separable from the grouping below: which blend pair the shader declares, whether
        // the material carries it, and how the pair reads against the shader's declared defaults
        internal static BlendReading Read(Material m, Shader shader)
        {
            // the default reading has a null Pair and Failed false, so Note counts it as no pair
            if (m == null || shader == null) return default;
            try
            {
                // pairs are tried in order. The first one the shader declares as Float or Range
                // decides, and the second is not read.
                foreach (var (src, dst) in _pairs)
                {
                    int iSrc = Declared(shader, src), iDst = Declared(shader, dst);
                    if (iSrc < 0 || iDst < 0) continue;
                    var names = m.GetPropertyNames(MaterialPropertyType.Float);
                    // GetPropertyNames lists only what the material stores, while GetFloat also
                    // answers for an unstored declared property. Listed keeps the two apart.
                    bool set = Array.IndexOf(names, src) >= 0 && Array.IndexOf(names, dst) >= 0;
                    float src0 = m.GetFloat(src), dst0 = m.GetFloat(dst);
                    // exact float equality with the shader's declared defaults
                    bool atDefault = src0 == shader.GetPropertyDefaultFloatValue(iSrc) && dst0 == shader.GetPropertyDefaultFloatValue(iDst);
                    return new BlendReading(src, set, atDefault, src0, dst0, Classify(src0, dst0));
                }
            }
            catch (Exception)
            {
                return new BlendReading(null, false, false, 0f, 0f, BlendKind.Unread, true);
            }
            return default;
        }

        // by the rounded blend modes: dst OneMinusSrcAlpha (10) is alpha blending with SrcAlpha (5) and
        // premultiplied otherwise; dst One or OneMinusSrcColor is additive; One/Zero is opaque
        private static BlendKind Classify(float src, float dst)
        {
            // Rounded to the nearest mode, with dst checked first. So 1/10 is Premultiplied, 5/6
            // Additive, and 1/1 Additive rather than Opaque; 0/0 is Other.
            int s = Mathf.RoundToInt(src), d = Mathf.RoundToInt(dst);
            if (d == 10) return s == 5 ? BlendKind.AlphaBlend : BlendKind.Premultiplied;
            if (d == 1 || d == 6) return BlendKind.Additive;
            if (s == 1 && d == 0) return BlendKind.Opaque;
            return BlendKind.Other;
        }

        private static int Declared(Shader shader, string name)
        {
            int i = shader.FindPropertyIndex(name);
            if (i < 0) return -1;
            var t = shader.GetPropertyType(i);
            // a pair declared under any other property type counts as undeclared
            return t == ShaderPropertyType.Float || t == ShaderPropertyType.Range ? i : -1;
        }

        // grouped by source and pair values; read only when the bound shader is the authored one and is still
        // the object the material is bound to
        internal static void Note(Material m, Shader bound, string boundName, string source, bool cacheNamed)
        {
            try
            {
                // the checks run in this order, so each call lands in exactly one of cache-named,
                // off-authored, rebound, failed or probed
                if (cacheNamed) { ++_cacheNamed; return; }
                if (!string.Equals(boundName, source, StringComparison.OrdinalIgnoreCase)) { ++_offAuthored; return; }
                // a null bound throws here and is counted as failed by the catch
                if (AuthoredShader.ReadBoundId(m) != bound.GetInstanceID()) { ++_rebound; return; }

                BlendReading r = Read(m, bound);
                if (r.Failed) { ++_failed; return; }
                ++_probed;
                if (r.Pair == null) { ++_noPair; return; }
                if (r.AtDefault) ++_atDefault;

                var tally = r.Listed ? _listed : _unlisted;
                // listed and unlisted readings are tallied in separate per-kind maps
                tally.TryGetValue(r.Kind, out int n); tally[r.Kind] = n + 1;

                // e.g. "Src _SrcBlend=5/10 (not listed)". Identical labels merge into one group
                // with a count.
                string label = source + " " + r.Pair + "=" + Num(r.Src) + "/" + Num(r.Dst) + (r.Listed ? "" : " (not listed)") + (r.AtDefault ? " (= shader default)" : "");
                _groups.TryGetValue(label, out int count);
                _groups[label] = count + 1;
            }
            catch (Exception)
            {
                ++_failed;
            }
        }

        private const int GroupsShown = 15;

        /// <summary>
        /// invariant culture keeps '.' as the decimal separator. 5 prints "5", 2.5 prints "2.5".
        /// </summary>
        private static string Num(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// fixed order with 0 for a missing kind; Unread never shows, since failed readings are not
        /// tallied
        /// </summary>
        private static string Kinds(Dictionary<BlendKind, int> byKind) =>
            string.Join(" ", new[] { BlendKind.AlphaBlend, BlendKind.Premultiplied, BlendKind.Additive, BlendKind.Opaque, BlendKind.Other }
                .Select(k => string.Format("{0}={1}", k, byKind.TryGetValue(k, out int n) ? n : 0)));

        internal static string Summary()
        {
            // listed + unlisted equals _probed minus _noPair
            int listed = _listed.Values.Sum(), unlisted = _unlisted.Values.Sum();
            var sb = new System.Text.StringBuilder(string.Format("particle blend: {0} particle-default material(s) read on their authored shader; ", _probed)
                + string.Format("no Unity blend pair {0}; pair declared {1}: listed {2} ({3}), ", _noPair, listed + unlisted, listed, Kinds(_listed))
                + string.Format("not listed {0} (GetFloat: {1}), of which at the shader default {2}; ", unlisted, Kinds(_unlisted), _atDefault)
                + string.Format("apart: off authored name {0}, rebound since read {1}, cache-named (from bound shader) {2}, ", _offAuthored, _rebound, _cacheNamed)
                + string.Format("failed {0}; listed SrcAlpha/OneMinusSrcAlpha (to Legacy Alpha Blended when it resolves): {1}", _failed, _listed.TryGetValue(BlendKind.AlphaBlend, out int listedAlphaBlend) ? listedAlphaBlend : 0));
            // The 15 largest groups are shown, ties broken by ordinal label, and the rest are
            // summed. E.g. 20 groups show 15 and "+5 more".
            if (_groups.Count > 0)
                sb.Append("; by source: ").Append(string.Join("; ",
                    _groups.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(GroupsShown)
                        .Select(kv => string.Format("{0} x{1}", kv.Key, kv.Value))))
                  .Append(_groups.Count > GroupsShown ? string.Format("; +{0} more", _groups.Count - GroupsShown) : "");
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace ShaderHelper.Facts
{
    /// <summary>
    /// Loads the vanilla baseline from the embedded <c>ShaderHelper.vanilla_baseline.cache</c> resource:
    /// a header, then sections of bundles, materials, shaders, shipped material/shader rows,
    /// shader sources and prefabs. A read failure clears everything, so nothing is decided on a partial table.
    /// </summary>
    internal static class VanillaBaseline
    {
        /// <summary>
        /// The resource name includes the assembly's default namespace; renaming the namespace or
        /// file moves it.
        /// </summary>
        private const string ResourceName = "ShaderHelper.vanilla_baseline.cache";
        private const string Magic = "# shaderhelper-vanilla-baseline";
        /// <summary>
        /// Must equal the header's schema= field exactly, or the load stops with nothing read.
        /// </summary>
        private const int SchemaVersion = 6;

        internal static readonly HashSet<string> BundleNames = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly HashSet<string> ShaderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly HashSet<string> ShippedShaderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly HashSet<string> AuthoredShaderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> _materialNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Every SHIPPED (material, shader) row, per material.</summary>
        private static readonly Dictionary<string, List<ShippedRow>> _rows
            = new Dictionary<string, List<ShippedRow>>(StringComparer.Ordinal);
        /// <summary>Materials whose valid shipped rows disagree on shader; the pair is refused, never guessed.</summary>
        private static readonly HashSet<string> _ambiguous = new HashSet<string>(StringComparer.Ordinal);

        internal static bool Loaded { get; private set; }
        internal static string ValheimVersion { get; private set; } = "";

        internal static bool IsVanillaMaterial(string canonicalName)
            => !string.IsNullOrEmpty(canonicalName) && (_materialNames.Contains(canonicalName) || _rows.ContainsKey(canonicalName));

        internal static bool TryGetPair(string canonicalName, out string shader)
        {
            shader = null;
            if (string.IsNullOrEmpty(canonicalName) || _ambiguous.Contains(canonicalName)
                || !_rows.TryGetValue(canonicalName, out var rows)) return false;
            // Safe to take the first row: a name whose rows disagree on shader is already
            // ambiguous and returned false above.
            shader = rows[0].Shader;
            return true;
        }

        /// <summary>Every shipped row a material carries, in cache order.</summary>
        internal static bool TryGetRows(string canonicalName, out List<ShippedRow> rows)
        {
            rows = null;
            return !string.IsNullOrEmpty(canonicalName) && _rows.TryGetValue(canonicalName, out rows);
        }

        /// <summary>Two shipped rows disagree on shader: that name belongs to a pair by nobody's answer.</summary>
        internal static bool IsAmbiguous(string canonicalName) => !string.IsNullOrEmpty(canonicalName) && _ambiguous.Contains(canonicalName);

        /// <summary>The shipped row(s) for a name ON one shader.</summary>
        internal static bool TryGetRowsOn(string canonicalName, string shader, out List<ShippedRow> rows)
        {
            rows = null;
            // An empty shader name always matches no row.
            if (string.IsNullOrEmpty(shader) || !TryGetRows(canonicalName, out var all)) return false;
            foreach (var row in all)
                if (string.Equals(row.Shader, shader, StringComparison.OrdinalIgnoreCase))
                    (rows ?? (rows = new List<ShippedRow>(1))).Add(row);
            return rows != null;
        }

        internal static void Load(ManualLogSource log)
        {
            // Cleared first so a reload never appends onto an earlier table.
            Clear();
            var t0 = Stopwatch.GetTimestamp();
            try
            {
                using (var s = typeof(VanillaBaseline).Assembly.GetManifestResourceStream(ResourceName))
                {
                    if (s == null)
                    {
                        log.LogError("[Baseline] embedded resource 'ShaderHelper.vanilla_baseline.cache' missing; NOTHING will be decided.");
                        return;
                    }
                    using (var reader = new StreamReader(s))
                        Parse(reader, log, t0);
                }
            }
            catch (Exception e)
            {
                // Cleared again because Parse may have filled some sections before throwing; a
                // partial table must not be used.
                Clear();
                log.LogError("[Baseline] read failed (" + e.GetType().Name + ": " + e.Message + "); NOTHING will be decided.");
            }
        }

        private static void Parse(StreamReader r, ManualLogSource log, long t0)
        {
            var header = r.ReadLine();
            // A bad header returns with Loaded still false, so nothing is decided.
            if (header == null || !header.StartsWith(Magic, StringComparison.Ordinal))
            {
                log.LogError("[Baseline] bad header.");
                return;
            }
            if (HeaderField(header, "schema=") != SchemaVersion.ToString()) { log.LogError($"[Baseline] schema mismatch (want {SchemaVersion}): '{header}'."); return; }
            // The header is space-separated key=value fields; a missing field reads as an empty
            // string.
            ValheimVersion = HeaderField(header, "valheim-version=");
            if (ValheimVersion.Length == 0) { log.LogError("[Baseline] header has no valheim-version: '" + header + "'."); return; }
            int malformed = 0, prefabsMalformed = 0, pairs = 0, sources = 0;
            var section = "";
            string line;
            while ((line = r.ReadLine()) != null)
            {
                // Strips a trailing carriage return that ReadLine leaves when lines end with a
                // stray carriage return.
                if (line.Length > 0 && line[line.Length - 1] == '\r') line = line.Substring(0, line.Length - 1);
                if (line.Length == 0 || line[0] == '#') continue;
                // A bracketed line switches section; lines before any section, or in an unknown
                // one, are ignored.
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2); continue; }
                switch (section)
                {
                    case "bundles": BundleNames.Add(line); break;
                    case "mats": _materialNames.Add(line); break;
                    case "shaders": ShaderNames.Add(line); break;
                    case "matshaders":
                        var cols = line.Split('\t');
                        if (AddRow(cols)) pairs++; else malformed++;
                        break;
                    case "shadersrc": sources++; AddShipped(line); break;
                    // A prefab row is tab-split here and parsed by VanillaPrefab, which needs at
                    // least five columns.
                    case "prefabs": if (!VanillaPrefabs.Add(line.Split('\t'))) prefabsMalformed++; break;
                }
            }
            // Authored shaders are banked only here, once every row is in and ambiguity is final;
            // Unity's default materials do not count as authored.
            foreach (var kv in _rows)
                if (!_ambiguous.Contains(kv.Key) && !UnityBuiltIns.DefaultMaterialNames.Contains(kv.Key))
                    AuthoredShaderNames.Add(kv.Value[0].Shader);
            // Loaded needs bundles, shaders and shipped rows all present; any empty section leaves
            // the table unusable.
            Loaded = BundleNames.Count > 0 && ShaderNames.Count > 0 && _rows.Count > 0;
            // Ticks are converted to milliseconds through Stopwatch.Frequency, e.g. 200,000 ticks
            // at 10 MHz is 20 ms.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            log.LogInfo($"[Baseline] schema {SchemaVersion}, valheim-version={ValheimVersion}: {BundleNames.Count} bundles, {_materialNames.Count} materials, " +
                $"{ShaderNames.Count} shaders, {pairs} shipped rows over {_rows.Count - _ambiguous.Count} usable names ({_ambiguous.Count} ambiguous refused, " +
                $"{malformed} malformed; exact-case names), {sources} shader sources, {VanillaPrefabs.Count} prefabs ({prefabsMalformed} malformed); parsed in {ms:F0} ms.");
        }

        /// <summary>All rows are kept, not only the first; a material whose rows disagree on shader
        /// is marked ambiguous.</summary>
        private static bool AddRow(string[] cols)
        {
            var row = ShippedRow.Parse(cols);
            // A row with an empty material name is counted as malformed, even if the row itself
            // parsed.
            if (row == null || cols[0].Length == 0) return false;
            if (!_rows.TryGetValue(cols[0], out var list))
                _rows[cols[0]] = list = new List<ShippedRow>(1);
            else if (!string.Equals(list[0].Shader, row.Shader, StringComparison.OrdinalIgnoreCase))
                _ambiguous.Add(cols[0]);
            list.Add(row);
            return true;
        }

        private static void AddShipped(string line)
        {
            var tab = line.IndexOf('\t');
            // Only the text before the first tab is the shader name; a line with no tab is all
            // name.
            var name = tab < 0 ? line : line.Substring(0, tab);
            if (name.Length > 0) ShippedShaderNames.Add(name);
        }

        private static string HeaderField(string header, string key)
        {
            var i = header.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return "";
            var start = i + key.Length;
            var end = header.IndexOf(' ', start);
            // The value ends at the next space, so with "schema=6 valheim-version=x" the key
            // "schema=" yields "6".
            return header.Substring(start, (end < 0 ? header.Length : end) - start).Trim();
        }

        private static void Clear()
        {
            BundleNames.Clear(); ShaderNames.Clear(); ShippedShaderNames.Clear(); AuthoredShaderNames.Clear();
            _materialNames.Clear(); _rows.Clear(); _ambiguous.Clear(); VanillaPrefabs.Clear();
            Loaded = false; ValheimVersion = "";
        }
    }

    /// <summary>One vanilla instance from the cache's <c>[prefabs]</c> list: its container, item type
    ///  (-1 for "-"), piece marker, and ordered material array.</summary>
    internal sealed class VanillaPrefab
    {
        internal string Container { get; private set; }
        internal int ItemType { get; private set; }
        internal bool Piece { get; private set; }
        internal List<(string Renderer, string Base)> Materials { get; private set; }

        internal static VanillaPrefab Parse(string[] cols)
        {
            if (cols.Length < 5) return null;
            // "-" means no value and reads as -1.
            int itemType = -1;
            // Parsed with the invariant culture so the game's locale cannot change the result.
            if (cols[2] != "-" && !int.TryParse(cols[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out itemType)) return null;
            var mats = new List<(string, string)>();
            foreach (var slot in cols[4].Split('|'))
            {
                // Only the first colon splits, so a name after it may itself contain colons.
                var colon = slot.IndexOf(':');
                // A slot without a colon, or with an empty base, is malformed.
                if (colon <= 0) return null;
                mats.Add((slot.Substring(0, colon), slot.Substring(colon + 1)));
            }
            return new VanillaPrefab { Container = cols[1], ItemType = itemType, Piece = cols[3] == "piece", Materials = mats };
        }
    }

    /// <summary>Vanilla prefabs by exact object name; a name may list more than one prefab.</summary>
    internal static class VanillaPrefabs
    {
        private static readonly Dictionary<string, List<VanillaPrefab>> _byName
            = new Dictionary<string, List<VanillaPrefab>>(StringComparer.Ordinal);

        internal static int Count { get; private set; }

        internal static bool TryGet(string name, out List<VanillaPrefab> prefabs)
        {
            prefabs = null;
            return !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out prefabs);
        }

        internal static bool Add(string[] cols)
        {
            var p = VanillaPrefab.Parse(cols);
            if (p == null || cols[0].Length == 0) return false;
            if (!_byName.TryGetValue(cols[0], out var list))
                _byName[cols[0]] = list = new List<VanillaPrefab>(1);
            list.Add(p);  // a duplicate name keeps every prefab
            Count++;
            return true;
        }

        internal static void Clear() { _byName.Clear(); Count = 0; }
    }

    /// <summary>
    /// Vanilla Shaders banked straight off their own loaded bundles.
    ///
    /// Every loaded bundle listed in the baseline whose table of contents names a <c>.shader</c> is read
    /// with <c>LoadAllAssets&lt;Shader&gt;</c>: the first instance of a name wins the name table, each bundle
    /// keeps its own copy by name for provenance, and every instance id is recorded. A bundle that fails
    /// is retried on the next harvest.
    /// </summary>
    internal static class VanillaShaders
    {
        private static readonly Dictionary<string, Shader> _byName
            = new Dictionary<string, Shader>(StringComparer.Ordinal);
        /// <summary>loaded-bundle name -> its shaders by name, for PROVENANCE: which bundle's own copy
        ///  an instance is, rather than a name twin of it.</summary>
        private static readonly Dictionary<string, Dictionary<string, Shader>> _byBundle
            = new Dictionary<string, Dictionary<string, Shader>>(StringComparer.Ordinal);
        private static readonly HashSet<string> _doneBundles
            = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Instance ids read off the vanilla bundles.</summary>
        private static readonly HashSet<int> _harvestedIds = new HashSet<int>();

        /// <summary>True for a shader instance read off a vanilla bundle.</summary>
        internal static bool IsHarvested(int shaderId) => _harvestedIds.Contains(shaderId);

        /// <summary>Exact name first, then a case-insensitive fallback.</summary>
        internal static Shader Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A destroyed Shader compares equal to null in Unity, so a stale entry is skipped
            // rather than returned.
            if (_byName.TryGetValue(name, out var s) && s != null) return s;
            // The case-insensitive fallback is a linear scan and returns the first match in
            // dictionary order.
            foreach (var kv in _byName)
                if (kv.Value != null && string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>The bundle's OWN copy of a shader, for provenance only: never a new banked
        ///  value. It names whether an instance is the one this bundle loaded or a name twin of it.</summary>
        internal static Shader GetFrom(string bundle, string name)
        {
            if (string.IsNullOrEmpty(bundle) || string.IsNullOrEmpty(name)
                || !_byBundle.TryGetValue(bundle, out var shadersByName)) return null;
            if (shadersByName.TryGetValue(name, out var s) && s != null) return s;
            foreach (var kv in shadersByName)
                if (kv.Value != null && string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        internal static void Harvest(string label)
        {
            var t0 = Stopwatch.GetTimestamp();
            DropIfStale();
            int loaded = 0, shaders = 0, failed = 0;
            foreach (var ab in AssetBundle.GetAllLoadedAssetBundles())
            {
                // Only bundles named in the baseline are read; bundles already done are skipped,
                // while failed ones stay eligible and are retried.
                if (ab == null || !VanillaBaseline.BundleNames.Contains(ab.name) || _doneBundles.Contains(ab.name)) continue;
                // A bundle whose table of contents lists no shader is marked done without loading.
                if (!TocHasShader(ab)) { _doneBundles.Add(ab.name); continue; }
                try
                {
                    if (!_byBundle.TryGetValue(ab.name, out var byName))
                        _byBundle[ab.name] = byName = new Dictionary<string, Shader>(StringComparer.Ordinal);
                    foreach (var s in ab.LoadAllAssets<Shader>())
                    {
                        if (s == null || string.IsNullOrEmpty(s.name)) continue;
                        shaders++;
                        // The first bundle read owns the name; later bundles with a same-named
                        // shader do not replace it.
                        if (!_byName.ContainsKey(s.name)) _byName[s.name] = s;   // first instance wins the NAME
                        if (!byName.ContainsKey(s.name)) byName[s.name] = s;     // this bundle's own copy, whatever the NAME table holds
                        _harvestedIds.Add(s.GetInstanceID());                    // instance ids too
                    }
                    // Marked done only after every asset loaded, so an exception leaves the bundle
                    // to be retried.
                    _doneBundles.Add(ab.name);
                    loaded++;
                }
                catch (Exception e)
                {
                    failed++;
                    ShaderHelperPlugin.Log.LogDebug("[Targets] harvest failed for '" + ab.name + "': " + e.GetType().Name + ": " + e.Message);
                }
            }
            var ticks = Stopwatch.GetTimestamp() - t0;
            ShaderHelper.Diagnostics.WorkMeter.Add(ticks);
            if (loaded > 0 || failed > 0)
                ShaderHelperPlugin.Log.LogInfo($"[Targets] {label}: harvested {loaded} Valheim bundle(s), {shaders} shader(s), " +
                    $"{failed} failed (retried next time), {_byName.Count} names banked from {_byBundle.Count} bundle(s), {ShaderHelper.Diagnostics.WorkMeter.Ms(ticks):F1} ms.");
        }

        /// <summary>Drops the whole harvest when any banked <see cref="Shader"/> handle was destroyed.</summary>
        private static void DropIfStale()
        {
            // One destroyed handle clears everything, since the surviving entries may come from an
            // unloaded bundle too.
            foreach (var s in _byName.Values)
                if (s == null)
                {
                    _byName.Clear(); _byBundle.Clear(); _doneBundles.Clear(); _harvestedIds.Clear();
                    ShaderHelperPlugin.Log.LogInfo("[Targets] a banked Valheim shader was destroyed; harvest reset.");
                    return;
                }
        }

        private static bool TocHasShader(AssetBundle ab)
        {
            try
            {
                foreach (var an in ab.GetAllAssetNames())
                    if (an != null && an.EndsWith(".shader", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch (Exception) { return true; }   // cannot read the TOC: let LoadAllAssets decide
        }
    }

    /// <summary>
    /// Probes a material's live shared state against its shipped shader rows.
    /// </summary>
    internal static class VanillaState
    {
        private const float Tolerance = 0.0001f;
        private static readonly HashSet<string> _liveKw = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Null when some shipped row (see <see cref="VanillaBaseline.TryGetRows"/>) matches the
        ///  material's render queue, keywords and blend values; otherwise the differences against the
        ///  closest row. Only shipped values are tested, and blend values only where the bound shader
        ///  has the property.</summary>
        internal static string Diff(Material m, Shader bound, List<ShippedRow> rows)
        {
            if (m == null || bound == null || rows == null || rows.Count == 0) return null;
            var liveQueue = m.renderQueue;
            _liveKw.Clear();
            // Keyword read failures leave the set empty, which reports every shipped keyword as
            // missing.
            try { foreach (var kw in m.enabledKeywords) _liveKw.Add(kw.name); } catch (Exception) { }
            string best = null;
            int bestScore = int.MaxValue;
            foreach (var shipped in rows)
            {
                StringBuilder sb = null;
                int diffs = 0;
                // A negative shipped queue means the shader's own queue is used; int.MinValue from
                // a failed read skips the queue test.
                int queue = shipped.Queue >= 0 ? shipped.Queue : ShaderQueue(bound);
                if (queue != int.MinValue && liveQueue != queue) { Add(ref sb, $"queue {queue}->{liveQueue}"); diffs++; }
                foreach (var kw in _liveKw)
                    if (Array.BinarySearch(shipped.Keywords, kw, StringComparer.Ordinal) < 0) { Add(ref sb, "+" + kw); diffs++; }
                foreach (var kw in shipped.Keywords)
                    if (!_liveKw.Contains(kw)) { Add(ref sb, "-" + kw); diffs++; }
                foreach (var kv in shipped.Blend)
                {
                    if (bound.FindPropertyIndex(kv.Key) < 0) continue;
                    var live = m.GetFloat(kv.Key);
                    if (Math.Abs(live - kv.Value) > Tolerance) { Add(ref sb, $"{kv.Key} {F(kv.Value)}->{F(live)}"); diffs++; }
                }
                // Any fully matching row ends the search with null, even if an earlier row
                // differed.
                if (diffs == 0) return null;
                // Ties keep the earlier row, since only a strictly lower diff count replaces the
                // best.
                if (diffs < bestScore) { bestScore = diffs; best = sb.ToString(); }
            }
            return best;
        }

        private static int ShaderQueue(Shader s) { try { return s.renderQueue; } catch (Exception) { return int.MinValue; } }
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static void Add(ref StringBuilder sb, string part) { if (sb == null) sb = new StringBuilder(); else sb.Append(' '); sb.Append(part); }
    }
}

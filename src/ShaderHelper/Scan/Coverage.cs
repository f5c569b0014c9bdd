/*
 * Records which material instance ids the world-load pass saw and the verdict it judged for each,
 * then at world close compares that record with every material still loaded. Evaluator calls
 * BeginPass, NoteSeen and NoteDecided during a pass, and CatchUp reads Seen to skip covered
 * materials. AtWorldClose runs the comparison once and then clears all state, so a later world
 * starts from nothing. It logs two reports: first the unseen materials, split into cache-named, on
 * a target instance, not on one and unreadable; then every placeholder-shaped material, grouped by
 * world-load status and bound shader.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ShaderHelper.Apply;
using ShaderHelper.Decide;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ShaderHelper.Scan
{
    // Records which materials the world-load pass saw and what it decided, and
    // compares that with the materials still loaded at world close.
    internal static class Coverage
    {
        /// <summary>
        /// Ids of every material the pass visited, including ones that then failed to build a row.
        /// </summary>
        static readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Only materials that reached judging get an entry; a later NoteDecided for the same id
        /// replaces the earlier verdict.
        /// </summary>
        static readonly Dictionary<int, Verdict> _verdicts = new Dictionary<int, Verdict>();

        const int TopNames = 10;
        const int ExamplesPerGroup = 6;

        /// <summary>
        /// False until BeginPass runs; it lets Count tell a world that closed before any pass from
        /// one with zero misses.
        /// </summary>
        static bool _passed;

        internal static void BeginPass()
        {
            // Clearing here means a second pass replaces the first one's record rather than adding
            // to it.
            _seen.Clear();
            _verdicts.Clear();
            _passed = true;
        }

        internal static void NoteSeen(int materialId) => _seen.Add(materialId);

        internal static bool Seen(int materialId) => _seen.Contains(materialId);

        // the judged verdict survives to the world close, marked with what the
        // pass actually did with it
        internal static void NoteDecided(int materialId, Verdict v) => _verdicts[materialId] = v;

        internal static void AtWorldClose()
        {
            // The finally clears state even when the count throws, so stale ids never carry into
            // the next world's comparison.
            try { Count(); }
            finally { _seen.Clear(); _verdicts.Clear(); _passed = false; }
        }

        // at teardown some materials may already be destroyed; this
        // number is the leftover, not a 100% count
        static void Count()
        {
            if (!_passed)
            {
                ShaderHelperPlugin.Log.LogInfo("[Coverage] world closed before any world-load pass; nothing to compare.");
                return;
            }

            var clock = Stopwatch.GetTimestamp();
            Material[] all;
            try { all = Resources.FindObjectsOfTypeAll<Material>(); }
            catch (System.Exception e)
            {
                ShaderHelperPlugin.Log.LogWarning($"[Coverage] material scan FAILED ({e.GetType().Name}); no coverage count.");
                return;
            }

            int notSeen = 0, cache = 0, other = 0, notOnTarget = 0, unreadable = 0;
            var unseenByName = new Dictionary<string, int>(System.StringComparer.Ordinal);

            foreach (var m in all)
            {
                // Unity's overloaded null check also drops materials destroyed since the snapshot.
                if (m == null) continue;
                int id = m.GetInstanceID();
                if (_seen.Contains(id)) continue;

                notSeen++;

                // classified by name, to speak about Valheim and not about all
                // engine/UI materials combined
                try
                {
                    // Checked first: a vanilla-named material counts as cache whatever shader it
                    // is bound to.
                    if (VanillaBaseline.IsVanillaMaterial(Names.MaterialBase(m.name ?? "", out _)))
                    {
                        cache++;
                        continue;
                    }

                    var sh = m.shader;
                    string raw = sh != null ? sh.name : null;
                    if (string.IsNullOrEmpty(raw)) { unreadable++; continue; }

                    string display = Names.Shader(raw);

                    // A matching display name is not enough; the bound instance must be the
                    // target's own instance, or the material counts as not on one.
                    if (Targets.TryGet(display, out var target) && target.InstanceId == sh.GetInstanceID())
                    {
                        other++;
                        continue;
                    }

                    notOnTarget++;
                    // TryGetValue leaves n at 0 for a new name, so the first hit stores 1.
                    unseenByName.TryGetValue(display, out int n);
                    unseenByName[display] = n + 1;
                }
                catch (System.Exception) { unreadable++; }
            }

            long spent = Stopwatch.GetTimestamp() - clock;
            WorkMeter.Add(spent);

            // Sorted by count with ties broken by ordinal name, so 'A' x3, 'B' x3, 'C' x5 lists C,
            // A, B; only the first ten are logged.
            var top = unseenByName
                .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, System.StringComparer.Ordinal)
                .Take(TopNames)
                .Select(kv => $"'{kv.Key}' x{kv.Value}");

            ShaderHelperPlugin.Log.LogInfo(
                $"[Coverage] world close: {all.Length} loaded material(s), {notSeen} not seen by the world-load pass " +
                $"(lower bound: teardown may have destroyed some): {cache} cache-named, {other} non-cache (mod, or " +
                $"engine/UI) on a Valheim target instance, {notOnTarget} non-cache NOT on one, {unreadable} unreadable" +
                $"{(Evaluator.IsRunning ? "; the pass was still running" : "")}; {WorkMeter.Ms(spent):F1} ms." +
                (unseenByName.Count > 0 ? " Not on one, by bound shader: " + string.Join("; ", top) : ""));

            // The same snapshot is reused, so both reports describe one moment.
            Placeholders(all);
        }

        // loaded materials still bound to a placeholder-shaped shader, grouped by
        // their world-load status and bound shader
        static void Placeholders(Material[] all)
        {
            // When the placeholder shape was not read this session, the report is skipped rather
            // than printed as zero.
            if (!ShaderStructure.PlaceholderKnown)
            {
                ShaderHelperPlugin.Log.LogInfo("[Coverage] placeholder-shaped now: not measured (the placeholder shape was not read this session).");
                return;
            }

            long clock = Stopwatch.GetTimestamp();
            // The shape is cached per shader instance id, so the structural check runs once per
            // shader, not once per material.
            var shapeCache = new Dictionary<int, bool>();
            // Groups are keyed by status plus display shader name, such as "unseen: 'X'"; each
            // carries a count, examples and the set of example names.
            var groups = new Dictionary<string, (int count, List<string> examples, HashSet<string> distinctNames)>(
                System.StringComparer.Ordinal);
            int placeholders = 0, unreadable = 0;

            foreach (var m in all)
            {
                if (m == null) continue;
                try
                {
                    var sh = m.shader;
                    if (sh == null) continue;
                    string name = sh.name;
                    if (string.IsNullOrEmpty(name)) continue;
                    // The error shader itself is skipped; only shaders shaped like it are
                    // reported.
                    if (string.Equals(name, UnityBuiltIns.ErrorShaderName, System.StringComparison.Ordinal)) continue;

                    int sid = sh.GetInstanceID();
                    if (!shapeCache.TryGetValue(sid, out bool placeholder))
                        shapeCache[sid] = placeholder = ShaderStructure.IsPlaceholder(sh);
                    if (!placeholder) continue;

                    placeholders++;

                    string entry = $"{Status(m.GetInstanceID())}: '{Names.Shader(name)}'";
                    if (!groups.TryGetValue(entry, out var g))
                        g = (0, new List<string>(), new HashSet<string>(System.StringComparer.Ordinal));

                    string materialName = m.name ?? "";
                    // Examples keep distinct material names only, at most six; the && stops the
                    // set from growing once the examples are full.
                    if (g.examples.Count < ExamplesPerGroup && g.distinctNames.Add(materialName))
                        g.examples.Add($"'{materialName}'#{m.GetInstanceID()}");

                    // The tuple is a value, so the incremented count must be stored back; the list
                    // and set are references and are already updated.
                    groups[entry] = (g.count + 1, g.examples, g.distinctNames);
                }
                catch (System.Exception) { unreadable++; }
            }

            long spent = Stopwatch.GetTimestamp() - clock;
            WorkMeter.Add(spent);

            // most numerous first; Ordinal keeps the report order stable
            var sorted = groups.OrderByDescending(kv => kv.Value.count)
                               .ThenBy(kv => kv.Key, System.StringComparer.Ordinal)
                               .ToList();

            ShaderHelperPlugin.Log.LogInfo(
                $"[Coverage] placeholder-shaped now: {placeholders} loaded material(s) bound to a shader shaped like the error " +
                $"shader (most likely pink), {unreadable} unreadable, by status (world-load verdict, decided before any write) and bound shader: " +
                $"{(sorted.Count == 0 ? "none" : string.Join("; ", sorted.Select(kv => $"{kv.Key} x{kv.Value.count}")))}" +
                $"{(Evaluator.IsRunning ? "; the pass was still running" : "")}; {WorkMeter.Ms(spent):F1} ms.");

            foreach (var kv in sorted)
            {
                // This is the count minus the shown examples, so a group of 10 with 6 examples
                // prints '+4 more'; duplicate names land in this remainder too.
                int more = kv.Value.count - kv.Value.examples.Count;
                ShaderHelperPlugin.Log.LogInfo(
                    $"[Coverage]   {kv.Key}: {string.Join(" ", kv.Value.examples)}{(more > 0 ? $" +{more} more" : "")}");
            }
        }

        static string Status(int id)
        {
            // A decided id reports its verdict, and writing verdicts add whether ShaderWriter
            // wrote them; otherwise the id is seen-undecided (no row was built, or it was gone
            // before judging) or unseen.
            if (_verdicts.TryGetValue(id, out var v))
            {
                if (!Verdicts.WouldWrite(v)) return v.ToString();
                return v + (ShaderWriter.WasWritten(id) ? "+written" : "+notWritten");
            }
            return _seen.Contains(id) ? "seen-undecided" : "unseen";
        }
    }
}

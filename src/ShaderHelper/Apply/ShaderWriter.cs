using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using ShaderHelper.Decide;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShaderHelper.Apply
{
    /// The one class that writes shaders onto materials, and only for verdicts in scope.
    /// Every write re-checks its guards at write time, assigns the target shader, and then
    /// applies the post-swap corrections (carried values, cutoff, vertex warp, queue).
    /// Only Material state is written.
    /// The driver owns the lifecycle (BeginPass, then Consider for every candidate in load
    /// order, then Summary); everything that relies on call order lives here.
    internal static class ShaderWriter
    {
        /// How many written materials get a readback line in the log.
        const int SampleLines = 40;
        /// <summary>
        /// Unity's Transparent queue. Throughout this class, a queue at or above it counts as
        /// transparent.
        /// </summary>
        const int TransparentQueue = 3000;

        /// <summary>
        /// These counters cover one pass and are reset by BeginPass. _ticks holds Stopwatch ticks
        /// spent inside Write.
        /// </summary>
        static int _sampled;
        static int _queueRestored;
        static long _ticks;

        /// <summary>
        /// Distinct material instance ids written this session. BeginPass never clears this set, so
        /// Summary's session count keeps growing across passes.
        /// </summary>
        static readonly HashSet<int> _writtenMaterials = new HashSet<int>();
        /// Change notes per written material id, with the shader instance id they were made for.
        /// Overwritten on a later pass.
        static readonly Dictionary<int, (int BoundId, string Note)> _notes =
            new Dictionary<int, (int, string)>();

        /// <summary>
        /// Consider and Summary both use this test, so the summary lists exactly the verdicts that
        /// can reach Write.
        /// </summary>
        internal static bool InScope(Verdict v)
        {
            return Verdicts.WouldWrite(v);
        }

        /// <summary>Whether we wrote this material earlier in the session (distinct set).</summary>
        internal static bool WasWritten(int materialId)
        {
            return _writtenMaterials.Contains(materialId);
        }

        /// <summary>The change notes made when this material was last written (property
        /// assignments, keyword states), if it was written earlier in the session.</summary>
        internal static bool TryGetNote(int materialId, int boundShaderId, out string note)
        {
            note = null;
            // A note made for a different shader instance is not returned. A material moved to
            // another shader after the write reports no note.
            if (!_notes.TryGetValue(materialId, out var e) || e.BoundId != boundShaderId)
            {
                return false;
            }
            note = e.Note;
            return true;
        }

        static readonly Dictionary<WriteOutcome, int> _outcomes =
            new Dictionary<WriteOutcome, int>();
        /// <summary>Per verdict, how many materials were written this pass.</summary>
        static readonly Dictionary<ShaderHelper.Decide.Verdict, int> _writtenByVerdict =
            new Dictionary<ShaderHelper.Decide.Verdict, int>();

        /// <summary>Start a pass: reset the outcome counters, the log sample,
        /// the carry account and the vertex-warp reset account.</summary>
        internal static void BeginPass()
        {
            // Written-material bookkeeping (_writtenMaterials, _notes) is kept across passes.
            _outcomes.Clear();
            _writtenByVerdict.Clear();
            // Placeholder results are cached per shader instance and are only valid for the
            // current pass.
            _boundPlaceholder.Clear();
            _sampled = 0;
            _queueRestored = 0;
            _ticks = 0;
            PropertyCarry.BeginPass();
            CutoffReset.BeginPass();
            VertexWarpReset.BeginPass();
            VanillaCopyTest.BeginPass();
        }

        /// <summary>One Evaluate decision, at write time. Load-bearing re-checks before any write:
        /// still a vanilla material (or a bundle prefab material), still the shader the rule read,
        /// target resolves, and an opaque target reached only from an opaque queue.</summary>
        internal static WriteOutcome Consider(in MaterialRow row, Decision d)
        {
            // Out-of-scope decisions return before timing and counting, so NotInScope never
            // appears in the outcome tally.
            if (!InScope(d.Verdict))
            {
                return WriteOutcome.NotInScope;
            }
            long t0 = Stopwatch.GetTimestamp();
            WriteOutcome o = Write(in row, d);
            _ticks += Stopwatch.GetTimestamp() - t0;
            // On a first occurrence TryGetValue leaves n at 0, so the count starts at 1.
            _outcomes.TryGetValue(o, out var n);
            _outcomes[o] = n + 1;
            if (o == WriteOutcome.Written)
            {
                _writtenByVerdict.TryGetValue(d.Verdict, out var n2);
                _writtenByVerdict[d.Verdict] = n2 + 1;
            }
            return o;
        }

        static WriteOutcome Write(in MaterialRow row, Decision d)
        {
            try
            {
                bool vanilla = VanillaBaseline.IsVanillaMaterial(row.Base);
                bool copy = d.Verdict == Verdict.VanillaCopy;
                bool pair = d.Verdict == Verdict.VanillaPairRebind;
                // An ambiguous vanilla name with no rows of its own on the bound shader, on a
                // material that is not Valheim's and whose bound shader is neither harvested
                // nor proven, is not treated as vanilla.
                if (vanilla && VanillaBaseline.IsAmbiguous(row.Base)
                    && !VanillaBaseline.TryGetRowsOn(row.Base, row.BoundName, out _)
                    && !ValheimPrefabShaders.IsValheimMaterial(row.Id, row.Base, row.Copy)
                    && (row.Bound != null
                        && !VanillaShaders.IsHarvested(row.Bound.GetInstanceID())
                        && !ValheimPrefabShaders.IsProven(row.Bound.GetInstanceID())))
                {
                    vanilla = false;
                }
                // The vanilla flag must agree exactly with the three vanilla verdicts. A vanilla
                // material with a non-vanilla verdict is refused, and so is a non-vanilla material
                // with VanillaCopy.
                if (vanilla != (d.Verdict == Verdict.VanillaNameRebind
                    || copy || pair))
                {
                    // The verdict and this check disagree: refused, visibly.
                    return WriteOutcome.RefusedVanillaName;
                }
                var mat = row.Mat;
                var target = d.Target.Shader;
                // Unity's null test is also true for destroyed objects.
                if (mat == null || target == null)
                {
                    return WriteOutcome.RefusedGone;   // destroyed since the walk
                }
                // Equipment materials never land on Custom/Piece, unless they are vanilla
                // with rows of their own on Custom/Piece.
                if (SameName(Names.Shader(target.name), "Custom/Piece")
                    && EquipmentMaterials.Contains(row.Id, row.Base, row.Copy)
                    && (!vanilla
                        || !VanillaBaseline.TryGetRowsOn(row.Base, "Custom/Piece", out _)))
                {
                    return WriteOutcome.RefusedEquipmentToPiece;
                }
                Shader now = mat.shader;
                // The comparison uses instance ids, so a different shader with the same name
                // counts as a change.
                if (now == null || now.GetInstanceID() != row.Bound.GetInstanceID())
                {
                    return WriteOutcome.RefusedChanged; // something changed it since the read
                }
                Material valheim = null;
                if (vanilla)
                {
                    // A guard returns Written to mean "passed". Any other outcome is the refusal
                    // and is returned as it is. Copy implies vanilla, so valheim is set whenever
                    // copy reaches the write.
                    WriteOutcome guard = copy ? CopyGuard(in row, target, out valheim)
                        : pair ? PairGuard(in row, d, target)
                        : VanillaNameGuard(in row, d, target, now);
                    if (guard != WriteOutcome.Written)
                    {
                        return guard;
                    }
                }
                // The queue is read before the swap because assigning a shader can change the
                // queue the material reports.
                int qBefore = mat.renderQueue;
                // A verdict that lands an opaque shader never writes over a transparent queue.
                if (Verdicts.LandsOpaque(d.Verdict) && qBefore >= TransparentQueue)
                {
                    return WriteOutcome.RefusedTransparent;
                }
                // A property match on a transparent material refuses an opaque target that
                // has no blend surface.
                if (d.Verdict == Verdict.PropertyMatchRebind
                    && qBefore >= TransparentQueue
                    && target.renderQueue < TransparentQueue
                    && target.FindPropertyIndex("_SrcBlend") < 0)
                {
                    return WriteOutcome.RefusedTransparent;
                }
                // Notes begin with the pre-swap shader name, its instance id and the queue.
                string notes = $"was '{row.BoundName}'#{now.GetInstanceID()} q={qBefore}"
                    + (Verdicts.ChangesShaderName(d.Verdict)
                        ? "; " + PropertyCheck.Describe(mat, now, target)
                        : "");
                // Values to carry across the swap are read before it.
                bool particle = d.Verdict == Verdict.ParticleDefault
                    || d.Verdict == Verdict.ParticlePairRebind;
                // Read against the bound shader while it is still assigned. Verdicts that keep the
                // shader name carry the default value.
                CarryValues carry = Verdicts.ChangesShaderName(d.Verdict)
                    ? PropertyCarry.Read(mat, now, target, particle)
                    : default;
                // Cutoff is read only for verdicts that land an opaque shader.
                bool cutoffCarry = Verdicts.LandsOpaque(d.Verdict)
                    && CutoffReset.Read(mat, now, target);
                // Vertex-warp reset: cross-name writes other than pairs, read before the write.
                int warp = Verdicts.ChangesShaderName(d.Verdict) && !pair
                    ? VertexWarpReset.Read(now, target) : 0;
                // Everything above must run first: the carry and cutoff reads depend on the old
                // shader still being bound.
                mat.shader = target;
                if (copy)
                {
                    // The copy takes the Valheim material's properties and queue.
                    mat.CopyPropertiesFromMaterial(valheim);
                    // A copy also takes the Valheim queue, so the transparent-queue restore below
                    // skips copies.
                    mat.renderQueue = valheim.renderQueue;
                }
                // Recorded before the corrections, so WasWritten holds even if a later step
                // throws.
                _writtenMaterials.Add(row.Id);
                AuthoredShader.NoteAssigned(row.Base, d.Target.InstanceId, d.Source);
                // Each correction returns its change notes, which are appended in the order carry,
                // cutoff, warp.
                notes += PropertyCarry.Apply(mat, target, in carry, d.Source);
                notes += CutoffReset.Apply(mat, now, cutoffCarry);
                notes += VertexWarpReset.Apply(mat, target, warp);
                // Stored now so a note survives if the queue step below fails. After that step
                // succeeds, the entry is overwritten with the final queue added.
                _notes[row.Id] = (d.Target.InstanceId, notes);
                // The shader is already assigned at this point, so a failure in these steps still
                // returns Written.
                try
                {
                    if (pair)
                    {
                        // A pair write takes the shipped rows' queue, keywords and blend values.
                        ShippedState.Apply(mat, row.Base, target);
                    }
                    else if (!copy && qBefore >= TransparentQueue)
                    {
                        // A transparent queue lowered by the swap is restored.
                        int q = mat.renderQueue;
                        // The queue is only raised, never lowered. For example, qBefore 3000 that
                        // the swap left at 2000 goes back to 3000. A queue above 3000 is kept.
                        if (q < qBefore)
                        {
                            mat.renderQueue = qBefore;
                            _queueRestored++;
                        }
                    }
                    _notes[row.Id] = (d.Target.InstanceId,
                        notes + $"; queue now {mat.renderQueue}");
                    // Only the first SampleLines writes of a pass are logged.
                    if (_sampled < SampleLines)
                    {
                        _sampled++;
                        ShaderHelperPlugin.Log.LogDebug(
                            $"[Apply]   wrote '{row.Name}' ({d.Verdict}): "
                            + $"'{row.BoundName}'#{row.Bound.GetInstanceID()} -> "
                            + $"'{target.name}'#{d.Target.InstanceId} via {d.Target.Tier}; "
                            + $"queue {qBefore}->{mat.renderQueue}");
                    }
                }
                catch (Exception e)
                {
                    ShaderHelperPlugin.Log.LogDebug(
                        $"[Apply] after-write step failed for '{row.Name}' (written): {e.GetType().Name}");
                }
                return WriteOutcome.Written;
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug(
                    $"[Apply] write failed for '{row.Name}': {e.GetType().Name}: {e.Message}");
                return WriteOutcome.Failed;
            }
        }

        /// <summary>The copy branch's write-time guard: the Valheim material registered under
        /// the base name still exists and still uses the target shader, and the target is
        /// harvested or proven by a Valheim prefab.</summary>
        static WriteOutcome CopyGuard(in MaterialRow row, Shader target, out Material valheim)
        {
            // TryGet may set valheim even when the guard refuses. The caller uses it only after
            // Written.
            int tid = target.GetInstanceID();
            bool provenTarget = VanillaShaders.IsHarvested(tid)
                || ValheimPrefabShaders.ProvesTarget(Names.Shader(target.name), tid);
            if (!(ValheimMaterials.TryGet(row.Base, out valheim)
                && valheim.shader == target
                && provenTarget))
            {
                return WriteOutcome.RefusedTargetTier;
            }
            return WriteOutcome.Written;
        }

        /// <summary>The pair branch's write-time guard: the recorded pair still names the
        /// decision's source, the target carries that name, the bound shader is not already it,
        /// the target is a proven vanilla target, and the material is not Valheim's own.</summary>
        static WriteOutcome PairGuard(in MaterialRow row, Decision d, Shader target)
        {
            // Every failed condition reports RefusedTargetTier. Name tests are case-insensitive. A
            // bound shader that already carries the source name is refused.
            if (!VanillaBaseline.TryGetPair(row.Base, out var pair)
                || !SameName(pair, d.Source)
                || !SameName(d.Source, Names.Shader(target.name))
                || SameName(row.BoundName, d.Source)
                || !Decider.ProvenVanillaTarget(d.Source, d.Target)
                || ValheimPrefabShaders.IsValheimMaterial(row.Id, row.Base, row.Copy))
            {
                return WriteOutcome.RefusedTargetTier;
            }
            return WriteOutcome.Written;
        }

        /// <summary>The vanilla branch's write-time guard: the bound and target shaders carry
        /// the decision's source name, the target is a proven vanilla target, and a structural
        /// target only replaces a bound shader that is a placeholder.</summary>
        static WriteOutcome VanillaNameGuard(in MaterialRow row, Decision d, Shader target, Shader now)
        {
            if (!SameName(row.BoundName, d.Source) || !SameName(d.Source, Names.Shader(target.name)))
            {
                return WriteOutcome.RefusedNotSameName;
            }
            if (!Decider.ProvenVanillaTarget(d.Source, d.Target))
            {
                return WriteOutcome.RefusedTargetTier;
            }
            // A Structural-tier target only replaces a placeholder bound shader. Any other bound
            // shader is left intact.
            if (d.Target.Tier == TargetTier.Structural && !BoundIsPlaceholder(now))
            {
                return WriteOutcome.RefusedBoundIntact;
            }
            return WriteOutcome.Written;
        }

        // Placeholder check per shader instance, memoized per pass.
        static readonly Dictionary<int, bool> _boundPlaceholder = new Dictionary<int, bool>();

        /// <summary>
        /// The cache is keyed by shader instance id and cleared in BeginPass, so IsPlaceholder runs
        /// at most once per shader per pass.
        /// </summary>
        static bool BoundIsPlaceholder(Shader bound)
        {
            int id = bound.GetInstanceID();
            if (_boundPlaceholder.TryGetValue(id, out bool v))
            {
                return v;
            }
            v = ShaderStructure.IsPlaceholder(bound);
            _boundPlaceholder[id] = v;
            return v;
        }

        /// <summary>
        /// Shader names are compared ordinally and case-insensitively, so "custom/piece" matches
        /// "Custom/Piece".
        /// </summary>
        static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Final summary for the log: the changes and consequences that matter.</summary>
        internal static string Summary()
        {
            // An outcome that never occurred counts as 0.
            int Get(WriteOutcome o)
            {
                return _outcomes.TryGetValue(o, out var n) ? n : 0;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(
                $"[Apply] wrote {Get(WriteOutcome.Written)} mod material(s) (");
            bool first = true;
            // Every in-scope verdict is listed, zeros included, in enum declaration order.
            foreach (Verdict v in Enum.GetValues(typeof(Verdict)))
            {
                if (InScope(v))
                {
                    _writtenByVerdict.TryGetValue(v, out var n);
                    sb.Append(first ? "" : " ").Append(v).Append('=').Append(n);
                    first = false;
                }
            }
            sb.Append(
                $"); refused: vanillaName={Get(WriteOutcome.RefusedVanillaName)} "
                + $"equipmentToPiece={Get(WriteOutcome.RefusedEquipmentToPiece)} "
                + $"notSameName={Get(WriteOutcome.RefusedNotSameName)} targetTier={Get(WriteOutcome.RefusedTargetTier)} "
                + $"boundIntact={Get(WriteOutcome.RefusedBoundIntact)} "
                + $"transparent={Get(WriteOutcome.RefusedTransparent)} gone={Get(WriteOutcome.RefusedGone)} "
                + $"changedSinceRead={Get(WriteOutcome.RefusedChanged)}");
            sb.Append(
                $"; failed={Get(WriteOutcome.Failed)}; transparent queue restored={_queueRestored}; "
                + $"{WorkMeter.Ms(_ticks):F1} ms writing; "
                + $"session: {_writtenMaterials.Count} distinct material(s) written.");
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using ShaderHelper.Decide;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Apply
{
    // The one place that SETS Material.shader. The driver owns the
    // lifecycle (BeginPass, then Consider for every candidate in load
    // order, then Summary); everything that relies on call order lives
    // here.
    internal static class ShaderWriter
    {
        /// <summary>
        /// Holds material ids across passes; BeginPass never clears it, so WasWritten and the
        /// distinct count in Summary cover the whole session.
        /// </summary>
        static readonly HashSet<int> _writtenMaterials = new HashSet<int>();
        /// <summary>
        /// Keyed by material id; the target id lets TryGetNote refuse a note once the material is
        /// bound to another shader.
        /// </summary>
        static readonly Dictionary<int, (int Target, string Note)> _notes
            = new Dictionary<int, (int, string)>();
        static readonly Dictionary<WriteOutcome, int> _outcomes
            = new Dictionary<WriteOutcome, int>();
        static readonly Dictionary<Verdict, int> _writtenByVerdict
            = new Dictionary<Verdict, int>();
        /// <summary>
        /// Cleared each pass so a placeholder answer never outlives the pass it was read in.
        /// </summary>
        static readonly Dictionary<int, bool> _boundPlaceholder
            = new Dictionary<int, bool>();

        /// <summary>
        /// Caps the per-write debug lines at this many per pass; later writes are still counted,
        /// just not logged.
        /// </summary>
        const int SampleLines = 40;
        /// <summary>
        /// Render queues at or above this value count as transparent throughout the write checks.
        /// </summary>
        const int TransparentQueue = 3000;

        static int _sampled;
        static int _queueRestored;
        /// <summary>
        /// Stopwatch ticks spent inside Write this pass, converted to milliseconds only in Summary.
        /// </summary>
        static long _ticks;

        // ================================================================
        // Policy reads, for the evaluation pass:
        //   InScope      - would this verdict see a write this session?
        //   WasWritten   - did a material keep the write?
        //   TryGetNote   - the note the write left for the bound shader.
        // ================================================================
        internal static bool InScope(Verdict v) => Verdicts.WouldWrite(v);

        internal static bool WasWritten(int materialId)
            => _writtenMaterials.Contains(materialId);

        internal static bool TryGetNote(int materialId,
            int boundShaderId, out string note)
        {
            note = null;
            // A missing note or one left for a different shader both return false with note null.
            if (!_notes.TryGetValue(materialId, out var d)
                || d.Target != boundShaderId)
                return false;
            note = d.Note;
            return true;
        }

        internal static void BeginPass()
        {
            // Resets per-pass tallies only; the written-material set and the notes deliberately
            // survive.
            _outcomes.Clear();
            _writtenByVerdict.Clear();
            _boundPlaceholder.Clear();
            _sampled = _queueRestored = 0;
            _ticks = 0;
            PropertyCarry.BeginPass();
            CutoffReset.BeginPass();
            VanillaCopyTest.BeginPass();
        }

        /// <summary>
        /// Writes one candidate when its verdict is in scope and tallies
        /// the outcome. Out-of-scope verdicts pay no stopwatch.
        /// </summary>
        internal static WriteOutcome Consider(in MaterialRow row, Decision d)
        {
            // Returns before the stopwatch starts, so out-of-scope verdicts add no time and no
            // outcome tally.
            if (!InScope(d.Verdict)) return WriteOutcome.NotInScope;
            long t0 = Stopwatch.GetTimestamp();
            var o = Write(in row, d);
            _ticks += Stopwatch.GetTimestamp() - t0;
            // A missing key reads as zero, so the first outcome of a kind is stored as 1.
            _outcomes.TryGetValue(o, out var n);
            _outcomes[o] = n + 1;
            if (o == WriteOutcome.Written)
            {
                // Only writes that succeeded feed the per-verdict breakdown in Summary.
                _writtenByVerdict.TryGetValue(d.Verdict, out var m);
                _writtenByVerdict[d.Verdict] = m + 1;
            }
            return o;
        }

        static WriteOutcome Write(in MaterialRow row, Decision d)
        {
            try
            {
                bool vanilla = VanillaBaseline.IsVanillaMaterial(row.Base);
                bool vanillaCopy = d.Verdict == Verdict.VanillaCopy;
                bool vanillaPair = d.Verdict == Verdict.VanillaPairRebind;
                // An ambiguous vanilla name stays vanilla only when shipped
                // rows exist on the bound name, the material is Valheim's,
                // or the bound shader is harvested or prefab-proven.
                if (vanilla && VanillaBaseline.IsAmbiguous(row.Base)
                    && !VanillaBaseline.TryGetRowsOn(row.Base, row.BoundName, out _)
                    && !ValheimPrefabShaders.IsValheimMaterial(row.Id, row.Base, row.Copy)
                    && row.Bound != null
                    && !VanillaShaders.IsHarvested(row.Bound.GetInstanceID())
                    && !ValheimPrefabShaders.IsProven(row.Bound.GetInstanceID()))
                    vanilla = false;
                // A material's vanilla status must match whether its verdict is a vanilla kind; a
                // mismatch either way is refused.
                if (vanilla != (d.Verdict == Verdict.VanillaNameRebind
                    || vanillaCopy || vanillaPair))
                    return WriteOutcome.RefusedVanillaName;
                var mat = row.Mat;
                var target = d.Target.Shader;
                // Checked before any read of mat or target, since a destroyed Unity object
                // compares equal to null.
                if (mat == null || target == null) return WriteOutcome.RefusedGone;
                // Equipment is kept off Custom/Piece unless it is vanilla and shipped rows exist
                // on that name.
                if (SameName(Names.Shader(target.name), "Custom/Piece")
                    && EquipmentMaterials.Contains(row.Id, row.Base, row.Copy)
                    && (!vanilla
                        || !VanillaBaseline.TryGetRowsOn(row.Base, "Custom/Piece",
                            out _)))
                    return WriteOutcome.RefusedEquipmentToPiece;
                var now = mat.shader;                     // Unity's own getter (cheap)
                // The shader may have changed since the row was read; writing over a different
                // shader than the one decided on is refused.
                if (now == null || now.GetInstanceID() != row.Bound.GetInstanceID())
                    return WriteOutcome.RefusedChanged;   // gone, or already moved

                // Vanilla materials must pass their verdict's guard first.
                Material peel = null;
                if (vanilla)
                {
                    // peel is set only by CopyGuard and is used after the write only when
                    // vanillaCopy is true.
                    var o = vanillaCopy ? CopyGuard(in row, target, out peel)
                        : vanillaPair ? PairGuard(in row, d, target)
                        : VanillaNameGuard(in row, d, target, now);
                    if (o != WriteOutcome.Written) return o;
                }
                int q = mat.renderQueue;
                // A rebind that lands opaque cannot take a transparent material.
                if (Verdicts.LandsOpaque(d.Verdict) && q >= TransparentQueue)
                    return WriteOutcome.RefusedTransparent;
                // A property-set match refuses a transparent material only
                // when the target is opaque and has no blend property.
                if (d.Verdict == Verdict.PropertyMatchRebind
                    && q >= TransparentQueue
                    && target.renderQueue < TransparentQueue
                    && target.FindPropertyIndex("_SrcBlend") < 0)
                    return WriteOutcome.RefusedTransparent;

                // Built before the write so it records the old shader and queue; e.g. was 'X'#123
                // q=3000.
                string note = $"was '{row.BoundName}'#{now.GetInstanceID()} q={q}"
                    + (Verdicts.ChangesShaderName(d.Verdict)
                        ? "; " + PropertyCheck.Describe(mat, now, target)
                        : "");

                // Before the write, while the mod's own values are still
                // readable.
                var carry = Verdicts.ChangesShaderName(d.Verdict)
                    ? PropertyCarry.Read(mat, now, target,
                        particle: d.Verdict == Verdict.ParticleDefault
                               || d.Verdict == Verdict.ParticlePairRebind)
                    : default;
                // The cutout reset is read before the write as well.
                bool cut = Verdicts.LandsOpaque(d.Verdict)
                    && CutoffReset.Read(mat, now, target);

                // Everything above must run first: the carry and cutoff reads depend on the old
                // shader still being bound.
                mat.shader = target;              // the write

                // The vanilla copy takes the Valheim material's properties
                // and its render queue.
                if (vanillaCopy)
                {
                    // Copies the properties and then the queue, so the queue ends up as Valheim's
                    // own value.
                    mat.CopyPropertiesFromMaterial(peel);
                    mat.renderQueue = peel.renderQueue;
                }
                // Recorded before the after-write steps, so a failure there still leaves the
                // material counted as written.
                _writtenMaterials.Add(row.Id);
                AuthoredShader.NoteAssigned(row.Base, d.Target.InstanceId,
                    d.Source);
                note += PropertyCarry.Apply(mat, target, in carry, d.Source);
                note += CutoffReset.Apply(mat, now, cut);
                _notes[row.Id] = (d.Target.InstanceId, note);

                // A transparent material is not left below its own queue;
                // a vanilla pair takes the shipped state instead.
                try
                {
                    // Setting the shader can change the queue, so it is read again after the
                    // write.
                    int q2 = mat.renderQueue;
                    if (vanillaPair)
                    {
                        ShippedState.Apply(mat, row.Base, target);
                    }
                    else if (!vanillaCopy && q >= TransparentQueue && q2 < q)
                    {
                        // Brings back the transparent queue read before the write; e.g. q=3000
                        // that fell to 2000 is set back to 3000.
                        mat.renderQueue = q;
                        _queueRestored++;
                    }
                    // Replaces the note stored just above so it ends with the final queue.
                    _notes[row.Id] = (d.Target.InstanceId,
                        note + $"; queue now {mat.renderQueue}");
                    if (_sampled < SampleLines)
                    {
                        _sampled++;
                        ShaderHelperPlugin.Log.LogDebug(
                            $"[Apply]   wrote '{row.Name}' ({d.Verdict}): "
                            + $"'{row.BoundName}'#{row.Bound.GetInstanceID()} -> "
                            + $"'{d.Target.Shader.name}'#{d.Target.InstanceId} "
                            + $"via {d.Target.Tier}; queue {q}->{mat.renderQueue}");
                    }
                }
                catch (Exception e)
                {
                    // The write already happened, so a failure here is logged and the outcome
                    // stays Written.
                    ShaderHelperPlugin.Log.LogDebug(
                        $"[Apply] after-write step failed for '{row.Name}' (written): "
                        + e.GetType().Name);
                }
                return WriteOutcome.Written;
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug(
                    $"[Apply] write failed for '{row.Name}': {e.GetType().Name}: {e.Message}");
                // Any exception before the write leaves the material untouched and is tallied as
                // Failed.
                return WriteOutcome.Failed;
            }
        }

        // Proof for the vanilla-copy exception: the Valheim material of
        // this name sits on the target shader, and the target is either
        // harvested or proven by Valheim's prefabs.
        static WriteOutcome CopyGuard(in MaterialRow row, Shader target,
            out Material valheim)
        {
            int id = target.GetInstanceID();
            bool proven = VanillaShaders.IsHarvested(id)
                || ValheimPrefabShaders.ProvesTarget(Names.Shader(target.name), id);
            // Both the name match on the target shader and the proof must hold; either failing
            // refuses by tier.
            if (!(ValheimMaterials.TryGet(row.Base, out valheim)
                  && valheim.shader == target) || !proven)
                return WriteOutcome.RefusedTargetTier;
            return WriteOutcome.Written;
        }

        // Proof for VanillaPairRebind: the material's pair names the
        // source, the target carries the source's name, the bound name
        // differs from it, the target is a proven vanilla one, and the
        // material is not Valheim-authored.
        static WriteOutcome PairGuard(in MaterialRow row, Decision d, Shader target)
        {
            // All conditions must hold; any single failure refuses by tier, including a
            // Valheim-authored material.
            if (!VanillaBaseline.TryGetPair(row.Base, out var paired)
                || !SameName(paired, d.Source)
                || !SameName(d.Source, Names.Shader(target.name))
                || SameName(row.BoundName, d.Source)
                || !Decider.ProvenVanillaTarget(d.Source, d.Target)
                || ValheimPrefabShaders.IsValheimMaterial(row.Id, row.Base,
                    row.Copy))
                return WriteOutcome.RefusedTargetTier;
            return WriteOutcome.Written;
        }

        // Re-checks the same-name rebind at write time: the bound name,
        // the source and the target name agree, the target is a proven
        // vanilla one, and a structural target only replaces a bound
        // shader that is a placeholder.
        static WriteOutcome VanillaNameGuard(in MaterialRow row, Decision d,
            Shader target, Shader now)
        {
            if (!SameName(row.BoundName, d.Source)
                || !SameName(d.Source, Names.Shader(target.name)))
                return WriteOutcome.RefusedNotSameName;
            if (!Decider.ProvenVanillaTarget(d.Source, d.Target))
                return WriteOutcome.RefusedTargetTier;
            // Only Structural targets need a placeholder bound; the other tiers pass this check.
            if (d.Target.Tier == TargetTier.Structural && !BoundIsPlaceholder(now))
                return WriteOutcome.RefusedBoundIntact;
            return WriteOutcome.Written;
        }

        // The placeholder tag is constant per shader for the whole pass —
        // memoized per shader id.
        static bool BoundIsPlaceholder(Shader bound)
        {
            int id = bound.GetInstanceID();
            // Asks ShaderStructure only once per shader id per pass.
            if (!_boundPlaceholder.TryGetValue(id, out bool placeholder))
                _boundPlaceholder[id] = placeholder =
                    ShaderStructure.IsPlaceholder(bound);
            return placeholder;
        }

        /// <summary>
        /// Shader names are compared ignoring case throughout this class.
        /// </summary>
        static bool SameName(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>The session's one application line.</summary>
        internal static string Summary()
        {
            int Get(WriteOutcome o) => _outcomes.TryGetValue(o, out int n) ? n : 0;
            var sb = new StringBuilder(
                $"[Apply] wrote {Get(WriteOutcome.Written)} mod material(s) (");
            bool first = true;
            // Lists every in-scope verdict, including those at zero, in enum declaration order.
            foreach (Verdict v in Enum.GetValues(typeof(Verdict)))
            {
                if (!InScope(v)) continue;
                _writtenByVerdict.TryGetValue(v, out int n);
                sb.Append(first ? "" : " ").Append(v).Append('=').Append(n);
                first = false;
            }
            sb.Append($"); refused: vanillaName="
                + $"{Get(WriteOutcome.RefusedVanillaName)} "
                + $"equipmentToPiece={Get(WriteOutcome.RefusedEquipmentToPiece)} "
                + $"notSameName={Get(WriteOutcome.RefusedNotSameName)} "
                + $"targetTier={Get(WriteOutcome.RefusedTargetTier)} "
                + $"boundIntact={Get(WriteOutcome.RefusedBoundIntact)} "
                + $"transparent={Get(WriteOutcome.RefusedTransparent)} "
                + $"gone={Get(WriteOutcome.RefusedGone)} "
                + $"changedSinceRead={Get(WriteOutcome.RefusedChanged)}");
            sb.Append($"; failed={Get(WriteOutcome.Failed)}; transparent queue "
                + $"restored={_queueRestored}; {WorkMeter.Ms(_ticks):F1} ms "
                + $"writing; "
                + $"session: {_writtenMaterials.Count} distinct material(s) written.");
            return sb.ToString();
        }
    }
}

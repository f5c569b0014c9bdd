/*
 * Wraps each per-material step of the evaluator's pass so one bad material cannot stop it:
 * building a row, capturing authored and copy facts, deciding, recording and writing. Failures
 * become report counts, an Unreadable verdict, a false return or a log line. The evaluator calls
 * TryBuild and CaptureAuthored while taking its snapshot, Record while judging, Write only for
 * in-scope decisions, and Emit once at the end.
 */
using System;
using ShaderHelper.Apply;
using ShaderHelper.Decide;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ShaderHelper.Scan
{
    internal static class MaterialRows
    {
        // returns false for an unreadable material (counted into the report rather
        // than thrown), so the caller can skip it without try/finally
        internal static bool TryBuild(Material m, Report report, out MaterialRow row)
        {
            // row is default on every false return, so callers must skip it then.
            row = default;
            try
            {
                string name = m.name ?? "";
                string baseName = Names.MaterialBase(name, out bool copy);
                Shader sh = m.shader;
                string raw = sh != null ? sh.name : null;

                // A material with no shader, or a shader with no name, has nothing to match and is
                // counted unreadable.
                if (string.IsNullOrEmpty(raw))
                {
                    report.CountUnreadable();
                    return false;
                }

                // a mid-teardown error shader is a state, not an evaluation
                if (string.Equals(raw, UnityBuiltIns.ErrorShaderName, StringComparison.Ordinal))
                {
                    report.CountErrorShader();
                    return false;
                }

                // The row carries the bound Shader as well as the display name and mock flag
                // derived from the raw name.
                row = new MaterialRow(m, m.GetInstanceID(), name, baseName, copy, sh, Names.Shader(raw), Names.IsMock(raw));
                return true;
            }
            catch (Exception)
            {
                report.CountUnreadable();
                return false;
            }
        }

        // only now are the shader and the name known
        internal static void CaptureAuthored(in MaterialRow row)
        {
            // Only non-vanilla base names feed the authored-shader and copy facts.
            if (!VanillaBaseline.IsVanillaMaterial(row.Base))
            {
                AuthoredShader.Capture(row.Id, row.Base, row.Copy, row.BoundName,
                                       row.Bound.GetInstanceID());
            }

            if (!VanillaBaseline.IsVanillaMaterial(row.Base))
            {
                try
                {
                    // A copy is noted with its own id and base name; an original only by base
                    // name.
                    if (row.Copy) CopySource.NoteCopy(row.Mat, row.Id, row.Base, row.Bound);
                    else CopySource.NoteOriginal(row.Mat, row.Base, row.Bound);
                }
                catch (Exception) { /* a fact, never the swap */ }
            }
        }

        // never throws out: a throwing decision is an unreadable material
        internal static Decision DecideSafely(in MaterialRow row)
        {
            try { return Decider.Decide(in row); }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug(
                    $"[Eval] decide threw for '{row.Name}': {e.GetType().Name}: {e.Message}");
                // A failure becomes an Unreadable verdict that keeps the bound name, so judging
                // goes on with the next row.
                return new Decision(Verdict.Unreadable, null, row.BoundName,
                                    default, null);
            }
        }

        internal static Decision Record(Report report, in MaterialRow row)
        {
            var d = DecideSafely(in row);

            // A failing report entry is logged and skipped; the decision is still returned and
            // used.
            try { report.Record(in row, d); }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug(
                    $"[Eval] record threw for '{row.Name}': {e.GetType().Name}: {e.Message}");
            }

            if (row.Copy && !VanillaBaseline.IsVanillaMaterial(row.Base))
            {
                // The copy's verdict is passed as its enum name.
                try { CopySource.Judge(row.Id, row.Base, d.Verdict.ToString()); }
                catch (Exception) { /* a fact, never the swap */ }
            }
            // Particle-default materials feed ParticleBlend, together with whether their base name
            // is vanilla.
            if (d.Verdict == Verdict.ParticleDefault)
            {
                try { ParticleBlend.Note(row.Mat, row.Bound, row.BoundName, d.Source, VanillaBaseline.IsVanillaMaterial(row.Base)); }
                catch (Exception) { }
            }

            return d;
        }

        // a throwing write is logged; it does not take out the rest of the pass;
        // the return says whether the write happened
        internal static bool Write(in MaterialRow row, Decision d)
        {
            try
            {
                // Any outcome other than Written returns false.
                return ShaderWriter.Consider(in row, d) == WriteOutcome.Written;
            }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug(
                    $"[Apply] consider threw for '{row.Name}': {e.GetType().Name}: {e.Message}");
                return false;
            }
        }

        internal static void Emit(Report report, string label, int loaded, Slicer s)
        {
            // A report failure is logged at error level with the full exception, unlike the
            // per-material debug logs above.
            try { report.Emit(label, loaded, s); }
            catch (Exception e) { ShaderHelperPlugin.Log.LogError($"[Eval] report failed: {e}"); }
        }
    }
}

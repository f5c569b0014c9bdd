using System;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using ShaderHelper.Apply;
using ShaderHelper.Diagnostics;
using ShaderHelper.Facts;
using ShaderHelperForMac;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShaderHelper.Scan
{
    /// <summary>
    /// Helpers used by a pass. Each one isolates exceptions so that one bad material cannot stop
    /// the pass.
    /// </summary>
    internal static class MaterialRows
    {
        /// <summary>
        /// Returns false, and counts the reason, for a null or unnamed shader and for Unity's
        /// Hidden/InternalErrorShader. Such materials get no row.
        /// </summary>
        internal static bool TryBuild(Material m, Diagnostics.Report report, out Decide.MaterialRow row)
        {
            row = default;
            try
            {
                string name = m.name ?? "";
                string baseName = Names.MaterialBase(name, out bool copy);
                Shader bound = m.shader;
                string boundName = bound != null ? bound.name : null;
                if (string.IsNullOrEmpty(boundName)) { report.CountUnreadable(); return false; }
                if (string.Equals(boundName, "Hidden/InternalErrorShader", StringComparison.Ordinal))
                { report.CountErrorShader(); return false; }
                row = new Decide.MaterialRow(m, m.GetInstanceID(), name, baseName, copy,
                    bound, Names.Shader(boundName), Names.IsMock(boundName));
                return true;
            }
            catch (Exception) { report.CountUnreadable(); return false; }
        }

        /// <summary>
        /// Vanilla materials are skipped. A copy is noted against its base name; a non-copy is
        /// noted as the original.
        /// </summary>
        internal static void CaptureAuthored(in Decide.MaterialRow row)
        {
            if (!VanillaBaseline.IsVanillaMaterial(row.Base))
                AuthoredShader.Capture(row.Id, row.Base, row.Copy, row.BoundName, row.Bound.GetInstanceID());
            if (!VanillaBaseline.IsVanillaMaterial(row.Base))
            {
                try
                {
                    if (row.Copy) CopySource.NoteCopy(row.Mat, row.Id, row.Base, row.Bound);
                    else          CopySource.NoteOriginal(row.Mat, row.Base, row.Bound);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// If the decider throws, the result is an Unreadable verdict instead of an exception.
        /// </summary>
        internal static Decide.Decision DecideSafely(in Decide.MaterialRow row)
        {
            try { return Decide.Decider.Decide(in row); }
            catch (Exception e)
            {
                ShaderHelperPlugin.Log.LogDebug("[Eval] decide threw for '" + row.Name + "': " + e.GetType().Name + ": " + e.Message);
                return new Decide.Decision(Decide.Verdict.Unreadable, null, row.BoundName, default, null);
            }
        }

        /// <summary>
        /// The decision is returned even if recording or the follow-up notes throw.
        /// </summary>
        internal static Decide.Decision Record(Diagnostics.Report report, in Decide.MaterialRow row)
        {
            Decide.Decision d = DecideSafely(in row);
            try { report.Record(in row, d); }
            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug("[Eval] record threw for '" + row.Name + "': " + e.GetType().Name + ": " + e.Message); }

            if (row.Copy && !VanillaBaseline.IsVanillaMaterial(row.Base))
            {
                try { CopySource.Judge(row.Id, row.Base, d.Verdict.ToString()); }
                catch (Exception) { }
            }

            if (d.Verdict == Decide.Verdict.ParticleDefault)
            {
                try { ParticleBlend.Note(row.Mat, row.Bound, row.BoundName, d.Source,
                          VanillaBaseline.IsVanillaMaterial(row.Base)); }
                catch (Exception) { }
            }
            return d;
        }

        /// <summary>
        /// True only when the writer reports Written. An exception counts as not written.
        /// </summary>
        internal static bool Write(in Decide.MaterialRow row, Decide.Decision d)
        {
            try { return ShaderWriter.Consider(in row, d) == WriteOutcome.Written; }
            catch (Exception e) { ShaderHelperPlugin.Log.LogDebug("[Apply] consider threw for '" + row.Name + "': " + e.GetType().Name + ": " + e.Message); }
            return false;
        }

        internal static void Emit(Diagnostics.Report report, string label, int loaded, Slicer s)
        {
            try { report.Emit(label, loaded, s); }
            catch (Exception e) { ShaderHelperPlugin.Log.LogError($"[Eval] report failed: {e}"); }
        }
    }

    /// <summary>
    /// Time-slices work into a budget of about 1 ms per frame.
    /// </summary>
    internal sealed class Slicer
    {
        internal const double FrameBudgetMs = 1.0;
        internal const int CheapItems = 64;

        /// <summary>
        /// The budget is in Stopwatch ticks. Example: at 10,000,000 ticks per second, 1 ms is
        /// 10,000 ticks.
        /// </summary>
        private readonly long _budget = (long)(FrameBudgetMs * Stopwatch.Frequency / 1000.0);
        private long _start;
        private long _work;
        private int _n;

        internal int Frames { get; private set; }
        internal double WorkMs => Diagnostics.WorkMeter.Ms(_work);

        /// <summary>
        /// Call this at the start of each frame's slice. It restarts the clock and counts the
        /// frame.
        /// </summary>
        internal void Resume()
        {
            _start = Stopwatch.GetTimestamp();
            _n = 0;
            Frames++;
        }

        /// <summary>
        /// The clock is read only every `every` items, 64 by default, to keep timestamp calls
        /// cheap. Returns true when the slice should yield.
        /// </summary>
        internal bool Due(int every = CheapItems)
        {
            if (++_n < every) return false;
            _n = 0;
            return (Stopwatch.GetTimestamp() - _start) >= _budget;
        }

        /// <summary>
        /// Adds this slice's elapsed time to the running total and to WorkMeter.
        /// </summary>
        internal void Pause()
        {
            long d = Stopwatch.GetTimestamp() - _start;
            _work += d;
            Diagnostics.WorkMeter.Add(d);
        }
    }
}

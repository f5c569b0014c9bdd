/*
 * Decides, per material, whether a shader write should zero its _Cutoff, and tallies why each
 * material was kept or reset. BeginPass clears the tallies. Read runs while the old shader is
 * still bound and returns the reset flag. Apply takes that flag after the write, zeroes a nonzero
 * cutoff and returns a log suffix. Summary formats the tallies and one failure counter, which any
 * exception in Read or Apply increments instead of escaping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Apply;

/// <summary>Resets _Cutoff on materials written to Custom/Creature or Custom/Piece.</summary>
internal static class CutoffReset
{
    private const string Cutoff = "_Cutoff";
    private const string Mode = "_Mode";
    private const string AlphaTest = "_ALPHATEST_ON";
    private const string TransparentSegment = "/Transparent/";

    /// <summary>
    /// Maps each reason label to its count for the current pass; keys are ordinal, so shader names
    /// that differ only in case are counted under separate labels.
    /// </summary>
    private static readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.Ordinal);
    private static int _failed;

    internal static void BeginPass()
    {
        _counts.Clear();
        _failed = 0;
    }

    /// <summary>Reads the material while its bound shader is intact; errors are counted, not thrown.</summary>
    internal static bool Read(Material m, Shader bound, Shader target)
    {
        try
        {
            // A target without _Cutoff has nothing to reset, and this case is not tallied.
            if (target == null || target.FindPropertyIndex(Cutoff) < 0)
            {
                return false;
            }
            if (bound == null || bound.GetPropertyCount() == 0)
            {
                Count("kept: bound shader unreadable");
                return false;
            }
            string shaderName = Names.Shader(bound.name);
            if (SameName(shaderName, "Custom/Creature") || SameName(shaderName, "Custom/Piece"))
            {
                Count("kept: already on " + shaderName);
                return false;
            }

            bool cutoffDeclared = bound.FindPropertyIndex(Cutoff) >= 0;
            // With _Cutoff declared, _Mode decides: without _Mode the shader counts as cutout and
            // keeps its value, and with it the keyword check below decides.
            if (cutoffDeclared && bound.FindPropertyIndex(Mode) < 0)
            {
                Count("kept: cutout shader");
                return false;
            }
            if (shaderName.IndexOf(TransparentSegment, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Count("kept: alpha-blended shader");
                return false;
            }
            // A bound shader that never declared _Cutoff is reset once it has passed the
            // blended-name check; Apply then tallies it as never declared.
            if (!cutoffDeclared)
            {
                return true;
            }
            if ((m.shaderKeywords ?? new string[0]).Contains(AlphaTest))
            {
                Count("kept: _ALPHATEST_ON");
                return false;
            }
            return true;
        }
        catch (Exception)
        {
            _failed++;
            return false;
        }
    }

    /// <summary>After the write: zeroes a nonzero _Cutoff; errors are counted, not thrown.</summary>
    internal static string Apply(Material m, Shader bound, bool reset)
    {
        if (!reset)
        {
            return "";
        }
        try
        {
            float value = m.GetFloat(Cutoff);
            if (value == 0f)
            {
                return "";
            }
            m.SetFloat(Cutoff, 0f);
            Count(bound == null || bound.FindPropertyIndex(Cutoff) < 0
                ? "reset: never declared"
                : "reset: opaque (no _ALPHATEST_ON)");
            // For example 0.5 gives "; _Cutoff 0.5->0" and 0.33333 gives "; _Cutoff 0.333->0"; the
            // invariant culture keeps the point as decimal separator.
            return "; _Cutoff " + value.ToString("0.###", CultureInfo.InvariantCulture) + "->0";
        }
        catch (Exception)
        {
            _failed++;
            return "";
        }
    }

    private static bool SameName(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static void Count(string what)
    {
        // TryGetValue leaves n at 0 for a new label, so the first Count stores 1.
        _counts.TryGetValue(what, out int n);
        _counts[what] = n + 1;
    }

    internal static string Summary()
    {
        var sb = new StringBuilder("[Apply] cutoff on Custom/Creature or Custom/Piece writes: ");
        // Sorting labels ordinally keeps the output stable, for example "kept: cutout shader x2;
        // reset: never declared x1".
        sb.Append(_counts.Count == 0 ? "none"
            : string.Join("; ", _counts.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key} x{kv.Value}")));
        return sb.Append($"; failed={_failed}").ToString();
    }
}

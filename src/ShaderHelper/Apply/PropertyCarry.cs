using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ShaderHelper.Apply
{
  /// <summary>
  /// Unity resets a rebound material's mismatched properties to their defaults. This reads
  /// the main map, normal map and colour from the source shader's alias names before the
  /// shader changes and writes them into the target's standard slots afterwards, resets
  /// stale emission and sets particle tints.
  /// </summary>
  internal static class PropertyCarry
  {
    /// <summary>The _MainTex aliases, in read order.</summary>
    static readonly string[] _mainAliases = { "_BaseColorMap", "_BaseMap", "_Albedo", "_AlbedoMap", "_MainTexture" };

    /// <summary>The _BumpMap aliases, in read order.</summary>
    static readonly string[] _bumpAliases = { "_BaseNormalMap", "_NormalMap", "_Normal" };

    /// <summary>The _Color aliases, in read order.</summary>
    static readonly string[] _colorAliases = { "_BaseColor", "_AlbedoColor" };

    /// <summary>Name fragments that mark a texture as not being a colour map.</summary>
    static readonly string[] _notColour = { "normal", "bump", "mask", "noise", "dissolve", "distort", "flow" };

    /// <summary>
    /// Failures are counted per pass and reported by Summary; BeginPass resets them.
    /// </summary>
    static int _failed;

    /// <summary>Applies counted per slot and source property.</summary>
    static readonly Dictionary<string, Dictionary<string, int>> _carried =
      new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

    static readonly Dictionary<string, int> _empty =
      new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    internal static void BeginPass()
    {
      _carried.Clear();
      _empty.Clear();
      _failed = 0;
    }

    /// <summary>
    /// Captured before the shader is changed: what the material holds that the target shader
    /// would lose.
    /// </summary>
    internal static CarryValues Read(Material m, Shader bound, Shader target, bool particle)
    {
      var v = new CarryValues();
      try
      {
        try
        {
        var pi = target.FindPropertyIndex("_EmissionColor");
        // Emission is only considered when the target declares _EmissionColor as a colour and the
        // bound shader has properties to compare against.
        if (pi >= 0 && bound != null && bound.GetPropertyCount() > 0 && target.GetPropertyType(pi) == UnityEngine.Rendering.ShaderPropertyType.Color)
        {
          // Emission is reset to the target default when the bound shader lacks _EmissionColor, or
          // when an empty black-default _EmissionMap hid it and the target's non-black default
          // would reveal it.
          if (bound.FindPropertyIndex("_EmissionColor") < 0 || HiddenByBlackMap(m, bound, target))
          {
            v.EmissionDefault = target.GetPropertyDefaultVectorValue(pi);
            v.ClearEmission = true;
          }
        }
        }
        catch (Exception)
        {
          // A failure in the emission check alone does not abort the rest of the read; emission is
          // then left as is.
          v.ClearEmission = false;
          _failed++;
        }

        var tex = m.GetPropertyNames(MaterialPropertyType.Texture);
        var vec = m.GetPropertyNames(MaterialPropertyType.Vector);
        var candidates = new List<string>();
        foreach (var t in tex)
          if (m.GetTexture(t) != null) candidates.Add(t);

        var colorish = candidates.Where(t => !_notColour.Any(w => t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        // Any texture that is not a normal or bump map counts, even masks and noise, so AnyTexture
        // can be true while colorish is empty.
        v.AnyTexture = candidates.Any(t => t.IndexOf("normal", StringComparison.OrdinalIgnoreCase) < 0 && t.IndexOf("bump", StringComparison.OrdinalIgnoreCase) < 0);

        // Nothing is carried into _MainTex when the target lacks it or the material already holds
        // a texture there.
        if (target.FindPropertyIndex("_MainTex") >= 0 && !candidates.Contains("_MainTex"))
        {
          v.MainFrom = _mainAliases.FirstOrDefault(candidates.Contains);
          // A particle material with no listed _MainTex and exactly one colour-like texture uses
          // that texture; with two or more the choice would be ambiguous, so none is taken.
          if (v.MainFrom == null && particle && Array.IndexOf(tex, "_MainTex") < 0 && colorish.Count == 1)
            v.MainFrom = colorish[0];
          if (v.MainFrom == null && particle && tex.Length == 0 && vec.Length == 0 && bound != null)
          {
            // The material lists no properties at all: look in the bound shader's slots.
            HiddenMain(m, bound, ref v);
          }
          else if (v.MainFrom != null)
          {
          v.Main = m.GetTexture(v.MainFrom);
          v.MainScale = m.GetTextureScale(v.MainFrom);
          v.MainOffset = m.GetTextureOffset(v.MainFrom);
          // A _Base* slot with default tiling takes its tiling from _BaseTilingOffset when listed.
          if (v.MainScale == Vector2.one && v.MainOffset == Vector2.zero
              && v.MainFrom.StartsWith("_Base", StringComparison.Ordinal)
              && Array.IndexOf(vec, "_BaseTilingOffset") >= 0)
          {
            // _BaseTilingOffset packs scale in x,y and offset in z,w.
            var tilingOffset = m.GetVector("_BaseTilingOffset");
            v.MainScale = new Vector2(tilingOffset.x, tilingOffset.y);
            v.MainOffset = new Vector2(tilingOffset.z, tilingOffset.w);
          }
          }
        }

        if (target.FindPropertyIndex("_BumpMap") >= 0 && !candidates.Contains("_BumpMap"))
        {
          v.BumpFrom = _bumpAliases.FirstOrDefault(candidates.Contains);
          if (v.BumpFrom != null) v.Bump = m.GetTexture(v.BumpFrom);
        }

        // The colour is carried only when the material does not list _Color itself, so an existing
        // _Color is never overwritten.
        if (target.FindPropertyIndex("_Color") >= 0 && Array.IndexOf(vec, "_Color") < 0)
        {
          v.ColorFrom = _colorAliases.FirstOrDefault(c => Array.IndexOf(vec, c) >= 0);
          if (v.ColorFrom != null) v.Color = m.GetColor(v.ColorFrom);
        }
        v.Particle = particle;
        v.ListedNothing = tex.Length == 0 && vec.Length == 0;
        ParticleTint.Listed(m, vec, out v.ListedColor, out v.ListedColorFrom);
        // Read is set last, so Apply does nothing for a material whose read threw part way.
        v.Read = true;
      }
      catch (Exception e)
      {
        _failed++;
        ShaderHelperPlugin.Log.LogDebug("[Apply] carry read failed for '" + m.name + "': " + e.GetType().Name);
      }
      return v;
    }

    /// <summary>
    /// Runs against the shader being joined and writes what <see cref="Read"/> captured.
    /// Returns a log suffix listing what was carried, or an empty string.
    /// </summary>
    internal static string Apply(Material m, Shader target, in CarryValues v, string sourceShader)
    {
      if (!v.Read) return "";
      var done = new List<string>();
      try
      {
        // Main and bump are written only into an empty slot, keeping a texture the rebinding
        // preserved.
        if (v.Main != null && m.GetTexture("_MainTex") == null)
        {
          m.SetTexture("_MainTex", v.Main);
          m.SetTextureScale("_MainTex", v.MainScale);
          m.SetTextureOffset("_MainTex", v.MainOffset);
          Count("_MainTex", v.MainHidden ? "hidden:" + v.MainFrom
            : _mainAliases.Contains(v.MainFrom) ? v.MainFrom : "single:" + v.MainFrom);
          done.Add("_MainTex<-" + v.MainFrom);
        }
        if (v.Bump != null && m.GetTexture("_BumpMap") == null)
        {
          m.SetTexture("_BumpMap", v.Bump);
          Count("_BumpMap", v.BumpFrom);
          done.Add("_BumpMap<-" + v.BumpFrom);
        }
        if (v.ColorFrom != null)
        {
          m.SetColor("_Color", v.Color);
          Count("_Color", v.ColorFrom);
          done.Add("_Color<-" + v.ColorFrom);
        }
        if (v.ClearEmission)
        {
          // The old value is read first so the count can tell a changed, stale emission from one
          // already at the default.
          var before = (Vector4)m.GetColor("_EmissionColor");
          m.SetColor("_EmissionColor", v.EmissionDefault);
          Count("_EmissionColor", before != v.EmissionDefault ? "stale" : "reset");
          if (before != v.EmissionDefault) done.Add("_EmissionColor reset");
        }

        // A main slot the target declares that is still empty after the carry.
        var mainEmpty = target.FindPropertyIndex("_MainTex") >= 0 && m.GetTexture("_MainTex") == null;
        var cleared = false;
        // Tint runs only for particle materials whose main slot is still empty and whose target
        // declares _TintColor.
        if (v.Particle && mainEmpty && target.FindPropertyIndex("_TintColor") >= 0)
        {
          try
          {
            cleared = Tint(m, target, in v, done);
          }
          catch (Exception e)
          {
            _failed++;
            ShaderHelperPlugin.Log.LogDebug("[Apply] tint failed for '" + m.name + "': " + e.GetType().Name);
          }
        }

        // A material with textures whose main slot stays empty is tallied per source shader,
        // unless Tint cleared it to invisible.
        if (v.AnyTexture && mainEmpty && !cleared)
        {
          string key = sourceShader ?? "?";
          int count; _empty.TryGetValue(key, out count); _empty[key] = count + 1;
        }
      }
      catch (Exception e)
      {
        _failed++;
        ShaderHelperPlugin.Log.LogDebug("[Apply] carry failed for '" + m.name + "': " + e.GetType().Name);
      }
      if (done.Count == 0) return "";
      return "; carried " + string.Join(" ", done);
    }

    /// <summary>
    /// Sets a particle material's _TintColor. True iff the tint was cleared because the
    /// material has textures but no colour texture reached the main slot.
    /// </summary>
    static bool Tint(Material m, Shader target, in CarryValues v, List<string> done)
    {
      if (v.AnyTexture)
      {
        // Clearing the tint hides a particle that has textures but no colour map, rather than
        // drawing it as a flat colour.
        m.SetColor("_TintColor", Color.clear);
        Count("_TintColor", "invisible (no colour texture)");
        done.Add("_TintColor clear");
        return true;
      }
      // A _TintColor already moved off the target's default is kept.
      if ((Vector4)m.GetColor("_TintColor") != target.GetPropertyDefaultVectorValue(target.FindPropertyIndex("_TintColor"))) return false;
      Color colour;
      string origin;
      if (v.ListedColorFrom != null)
      {
        colour = v.ListedColor;
        origin = v.ListedColorFrom;
      }
      else if (!v.ListedNothing || !ParticleTint.Hidden(m, out colour, out origin)) return false;
      // The colour is halved; a listed (1, 0, 0, 1) becomes (0.5, 0, 0, 0.5).
      m.SetColor("_TintColor", colour * 0.5f);
      Count("_TintColor", origin);
      done.Add("_TintColor<-" + origin);
      // False because the tint was set, not cleared, so the empty-main tally in Apply still counts
      // it.
      return false;
    }

    /// <summary>
    /// The main map from the bound shader's hidden slots, with default tiling.
    /// </summary>
    static void HiddenMain(Material m, Shader bound, ref CarryValues v)
    {
      // On a failed read the main fields stay as they were and MainHidden stays false.
      if (!HiddenSlot.Read(m, bound, _mainAliases, out v.Main, out v.MainFrom)) return;
      v.MainHidden = true;
      v.MainScale = Vector2.one;
      v.MainOffset = Vector2.zero;
    }

    /// <summary>
    /// True when the material lists an empty _EmissionMap, the bound shader's default for it
    /// is black and the target's default is not.
    /// </summary>
    static bool HiddenByBlackMap(Material m, Shader bound, Shader target)
    {
      var bi = bound.FindPropertyIndex("_EmissionMap");
      var ti = target.FindPropertyIndex("_EmissionMap");
      if (bi < 0 || ti < 0) return false;
      // Only an _EmissionMap the material lists and leaves empty can hide emission behind the
      // bound shader's black default.
      if (Array.IndexOf(m.GetPropertyNames(MaterialPropertyType.Texture), "_EmissionMap") < 0) return false;
      if (m.GetTexture("_EmissionMap") != null) return false;
      return string.Equals(bound.GetPropertyTextureDefaultName(bi), "black", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(target.GetPropertyTextureDefaultName(ti), "black", StringComparison.OrdinalIgnoreCase);
    }

    static void Count(string slot, string from)
    {
      Dictionary<string, int> counts;
      if (!_carried.TryGetValue(slot, out counts)) _carried[slot] = counts = new Dictionary<string, int>(StringComparer.Ordinal);
      int count; counts.TryGetValue(from, out count);
      counts[from] = count + 1;
    }

    static readonly string[] _slots = { "_MainTex", "_BumpMap", "_Color", "_EmissionColor", "_TintColor" };

    internal static string Summary()
    {
      var sb = new StringBuilder("[Apply] carry:");
      foreach (var slot in _slots)
      {
        Dictionary<string, int> counts;
        if (!_carried.TryGetValue(slot, out counts)) { sb.Append(" " + slot + "=0;"); continue; }
        sb.Append(" " + slot + "=" + counts.Values.Sum() + " (");
        sb.Append(string.Join(" ", counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
          .Select(kv => kv.Key + " x" + kv.Value)));
        sb.Append(");");
      }
      sb.Append(" failed=" + _failed + "; written with an empty colour texture: " + _empty.Values.Sum());
      const int GroupsShown = 15;
      // Only the 15 largest source-shader groups are named; the rest are summed as "+N more".
      if (_empty.Count > 0) sb.Append(" (")
        .Append(string.Join("; ", _empty.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
          .Take(GroupsShown).Select(kv => kv.Key + " x" + kv.Value)))
        .Append(_empty.Count > GroupsShown ? "; +" + (_empty.Count - GroupsShown) + " more)" : ")");
      return sb.ToString();
    }
  }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelper.Apply
{
  /// <summary>
  /// Reads a main-map texture from slots the bound shader declares but the material does not
  /// list. Falls back to the _DissolveTex slot when no main alias holds a texture, or when the
  /// one found is stored in a format without alpha.
  /// </summary>
  internal static class HiddenSlot
  {
    const string Dissolve = "_DissolveTex";

    // Texture formats that store no alpha channel.
    static readonly HashSet<TextureFormat> _noAlpha = new HashSet<TextureFormat>
    {
      TextureFormat.RGB24, TextureFormat.RGB565, TextureFormat.R8, TextureFormat.R16,
      TextureFormat.RG16, TextureFormat.RG32, TextureFormat.RGB48, TextureFormat.RHalf,
      TextureFormat.RGHalf, TextureFormat.RFloat, TextureFormat.RGFloat, TextureFormat.RGB9e5Float,
      TextureFormat.DXT1, TextureFormat.DXT1Crunched, TextureFormat.BC4, TextureFormat.BC5,
      TextureFormat.BC6H, TextureFormat.ETC_RGB4, TextureFormat.ETC_RGB4Crunched,
      TextureFormat.ETC2_RGB, TextureFormat.EAC_R, TextureFormat.EAC_RG
    };

    /// <summary>
    /// The first main alias that holds a texture, replaced by _DissolveTex when that slot holds
    /// one and the main texture is missing or has no alpha. False when nothing was found.
    /// </summary>
    internal static bool Read(Material m, Shader bound, IEnumerable<string> mainAliases, out Texture tex, out string from)
    {
      tex = null; from = null;
      // Aliases are tried in the caller's order and the first one that holds a texture wins, so
      // later aliases are never read once one is found.
      foreach (var alias in mainAliases)
      {
        var t = Get(m, bound, alias);
        if (t == null) continue;
        tex = t; from = alias;
        break;
      }
      var dissolve = Get(m, bound, Dissolve);
      // _DissolveTex replaces a main texture only when that main texture is missing or is a
      // Texture2D in a no-alpha format; with no dissolve texture the main texture stays, even
      // without alpha.
      if (dissolve != null && (tex == null || NoAlpha(m, tex)))
      {
        // The suffix records why the dissolve slot was used, and is tested before tex is
        // overwritten, otherwise it would always read "/noAlpha".
        from = Dissolve + (tex == null ? "/noMain" : "/noAlpha");
        tex = dissolve;
      }
      return tex != null;
    }

    /// <summary>True when the texture is a Texture2D stored in a format without alpha.</summary>
    static bool NoAlpha(Material m, Texture main)
    {
      var texture2D = main as Texture2D;
      // Render textures and other non-2D textures are never treated as lacking alpha, so they are
      // not replaced by the dissolve slot.
      if (texture2D == null) return false;
      try
      {
        if (!_noAlpha.Contains(texture2D.format)) return false;
        ShaderHelperPlugin.Log.LogDebug("[Apply] dissolve for '" + m.name + "': '" + texture2D.name + "' format " + texture2D.format + " / " + texture2D.graphicsFormat);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>The slot's texture, or null when the bound shader does not declare it or it cannot be read.</summary>
    static Texture Get(Material m, Shader bound, string slot)
    {
      // Reading a slot the bound shader does not declare is skipped, so only hidden slots that
      // shader knows about are tried.
      if (bound.FindPropertyIndex(slot) < 0) return null;
      try { return m.GetTexture(slot); }
      catch (Exception) { return null; }
    }
  }
}

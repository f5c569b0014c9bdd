/*
 * Blends a pass's overlay textures into a CPU-side accumulator and uploads it once, all through
 * static state shared between calls. The calls run in order: BeginPass, then Blend for each
 * overlay, then Flush to write the result or Abort to drop it. The accumulator is cleared to
 * transparent black on the first Blend of each pass, so the destination's own texels are not
 * blended under the overlays. Flush then overwrites the destination's texels with the accumulator.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;

namespace ShaderHelper.Apply
{
  /// <summary>
  /// Blends a pass's overlay textures into one accumulator and writes the result into the
  /// destination texture with a single upload.
  ///
  /// Per texel with nonzero overlay alpha a:
  ///   accumulated = layer x a + accumulated x (255 - a), per channel, rounded,
  /// with rgb blended in linear space when the project uses the linear colour space.
  /// </summary>
  internal static class OverlayCompose
  {
    /// <summary>
    /// Holds one texel per destination texel; it is reused across passes and only grows.
    /// </summary>
    static Color32[] _accum;
    static bool _seeded;
    static bool _dirty, _active;
    static Texture2D _dest;
    static int _overlays, _pixels;

    /// <summary>Gamma-to-linear value for each 8-bit channel value.</summary>
    static float[] _gammaToLinear;
    static bool _linear;

    internal static bool PassActive { get { return _active; } }
    internal static bool Dirty { get { return _dirty; } }

    internal static void BeginPass()
    {
      _active = true;
      _seeded = _dirty = false;
      _overlays = _pixels = 0;
      _dest = null;
      _timer.Reset();
      _timer.Start();
    }

    internal static void Abort()
    {
      _active = false;
      _dest = null;
    }

    /// <summary>
    /// Blends one overlay's texels over those already accumulated for the destination.
    /// Returns null on success, otherwise why the overlay was refused.
    /// </summary>
    internal static string Blend(Texture2D layer, Texture2D dest)
    {
      if ((object)layer == (object)dest) return "overlay source and destination are the same texture";
      if (layer.format != TextureFormat.RGBA32 || dest.format != TextureFormat.RGBA32)
        return "format layer=" + layer.format + " dest=" + dest.format + ", expected RGBA32";
      if (layer.width != dest.width || layer.height != dest.height)
        return "size " + layer.width + "x" + layer.height + " vs " + dest.width + "x" + dest.height;
      if (layer.mipmapCount != 1 || dest.mipmapCount != 1)
        return "mips layer=" + layer.mipmapCount + " dest=" + dest.mipmapCount + ", expected 1";
      // The accumulator belongs to one destination, so a pass cannot mix textures.
      if (_dest != null && _dest != dest) return "a second destination texture in one redraw";
      if (!layer.isReadable || !dest.isReadable)
        return "not CPU-readable (layer=" + layer.isReadable + " dest=" + dest.isReadable + ")";
      EnsureColorSpace();
      int n = dest.width * dest.height;
      var src = layer.GetRawTextureData<Color32>();
      // The raw view can be shorter than width x height, so it is checked before indexing.
      if (src.Length < n) return "overlay raw view " + src.Length + " < " + n;
      if (_accum == null || _accum.Length < n) _accum = new Color32[n];
      // Clears only the first n texels and only once per pass, so later overlays stack on earlier
      // ones.
      if (!_seeded) { Array.Clear(_accum, 0, n); _seeded = true; }
      for (int i = 0; i < n; i++)
      {
        Color32 o = src[i];
        // Texels with zero alpha leave the accumulator unchanged and are not counted in _pixels.
        if (o.a == 0) continue;
        Color32 prev = _accum[i];
        int alpha = o.a, inv = 255 - alpha;
        // The layer's alpha is weighted by itself, and adding 127 rounds the integer division.
        // Example: layer a=128 over prev a=0 gives (16384+127)/255 = 64.
        byte outAlpha = (byte)((o.a * alpha + prev.a * inv + 127) / 255);
        if (_linear)
        {
          float la = alpha / 255f, ia = 1f - la;
          _accum[i] = new Color32(
            Encode(_gammaToLinear[o.r] * la + _gammaToLinear[prev.r] * ia),
            Encode(_gammaToLinear[o.g] * la + _gammaToLinear[prev.g] * ia),
            Encode(_gammaToLinear[o.b] * la + _gammaToLinear[prev.b] * ia),
            outAlpha);
        }
        else
        {
          // Example: r=200, alpha 128, prev r=0 gives (25600+127)/255 = 100.
          _accum[i] = new Color32((byte)((o.r * alpha + prev.r * inv + 127) / 255), (byte)((o.g * alpha + prev.g * inv + 127) / 255),
            (byte)((o.b * alpha + prev.b * inv + 127) / 255), outAlpha);
        }
        _pixels++;
      }
      _dest = dest;
      _dirty = true;
      _overlays++;
      return null;
    }

    internal static string Flush()
    {
      try
      {
        // Returns null without uploading when no overlay was blended in this pass.
        if (!_dirty || _dest == null || _accum == null) return null;
        int n = _dest.width * _dest.height;
        var dst = _dest.GetRawTextureData<Color32>();
        if (dst.Length < n)
        {
          ShaderHelperPlugin.Log.LogWarning("[Overlay] destination raw view " + dst.Length + " < " + n + ": this redraw is not uploaded (overlays missing until the next).");
          return null;
        }
        NativeArray<Color32>.Copy(_accum, 0, dst, 0, n);
        // Uploads without regenerating mipmaps and keeps the texture CPU-readable for the next
        // pass.
        _dest.Apply(false, false);
        _timer.Stop();
        return _overlays + " overlay(s), " + _pixels + " px blended, one upload, " + _timer.ElapsedMilliseconds + " ms";
      }
      finally
      {
        // Ends the pass even on an early return or an exception, so PassActive does not stay true.
        _active = false;
        _dest = null;
      }
    }

    static void EnsureColorSpace()
    {
      // The table and the colour-space flag are set on the first Blend and kept from then on.
      if (_gammaToLinear != null) return;
      var table = new float[256];
      for (int i = 0; i < 256; i++) table[i] = Mathf.GammaToLinearSpace(i / 255f);
      _linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
      _gammaToLinear = table;
      ShaderHelperPlugin.Log.LogInfo("[Overlay] colour space " + QualitySettings.activeColorSpace
        + ": rgb blended " + (_linear ? "in linear space, as the shader would" : "in gamma space") + ".");
    }

    static byte Encode(float linear)
    {
      // Clamped to a byte, since blended linear values are converted back to gamma before storing.
      int v = Mathf.RoundToInt(Mathf.LinearToGammaSpace(linear) * 255f);
      return (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
    }

    static readonly Stopwatch _timer = new Stopwatch();
  }
}

using ShaderHelper.Facts;
using UnityEngine;

namespace ShaderHelper.Apply
{
  /// <summary>
  /// Finds a non-white colour on a particle material to use as its tint, either from the
  /// colour properties the material lists or from colours hidden behind known target shaders.
  /// </summary>
  internal static class ParticleTint
  {
    static readonly string[] _colours = new[] { "_Color", "_BaseColor", "_AlbedoColor", "_FresnelColor" };

    /// <summary>
    /// The first listed colour property, in <see cref="_colours"/> order, whose value is not white.
    /// </summary>
    internal static bool Listed(Material m, string[] vectors, out Color c, out string from)
    {
      c = default(Color); from = null;
      foreach (var property in _colours)
        if (System.Array.IndexOf(vectors, property) >= 0)
        {
          var col = m.GetColor(property);
          // White is skipped because it leaves a tint unchanged; the search moves on to the next
          // listed name.
          if (col == Color.white) continue;
          c = col; from = property;
          return true;
        }
      return false;
    }

    static readonly (string Shader, string Property)[] _probes =
    {
      ("Standard", "_Color"),
      ("Custom/StaticRock", "_FresnelColor")
    };

    /// <summary>
    /// A non-white colour read from a temporary copy of the material bound to one of the probe
    /// shaders, for properties the material itself does not list.
    /// </summary>
    internal static bool Hidden(Material m, out Color c, out string from)
    {
      c = default(Color); from = null;
      foreach (var probe in _probes)
      {
        Target target;
        // Probes whose target shader is not registered or not loaded are skipped, not treated as
        // failures.
        if (!Targets.TryGet(probe.Shader, out target) || target.Shader == null) continue;
        if (target.Shader.FindPropertyIndex(probe.Property) < 0) continue;
        Material mat = null;
        try
        {
          // A copy is rebound so the original material's shader never changes; reading through the
          // copy shows values the original's current shader does not declare.
          mat = new Material(m) { shader = target.Shader };
          var col = mat.GetColor(probe.Property);
          if (col == Color.white) continue;
          c = col; from = "hidden " + probe.Property;
          return true;
        }
        finally
        {
          // The copy is destroyed on every path, including the white-value continue and the early
          // return.
          if (mat != null) Object.Destroy(mat);
        }
      }
      return false;
    }
  }
}

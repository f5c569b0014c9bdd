using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ShaderHelper.Diagnostics;

/// <summary>
/// The property/surface check used by the F8 line and the pass report's examples: which of a material's stored properties a target shader
/// would not read, and the material's colour/keyword surface.
/// </summary>
internal static class PropertyCheck
{
	/// <summary>The <c>_EMISSION</c> local keyword the surface line looks for in both shaders.</summary>
	private const string EmissionKeyword = "_EMISSION";

	/// <summary>What a write lost or kept: texture properties (a lost one is broken), then the vectors that are not texture auxiliaries, the floats and the ints (a missing one reads zero).</summary>
	internal static string Describe(Material m, Shader bound, Shader target)
	{
		// Without a target there is nothing to compare against, so no property is read.
		if (m == null || target == null) return "props: n/a";
		try
		{
			var sb = new StringBuilder();
			var tex = m.GetPropertyNames(MaterialPropertyType.Texture);
			var vec = m.GetPropertyNames(MaterialPropertyType.Vector);
			var flo = m.GetPropertyNames(MaterialPropertyType.Float);
			var ints = m.GetPropertyNames(MaterialPropertyType.Int);
			// The Int type is counted alongside the others; it is checked against the target
			// together with the floats.
			int stored = tex.Length + vec.Length + flo.Length + ints.Length;
			// The bound shader may be unreadable; -1 stands for that and prints as "?".
			int boundN = -1; try { if (bound != null) boundN = bound.GetPropertyCount(); } catch (Exception) { }
			sb.Append($"props: material lists {stored}, bound shader declares {(boundN < 0 ? "?" : boundN.ToString())}");
			var textured = new List<string>();
			// Only textures actually assigned count: an empty slot losing its property costs
			// nothing.
			foreach (string name in tex)
			{
				Texture value = null;
				try { value = m.GetTexture(name); } catch (Exception) { }
				if (value != null) textured.Add(name);
			}
			var lostTex = Missing(textured, target);
			sb.Append($"; textures set {textured.Count}");
			if (textured.Count > 0) sb.Append($" [{Join(textured)}]");
			sb.Append(lostTex.Count == 0 ? ", all read by target" : $", LOST in target [{Join(lostTex)}]");
			// Auxiliary vectors of textures are dropped first so a lost texture is not reported
			// twice, once as a texture and again as its _ST.
			var lostVec = Missing(WithoutTextureAux(vec, tex), target);
			var lostFloat = Missing(flo, target);
			lostFloat.AddRange(Missing(ints, target));
			if (lostVec.Count > 0) sb.Append($"; colors/vectors LOST [{Join(lostVec)}]");
			if (lostFloat.Count > 0) sb.Append($"; floats LOST [{Join(lostFloat)}]");
			// Lost textures do not affect this clause; it speaks only of colours and floats.
			if (lostVec.Count == 0 && lostFloat.Count == 0) sb.Append("; all colors/floats read by target");
			return sb.ToString();
		}
		catch (Exception ex) { return "props: unreadable (" + ex.GetType().Name + ")"; }
	}

	/// <summary>Colour/surface state: the material's keywords, its stored <c>_Color</c> and <c>_EmissionColor</c>, and whether the bound and the target shader
	/// declare the <c>_EMISSION</c> local keyword at all.</summary>
	internal static string Surface(Material m, Shader bound, Shader target)
	{
		if (m == null) return "surface: n/a";
		try
		{
			var sb = new StringBuilder();
			// A null keyword array is treated as empty, printing "kw=[]".
			string[] kw = m.shaderKeywords ?? new string[0];
			sb.Append("kw=[").Append(string.Join(" ", kw)).Append(']');
			var backed = m.GetPropertyNames(MaterialPropertyType.Vector);
			AppendColor(sb, m, backed, "_Color");
			AppendColor(sb, m, backed, "_EmissionColor");
			sb.Append("; _EMISSION declared: bound " + Declares(bound, EmissionKeyword) + ", target " + Declares(target, EmissionKeyword));
			return sb.ToString();
		}
		catch (Exception ex) { return "surface: unreadable (" + ex.GetType().Name + ")"; }
	}

	private static void AppendColor(StringBuilder sb, Material m, string[] storedVectors, string property)
	{
		// A colour is only printed when the material actually stores it, so an absent _Color is
		// skipped rather than shown as a default.
		if (storedVectors == null || Array.IndexOf(storedVectors, property) < 0) return;
		sb.Append(' ').Append(property).Append('=');
		try { var c = m.GetColor(property); sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000},{1:0.000},{2:0.000},{3:0.000})", c.r, c.g, c.b, c.a)); }
		catch (Exception) { sb.Append('?'); }
	}

	private static string Declares(Shader s, string keyword)
	{
		if (s == null) return "n/a";
		// The keyword is searched in the shader's keyword space, so this says whether the shader
		// declares it, not whether the material has it enabled.
		try { var space = s.keywordSpace; return Array.IndexOf(space.keywordNames, keyword) >= 0 ? "yes" : "no"; }
		catch (Exception) { return "?"; }
	}

	/// <summary>Property names the target does not declare (index -1).</summary>
	private static List<string> Missing(IEnumerable<string> names, Shader target)
	{
		var missing = new List<string>();
		// Every name is checked against the target with FindPropertyIndex; an empty input gives an
		// empty list.
		foreach (string p in names) if (target.FindPropertyIndex(p) < 0) missing.Add(p);
		return missing;
	}

	/// <summary>Removes the per-texture auxiliaries (<c>_ST</c>, <c>_TexelSize</c>, <c>_HDR</c>) from a vector list: they are the texture properties the caller already reports, so naming them again would only double-count.</summary>
	private static List<string> WithoutTextureAux(string[] vectors, string[] textures)
	{
		var aux = new HashSet<string>(StringComparer.Ordinal);
		foreach (string t in textures) { aux.Add(t + "_ST"); aux.Add(t + "_TexelSize"); aux.Add(t + "_HDR"); }
		var kept = new List<string>();
		foreach (string v in vectors) if (!aux.Contains(v)) kept.Add(v);
		return kept;
	}

	/// <summary>The report's property lists joined to one line.</summary>
	private static string Join(List<string> names) => string.Join(" ", names);
}

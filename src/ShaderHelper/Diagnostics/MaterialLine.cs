using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ShaderHelper.Apply;
using ShaderHelper.Decide;
using ShaderHelper.Facts;

namespace ShaderHelper.Diagnostics;

/// <summary>
/// The F8 per-material line: the material's bound shader and queue, what the cache ships for it, the decision and its target,
/// and any note the writer left for it.
/// </summary>
internal static class MaterialLine
{
	/// <summary>The F8 per-material line.</summary>
	internal static string Describe(Material m)
	{
		// A null material yields no line at all, so callers must treat null as "nothing to print",
		// not as an error.
		if (m == null) return null;
		string name; string shader; Shader bound;
		// Reading a destroyed or broken material can throw here; the name and shader are read once
		// and reused below so later steps never touch them again for the same purpose.
		try { name = m.name ?? ""; bound = m.shader; shader = bound == null ? null : bound.name; }
		catch (Exception) { return "'?' unreadable"; }
		if (string.IsNullOrEmpty(shader)) return "'" + name + "' shader unreadable";
		// Materials on the engine's error shader are skipped entirely, matching the pass report,
		// which counts them but leaves them alone.
		if (string.Equals(shader, UnityBuiltIns.ErrorShaderName, StringComparison.Ordinal)) return null;
		string baseName = Names.MaterialBase(name, out bool copy);
		// A row is built on the spot so the F8 line runs through the same decision path as a pass
		// and cannot disagree with it.
		var row = new MaterialRow(m, m.GetInstanceID(), name, baseName, copy, bound, Names.Shader(shader), Names.IsMock(shader));
		bool vanilla = VanillaBaseline.IsVanillaMaterial(baseName);
		var d = Scan.MaterialRows.DecideSafely(in row);
		var sb = new StringBuilder(string.Format("'{0}' {1} {2}: bound '{3}'#{4} q={5}",
			name, vanilla ? "vanilla" : "mod", d.Verdict, shader, bound.GetInstanceID(), m.renderQueue));
		// For a cache-named material the shipped state is shown; when the name has no shipped rows
		// the line falls back to the authored source.
		if (vanilla && ShownRows(baseName, d, out var shown)) sb.Append("; cache ").Append(Shipped(shown));
		else if (d.Source != null) sb.Append("; authored '").Append(d.Source).Append('\'');
		if (d.Target.Shader != null) sb.Append(string.Format("; Valheim's #{0} via {1}", d.Target.InstanceId, d.Target.Tier));
		if (d.Detail != null) sb.Append("; differs: ").Append(d.Detail);
		// The surface check is only shown for mod materials; vanilla ones are described by their
		// shipped row instead.
		if (!vanilla) sb.Append("; ").Append(PropertyCheck.Surface(m, bound, d.Target.Shader));
		if (ShaderWriter.TryGetNote(m.GetInstanceID(), bound.GetInstanceID(), out var note))
			sb.Append("; WRITTEN by ShaderHelper: ").Append(note);
		if (Verdicts.ChangesShaderName(d.Verdict)) sb.Append("; ").Append(PropertyCheck.Describe(m, bound, d.Target.Shader));
		return sb.ToString();
	}

	/// <summary>Which shipped-state rows the F8 line shows: the named one when the handoff named one, else all of them.</summary>
	private static bool ShownRows(string baseName, Decision d, out List<ShippedRow> rows)
	{
		// An ambiguous name has rows on more than one shader. Show the row the handoff named, because handing the other shader's numbers
		// here would make the line describe a material that isn't on screen.
		if (VanillaBaseline.IsAmbiguous(baseName) && d.Source != null)
			return VanillaBaseline.TryGetRowsOn(baseName, d.Source, out rows);
		// A non-ambiguous name, or an ambiguous one with no named source, shows every row it has.
		return VanillaBaseline.TryGetRows(baseName, out rows);
	}

	/// <summary>One shipped row, in the same terms the file uses.
	/// <c>(+N more shipped state(s))</c> when the name has several: F8 names a material, not a state, and which state was bound is a mystery without the others.</summary>
	private static string Shipped(List<ShippedRow> rows)
	{
		// The caller only gets here when rows were found, so the first row exists; it is the one
		// described in full.
		var r = rows[0];
		// A negative queue means the shipped state left the queue at the shader's default.
		var sb = new StringBuilder($"'{r.Shader}' from {r.Source} q={(r.Queue >= 0 ? r.Queue.ToString() : "default")} kw=[{string.Join(" ", r.Keywords)}]");
		// Invariant culture keeps the decimal point stable whatever the player's locale, e.g. 0.5
		// prints as "0.5", never "0,5".
		foreach (var kv in r.Blend) sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
		if (rows.Count > 1) sb.Append($" (+{rows.Count - 1} more shipped state(s))");
		return sb.ToString();
	}

	/// <summary>After an F5. Logs whether a converted piece's materials are the ones its vanilla prefab wears: a prop that does not is broken content, and one whose set matches is one where its table line is safe.</summary>
	internal static string PrefabCheck(string prefabName, IReadOnlyCollection<string> liveBaseNames)
	{
		if (!VanillaPrefabs.TryGet(prefabName, out var set)) return "not a vanilla prefab";
		var nominal = new SortedSet<string>(StringComparer.Ordinal);
		// Entries are keyed "renderer:baseName", sorted ordinally, so the same prefab always
		// prints the same list.
		foreach (var p in set) foreach (var (renderer, baseName) in p.Materials) nominal.Add(renderer + ":" + baseName);
		var missing = new List<string>();
		foreach (string live in liveBaseNames)
		{
			bool found = false;
			// Matching ignores the renderer: a live name counts as found if any renderer of any
			// variant of the prefab wears it.
			foreach (var p in set) foreach (var (_, baseName) in p.Materials) if (baseName == live) found = true;
			if (!found) missing.Add(live);
		}
		// An empty live list always reports that all equipped materials match.
		return "vanilla prefab, cache materials [" + string.Join("|", nominal) + "]" +
			(missing.Count == 0 ? ", equipped materials all match the cache"
				: ", equipped materials NOT in the cache: " + string.Join(", ", missing));
	}
}

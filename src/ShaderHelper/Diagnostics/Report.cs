using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ShaderHelper.Apply;
using ShaderHelper.Decide;
using ShaderHelper.Facts;

namespace ShaderHelper.Diagnostics;

/// <summary>One pass's tally and examples: counts, conversion groups and example lines per verdict, and which target tier vanilla materials reached.
/// <see cref="Emit"/> writes the pass's log.</summary>
internal sealed class Report
{
	/// <summary>Lines per verdict that are kept as examples.</summary>
	private const int ExamplesPerVerdict = 40;
	/// <summary>Conversion groups per verdict listed in the report.</summary>
	private const int GroupsPerVerdict = 15;

	/// <summary>
	/// Enum order drives the order of counts and verdict sections in the log.
	/// </summary>
	private static readonly Verdict[] All = (Verdict[])Enum.GetValues(typeof(Verdict));

	private readonly Dictionary<Verdict, int> _counts = new Dictionary<Verdict, int>();
	private readonly Dictionary<Verdict, Dictionary<string, int>> _groups = new Dictionary<Verdict, Dictionary<string, int>>();
	private readonly Dictionary<Verdict, List<string>> _examples = new Dictionary<Verdict, List<string>>();
	private readonly Dictionary<int, string> _shapeByShader = new Dictionary<int, string>();
	private readonly Dictionary<TargetTier, int> _vanillaTiers = new Dictionary<TargetTier, int>();
	/// <summary>
	/// Keyed case-insensitively, so a source name differing only in case overwrites the earlier
	/// tier; the last material seen wins.
	/// </summary>
	private readonly Dictionary<string, TargetTier> _fallbackShaders = new Dictionary<string, TargetTier>(StringComparer.OrdinalIgnoreCase);
	private int _rows, _vanillaNamed, _mocks, _errorShader, _unreadable, _gone;

	internal void CountErrorShader() => _errorShader++;
	internal void CountUnreadable() => _unreadable++;
	/// <summary>A material destroyed while the pass held it.</summary>
	internal void CountGone() => _gone++;

	/// <summary>Counts one decided material: mocks, cache-named materials, and which target tier Valheim's own material reached.</summary>
	internal void Record(in MaterialRow row, Decision d)
	{
		_rows++;
		if (VanillaBaseline.IsVanillaMaterial(row.Base)) _vanillaNamed++;
		if (row.BoundIsMock) _mocks++;
		// Every decided row is counted, even for verdicts that are never listed below.
		_counts[d.Verdict] = _counts.TryGetValue(d.Verdict, out int c) ? c + 1 : 1;
		// Which tier reached Valheim's material. Only vanilla materials: anywhere else a tier is just where
		// its cache names happen to live.
		if (d.Target.Shader != null && VanillaBaseline.IsVanillaMaterial(row.Base))
		{
			_vanillaTiers[d.Target.Tier] = _vanillaTiers.TryGetValue(d.Target.Tier, out int n) ? n + 1 : 1;
			// Only vanilla materials whose target came from a tier other than their own source are
			// recorded here as fallbacks.
			if (d.Target.Tier != TargetTier.Source && d.Source != null) _fallbackShaders[d.Source] = d.Target.Tier;
		}
		string key = GroupKey(in row, d);
		if (!_groups.TryGetValue(d.Verdict, out var groups)) _groups[d.Verdict] = groups = new Dictionary<string, int>(StringComparer.Ordinal);
		groups[key] = groups.TryGetValue(key, out int g) ? g + 1 : 1;
		if (!_examples.TryGetValue(d.Verdict, out var ex)) _examples[d.Verdict] = ex = new List<string>();
		// Groups keep counting past the cap; only the example lines stop at forty per verdict.
		if (ex.Count < ExamplesPerVerdict) ex.Add(Describe(in row, d));
	}

	/// <summary>Prints the pass: counts per verdict, the group table, and examples for the verdicts that change or could change something.</summary>
	internal void Emit(string label, int loaded, Scan.Slicer s)
	{
		var log = ShaderHelperPlugin.Log;
		var line = new StringBuilder($"[Eval] {label}: {loaded} loaded material(s); {_rows} decided ({_vanillaNamed} cache-named, " +
			$"{_rows - _vanillaNamed} mod), {_errorShader} on Hidden/InternalErrorShader left alone, {_unreadable} unreadable, " +
			$"{_gone} destroyed mid-pass; {s.WorkMs:F1} ms over {s.Frames} frame(s) (report itself excluded). ");
		foreach (var v in All) if (_counts.TryGetValue(v, out int c)) line.Append($"{v}={c} ");
		log.LogInfo(line.ToString().TrimEnd());
		log.LogInfo(ShaderWriter.Summary());
		log.LogInfo(PropertyCarry.Summary());
		log.LogInfo(CutoffReset.Summary());
		log.LogInfo(VertexWarpReset.Summary());
		log.LogInfo($"[Eval] {ParticleBlend.Summary()}");
		log.LogInfo($"[Eval] {VanillaCopyTest.Summary()}");
		log.LogInfo($"[Eval] {Targets.Summary()}");
		log.LogInfo($"[Eval] {ValheimPrefabShaders.Summary()}");
		log.LogInfo("[Eval] vanilla targets by tier: " + string.Join(" ", _vanillaTiers.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}={kv.Value}")) +
			(_fallbackShaders.Count > 0
				? "; not from their own source (fallback tier): " + string.Join(", ", _fallbackShaders.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}({kv.Value})"))
				: ""));
		log.LogInfo($"[Eval] {EquipmentMaterials.Summary()}; {PieceMaterials.Summary()}; {RendererKinds.Summary()}");
		log.LogInfo(string.Format("[Eval] authored: {0} mod material name(s) seen on two shaders; {1} material(s) bound to a JVLmock_ shader.",
			AuthoredShader.AmbiguousNameCount, _mocks));
		log.LogInfo($"[Eval] {CopySource.Summary()}");
		foreach (string ex in CopySource.Examples) log.LogInfo($"[Eval]   copy source texture name differs: {ex}");
		foreach (var v in All)
		{
			// Valheim and AlreadyCorrect change nothing: counted above, not listed.
			if (v == Verdict.Valheim || v == Verdict.AlreadyCorrect) continue;
			if (!_groups.TryGetValue(v, out var groups)) continue;
			// Groups are sorted by count, ties by key ordinally, so equal runs print in a stable
			// order; only the top fifteen are listed, while the header still gives the full group
			// count.
			var top = groups.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
				.Take(GroupsPerVerdict).Select(kv => $"{kv.Key} x{kv.Value}");
			log.LogInfo($"[Eval] {v} ({groups.Count} group(s)): {string.Join("; ", top)}");
			// A verdict that changes nothing keeps its per-material examples at Debug; the others go out at Info.
			var level = Listed(v) ? BepInEx.Logging.LogLevel.Info : BepInEx.Logging.LogLevel.Debug;
			// Every verdict that has groups also has an examples list, since Record creates both
			// together.
			foreach (string ex in _examples[v]) log.Log(level, $"[Eval]   {v}: {ex}");
		}
	}

	/// <summary>Whether a verdict can change something — the ones the change-list and the <c>F8</c> reports are about.</summary>
	private static bool Listed(Verdict v)
	{
		if (Verdicts.WouldWrite(v)) return true;
		return v == Verdict.Discrepancy || v == Verdict.KindConflict ||
			v == Verdict.TargetRefused || v == Verdict.CaseAllowed || v == Verdict.VanillaAltered;
	}

	private string GroupKey(in MaterialRow row, Decision d)
	{
		switch (d.Verdict)
		{
			// A missing detail groups under "?" so all such rows still fall into one bucket.
			case Verdict.VanillaAltered: return d.Detail ?? "?";
			case Verdict.CaseAllowed:
			case Verdict.Discrepancy: return row.Base + ": cache '" + d.Source + "' bound '" + d.Bound + "'";
			case Verdict.Ambiguous:
			case Verdict.VanillaUnpaired: return row.Base;
			case Verdict.AuthoredUnknown:
			case Verdict.AmbiguousName: return "bound '" + d.Bound + "'";
			case Verdict.CopyChanged: return d.Source + " -> " + d.Bound;
			// One group per conversion rather than per destination, so examples and group rows show source and target together.
			case Verdict.EquipmentPieceToCreature: return d.Source + " -> Custom/Creature";
			// Same rule, with the bound shader's shape added.
			case Verdict.MeshFallbackCreature: return d.Source + " -> Custom/Creature (bound " + Shape(in row) + ")";
			case Verdict.MeshFallbackPiece: return d.Source + " -> Custom/Piece (bound " + Shape(in row) + ")";
			case Verdict.ParticlePairRebind:
			case Verdict.ParticleDefault:
			case Verdict.PropertyMatchRebind: return d.Source + " -> " + TargetName(d);
			// The detail names the defeat, so each defeat gets its own group.
			case Verdict.SameNameRebind: return d.Detail + ": " + d.Source;
			case Verdict.VanillaPairRebind: return row.Base + ": '" + d.Bound + "' -> '" + d.Source + "'";
			// With no source, the row is grouped by its bound shader name instead.
			default: return d.Source ?? "bound '" + d.Bound + "'";
		}
	}

	private string Describe(in MaterialRow row, Decision d)
	{
		var sb = new StringBuilder("'" + row.Name + "' src='" + (d.Source ?? "?") + "' bound='" + (d.Bound ?? "?") + "'");
		if (row.BoundIsMock) sb.Append(" (JVLmock_)");
		// The kind of renderer the material was seen on.
		sb.Append($" kind={RendererKinds.Get(row.Id)}");
		if (d.Detail != null) sb.Append(" differs: " + d.Detail);
		// Whether this is an equipment material and whether it is a piece material.
		if (EquipmentMaterials.Contains(row.Id, row.Base, row.Copy)) sb.Append(" equipment");
		if (PieceMaterials.Contains(row.Id, row.Base, row.Copy)) sb.Append(" piece");
		if (d.Target.Shader != null)
		{
			string tName;
			try { tName = d.Target.Shader.name; } catch (Exception) { tName = "?"; }
			int boundId = 0;
			// An unreadable bound shader prints id 0 rather than failing the whole line.
			try { boundId = row.Bound.GetInstanceID(); } catch (Exception) { }
			sb.Append($" boundId={boundId} -> '{tName}'#{d.Target.InstanceId} tier={d.Target.Tier} rivals={d.Target.RivalCount}");
		}
		// Which mesh shape the fallback rebind assumed, read off the bound shader whenever one of the two fallback verdicts names it.
		if (d.Verdict == Verdict.MeshFallbackCreature || d.Verdict == Verdict.MeshFallbackPiece) sb.Append(" bound-shape=" + Shape(in row));
		if (Verdicts.ChangesShaderName(d.Verdict)) sb.Append(" " + PropertyCheck.Describe(row.Mat, row.Bound, d.Target.Shader));
		return sb.ToString();
	}

	private static string TargetName(Decision d)
	{
		try { return d.Target.Shader != null ? d.Target.Shader.name : "?"; }
		catch (Exception) { return "?"; }
	}

	/// <summary>Structural read of <c>row.Bound</c>, memoized per shader instance.</summary>
	private string Shape(in MaterialRow row)
	{
		// Reading the id can throw when the bound shader is gone; that is reported as "unread" and
		// not memoized.
		int key;
		try { key = row.Bound.GetInstanceID(); }
		catch (Exception) { return "unread"; }
		if (_shapeByShader.TryGetValue(key, out string cached)) return cached;
		ShaderShape shape = ShaderStructure.Read(row.Bound);
		// Without a known placeholder to compare against, every shape reads "unread" rather than
		// guessing "intact".
		string label = !ShaderStructure.PlaceholderKnown || !ShaderStructure.IsReadable(shape) ? "unread"
			: ShaderStructure.Equal(shape, ShaderStructure.Placeholder) ? "placeholder-shaped" : "intact";
		// The label is stored per shader instance, so each shader is read structurally once per
		// report.
		_shapeByShader[key] = label;
		return label;
	}
}

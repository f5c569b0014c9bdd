using System;

namespace ShaderHelper.Decide;

/// <summary>
/// One <c>(material, cache shader, runtime shader)</c> case and what the standard decided for it. The same conversion reaches the same answer
/// from every scene the row appears in, so the decision is a property of the case.
/// </summary>
internal readonly struct Case
{
	/// <summary>Runtime material name.</summary>
	internal readonly string Material;
	/// <summary>Shader name the cache authored.</summary>
	internal readonly string CacheShader;
	/// <summary>Shader name the game recorded at this point.</summary>
	internal readonly string RuntimeShader;
	/// <summary>The standard's decision.</summary>
	internal readonly CaseDecision Decision;

	internal Case(string material, string cacheShader, string runtimeShader, CaseDecision decision)
	{
		Material = material;
		CacheShader = cacheShader;
		RuntimeShader = runtimeShader;
		Decision = decision;
	}
}

/// <summary>
/// The list of decided cases. None are decided yet.
/// </summary>
internal static class Cases
{
	/// <summary>
	/// An empty array keeps TryGet always false until cases are added here.
	/// </summary>
	private static readonly Case[] _decided = Array.Empty<Case>();

	/// <summary>True, with the decision, when the case has been decided. Shader names compare case-insensitively.</summary>
	internal static bool TryGet(string material, string cacheShader, string runtimeShader, out Case found)
	{
		foreach (var c in _decided)
		{
			// The material name must match exactly, while both shader names ignore case; cases are
			// checked in array order and the first match wins.
			if (string.Equals(c.Material, material, StringComparison.Ordinal) &&
				string.Equals(c.CacheShader, cacheShader, StringComparison.OrdinalIgnoreCase) &&
				string.Equals(c.RuntimeShader, runtimeShader, StringComparison.OrdinalIgnoreCase)) { found = c; return true; }
		}
		// On a miss the out value is the default case, with every name null.
		found = default(Case);
		return false;
	}
}

namespace ShaderHelper.Decide;

/// <summary>One material as a pass sees it: the object, its names, and the shader bound to it.</summary>
internal readonly struct MaterialRow
{
	/// <summary>The material object.</summary>
	internal readonly UnityEngine.Material Mat;
	/// <summary>Cached instance ID of the material.</summary>
	internal readonly int Id;
	/// <summary>Material name as set in the world.</summary>
	internal readonly string Name;
	/// <summary>Baseline material name.</summary>
	internal readonly string Base;
	/// <summary>Whether the material name marked a copy.</summary>
	internal readonly bool Copy;
	/// <summary>Exact shader object bound to the material.</summary>
	internal readonly UnityEngine.Shader Bound;
	/// <summary>Name of the bound shader.</summary>
	internal readonly string BoundName;
	/// <summary>True when the bound shader is a mock.</summary>
	internal readonly bool BoundIsMock;

	/// <summary>Binds a material to its baseline name, bound shader and its name, copy flag, mock flag, and instance ID.</summary>
	internal MaterialRow(UnityEngine.Material mat, int id, string name, string baseName, bool copy,
		UnityEngine.Shader bound, string boundName, bool boundIsMock) =>
		(Mat, Id, Name, Base, Copy, Bound, BoundName, BoundIsMock) = (mat, id, name, baseName, copy, bound, boundName, boundIsMock);
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShaderHelper.Facts;

// The shader each material was authored as, per instance and per base name, so that a copy can be
// resolved by its name.
internal static class AuthoredShader
{
    // Authored shader per material instance, keyed by GetInstanceID, with the base name it was seen under.
    private static readonly Dictionary<int, AuthoredShader.Entry> _byId = new Dictionary<int, AuthoredShader.Entry>();
    // Authored shader per material base name.
    private static readonly Dictionary<string, string> _byName = new Dictionary<string, string>(StringComparer.Ordinal);
    // Base names whose shader was seen under two different names: a copy of such a base cannot have
    // its authored shader pinned by name.
    private static readonly HashSet<string> _ambiguousNames = new HashSet<string>(StringComparer.Ordinal);
    // Assigned shader names by base, then bound shader instance id.
    private static readonly Dictionary<string, Dictionary<int, string>> _assignedByName =
        new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);
    // First-seen shader per material copy.
    private static readonly Dictionary<int, AuthoredShader.Entry> _copyById = new Dictionary<int, AuthoredShader.Entry>();

    private readonly struct Entry
    {
        internal readonly string MaterialName;
        internal readonly string Shader;
        internal Entry(string materialName, string shader) { MaterialName = materialName; Shader = shader; }
    }

    internal static int AmbiguousNameCount => _ambiguousNames.Count;
    internal static bool IsAssigned(string baseName, int shaderId)
        => baseName != null && _assignedByName.TryGetValue(baseName, out var assigned) && assigned.ContainsKey(shaderId);
    internal static bool TryGetAssigned(string baseName, int shaderId, out string authored)
    {
        authored = null;
        return baseName != null && _assignedByName.TryGetValue(baseName, out var assigned) &&
               assigned.TryGetValue(shaderId, out authored);
    }
    /// <summary>
    /// First assignment per shader instance wins; later calls for the same id are ignored.
    /// </summary>
    internal static void NoteAssigned(string baseName, int shaderId, string authored)
    {
        if (baseName == null || string.IsNullOrEmpty(authored)) return;
        if (!_assignedByName.TryGetValue(baseName, out var assigned))
            _assignedByName[baseName] = assigned = new Dictionary<int, string>();
        if (!assigned.ContainsKey(shaderId)) assigned[shaderId] = authored;
    }

    // Records one material's authored shader. A shader this plugin assigned is recorded as the name it
    // was assigned for; a copy records only its own first sight; an original records its instance and
    // its base name, and a base seen under two shader names is marked ambiguous.
    internal static void Capture(int id, string baseName, bool copy, string boundName, int boundShaderId)
    {
        if (string.IsNullOrEmpty(boundName)) return;
        var strongEvidence = copy ? _copyById : _byId;
        // A shader this plugin assigned is recognised by base name and bound shader id, so the
        // name it replaced is recorded, not the placeholder.
        if (baseName != null && _assignedByName.TryGetValue(baseName, out var assigned) &&
            assigned.TryGetValue(boundShaderId, out var assignedName))
        {
            // First sight wins, so later rebinds never overwrite the authored shader.
            if (!strongEvidence.ContainsKey(id)) strongEvidence[id] = new Entry(baseName, assignedName);
            return;
        }

        if (copy)
        {
            // One loaded copy can prove its own original shader, but never publish that as a
            // by-name fact for the base.
            CaptureCopy(id, baseName, boundName);
            return;
        }
        if (!_byId.ContainsKey(id)) _byId[id] = new Entry(baseName, boundName);
        // The shader-name comparison ignores case, so names differing only in case do not make a
        // base ambiguous.
        if (!_byName.TryGetValue(baseName, out var prior)) _byName[baseName] = boundName;
        else if (!string.Equals(prior, boundName, StringComparison.OrdinalIgnoreCase)) _ambiguousNames.Add(baseName);
    }

    private static void CaptureCopy(int id, string baseName, string boundName)
    {
        // A copy's first-seen shader is its authored shader.
        if (baseName == null || _copyById.ContainsKey(id)) return;
        _copyById[id] = new Entry(baseName, boundName);
    }

    // An original resolves only by its own instance. A copy resolves by its base name unless that name
    // is ambiguous or the copy owns its texture, and otherwise by its own first sight.
    internal static AuthoredStatus Get(int id, string baseName, bool copy, out string authored)
    {
        authored = null;
        if (!copy)
        {
            // A stored entry under a different base name means the instance id now belongs to
            // another material, so it counts as unknown.
            if (!_byId.TryGetValue(id, out var original) || !string.Equals(original.MaterialName, baseName, StringComparison.Ordinal))
                return AuthoredStatus.Unknown;
            authored = original.Shader;
            return AuthoredStatus.Known;
        }

        if (_ambiguousNames.Contains(baseName)) return AuthoredStatus.AmbiguousName;
        // A copy that owns its texture is not taken to share the base's shader, so it falls back
        // to its own first sight.
        if (_byName.TryGetValue(baseName, out authored) && !CopySource.OwnTexture(id, baseName)) return AuthoredStatus.Known;
        authored = null;
        if (!_copyById.TryGetValue(id, out var copied) || !string.Equals(copied.MaterialName, baseName, StringComparison.Ordinal))
            return AuthoredStatus.Unknown;
        authored = copied.Shader;
        return AuthoredStatus.Known;
    }

    internal static bool ResolvesByName(string baseName, out string authored)
    {
        authored = null;
        return baseName != null && !_ambiguousNames.Contains(baseName) && _byName.TryGetValue(baseName, out authored);
    }

    internal static bool TryGetCopyFirstSight(int id, string baseName, out string shader)
    {
        shader = null;
        if (!_copyById.TryGetValue(id, out var copied) || !string.Equals(copied.MaterialName, baseName, StringComparison.Ordinal)) return false;
        shader = copied.Shader;
        return true;
    }

    // The bound shader's instance id, 0 when there is none or it cannot be read.
    internal static int ReadBoundId(Material m)
    {
        try { return m != null && m.shader != null ? m.shader.GetInstanceID() : 0; }
        catch (Exception) { return 0; }
    }

    // The bound shader's name, or null when there is none, it cannot be read, or it is Unity's
    // error shader.
    internal static string ReadBound(Material m)
    {
        if (m == null) return null;
        Shader s;
        try { s = m.shader; } catch (Exception) { return null; }
        if (s == null) return null;
        string name;
        try { name = s.name; } catch (Exception) { return null; }
        // The error shader says nothing about the authored shader, so it is treated as no shader.
        if (string.IsNullOrEmpty(name) || string.Equals(name, UnityBuiltIns.ErrorShaderName, StringComparison.Ordinal)) return null;
        return Names.Shader(name);
    }
}

/*
 * Collects the reasons a resolver call reached its action. A single Resolve or ResolveByShaderName
 * call adds exactly one step, so a trace reused across calls accumulates steps.
 */
using System.Collections.Generic;

namespace ShaderHelperForMac.Replacement
{
    /// <summary>
    /// Lightweight reason trace filled by <see cref="ActionResolver.Resolve"/> /
    /// <see cref="ActionResolver.ResolveByShaderName"/> when the caller passes a non-null
    /// instance.
    /// </summary>
    internal sealed class ResolveTrace
    {
        private readonly List<(string reason, ShaderAction action)> _steps = new List<(string reason, ShaderAction action)>();

        public void Add(string reason, ShaderAction action) => _steps.Add((reason, action));

        public IReadOnlyList<(string reason, ShaderAction action)> Steps => _steps;

        public string Format(string indent = "  ")
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _steps.Count; i++)
            {
                var (reason, action) = _steps[i];
                // Steps are numbered from 1, and the action name is padded to 11 characters so the
                // reasons line up in a column.
                sb.Append(indent).Append('[').Append(i + 1).Append("] → ")
                  .Append(action.ToString().PadRight(11)).Append("  ").AppendLine(reason);
            }
            return sb.ToString();
        }
    }
}

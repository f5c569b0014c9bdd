/*
 * Immutable Decider result: the verdict, the source shader name (null when none is paired), the
 * bound shader name, the target (default when there is no rebind) and optional detail text.
 */
using ShaderHelper.Facts;

namespace ShaderHelper.Decide;

/// <summary>Decider's verdict.</summary>
internal readonly struct Decision
{
    internal readonly Verdict Verdict;
    internal readonly string Source;
    internal readonly string Bound;
    internal readonly Target Target;
    internal readonly string Detail;

    internal Decision(Verdict verdict, string source, string bound, Target target, string detail = null)
    {
        Verdict = verdict;
        Source = source;
        Bound = bound;
        Target = target;
        Detail = detail;
    }
}

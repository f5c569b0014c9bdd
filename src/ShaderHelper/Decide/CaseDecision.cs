using ShaderHelper.Facts;

namespace ShaderHelper.Decide
{
    /// <summary>
    /// The case-sensitivity decision for a material whose shader name is a multi-case row.
    /// </summary>
    internal enum CaseDecision
    {
        /// <summary>
        /// Starts at 1, so default(CaseDecision) is 0 and matches no named member.
        /// </summary>
        Allow = 1,
    }
}

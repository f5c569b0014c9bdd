namespace ShaderHelper.Decide
{
    /// <summary>
    /// Backed by int; Allow is 1, so a default of 0 names no member.
    /// </summary>
    internal enum CaseDecision : int
    {
        Allow = 1
    }
}

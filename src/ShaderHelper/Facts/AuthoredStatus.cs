namespace ShaderHelper.Facts
{
    /// <summary>
    /// What this session's fully-read artwork says a shader name is: an
    /// ordinal over the one table, 0 unknown, 1 known, 2 ambiguous.
    /// </summary>
    internal enum AuthoredStatus : int
    {
        /// <summary>
        /// Stored as int: 0 unknown, 1 known, 2 ambiguous, matching the summary.
        /// </summary>
        Unknown,
        Known,
        AmbiguousName
    }
}

namespace ShaderHelper.Facts
{
    /// <summary>
    /// What this session's fully-read artwork says a shader name is: an
    /// ordinal over the one table, 0 unknown, 1 known, 2 ambiguous.
    /// </summary>
    internal enum AuthoredStatus : int
    {
        /// <summary>
        /// Unknown is the default value of an unset field.
        /// </summary>
        Unknown,
        Known,
        AmbiguousName
    }
}

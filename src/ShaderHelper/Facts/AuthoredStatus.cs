namespace ShaderHelper.Facts
{
    internal enum AuthoredStatus
    {
        /// <summary>
        /// Unknown is the default value of an unset field.
        /// </summary>
        Unknown,
        Known,
        AmbiguousName
    }
}

namespace ShaderHelper.Facts
{
    internal enum TargetTier
    {
        /// <summary>
        /// None is the default. Structural is accepted over a bound shader only when that shader is
        /// a placeholder.
        /// </summary>
        None,
        Bundle,
        Engine,
        Structural,
        Source,
        Prefab
    }
}

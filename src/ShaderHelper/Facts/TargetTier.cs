namespace ShaderHelper.Facts
{
    // The tier a target shader resolved from, best first: a shader living
    // in a real bundle, an engine builtin by its own file id, a bundle's
    // structural placeholder, a shader with a source file but no bin
    // payload (load-race only), or a prefab-proven one.
    internal enum TargetTier
    {
        /// <summary>
        /// None is the default. Structural is accepted over a bound shader only when that shader is
        /// a placeholder.
        /// Ordered best first after None; code comparing tiers relies on this order.
        /// </summary>
        None,
        Bundle,
        Engine,
        Structural,
        Source,
        Prefab
    }
}

namespace ShaderHelper.Decide
{
    /// <summary>
    /// One verdict per material instance.
    /// </summary>
    internal enum Verdict : int
    {
        // ---------------- No rebind: the engine keeps this material as its
        // prefab authored it. Each is tallied, nothing written.
        /// <summary>
        /// Summary lists in-scope verdicts in this declaration order. ShaderWriter tests
        /// VanillaNameRebind, VanillaCopy and VanillaPairRebind by member.
        /// </summary>
        Valheim,                    // developer/void lineage; the game was right
        VanillaAltered,             // this session created this shader's bytes
        CaseAllowed,                // case allow-list ('standard'), options on
        VanillaNameRebind,          // parity rule, shapes 1/2: case then authored tier; options off
        Ambiguous,                  // one name read as different shaders within the tier
        VanillaUnpaired,            // 'vanilla/' with no target: nothing proven here
        Discrepancy,                // one name read as several different shaders in one tier
        TargetRefused,              // a tier whose gate refuses, chain not exhausted
        AuthoredUnknown,            // matching elsewhere only: the respecter holds
        AmbiguousName,              // decides-chain verdict vetoed by tag-family cross-check
        PropertyDrift,              // vanilla material on its target whose render state differs from every shipped row
        VanillaNameDrift,           // vanilla material on a same-named twin of a proven target
        VanillaBehaviorProven,      // vanilla material on a same-named twin; the target is unproven, the twin is kept

        // ---------------- Rebinds onto a genuine ordinary shader.
        CopyChanged,                // target is this material's own current shader
        AlreadyCorrect,
        MeshRebind,                 // parity rule, shape 3: authored mesh pipeline

        /// <summary>
        /// These rebinds land on an ordinary shader; whether a verdict writes is decided by
        /// Verdicts.WouldWrite.
        /// </summary>
        EquipmentPieceToCreature,   // gate + force, opaque, own queue restored
        MeshFallbackCreature,       // parity rule, shape 3: mesh fallback
        ParticleRebind,             // Sprites name, mirror fallback
        ParticleUndecided,          // Sprites name, no mirror evidence
        KindConflict,               // _AlphaClip reads the mesh family, the tag the particle
        KindUnknown,                // literal form-feed variants: meaning unproven
        Unreadable,                 // wrapper failed to read indexed fields
        MeshFallbackPiece,          // parity rule, shape 3: fallback at PieceQueue queue

        ParticlePairRebind,             // sprites, asset-bundle target, proofs agree
        ParticleDefault,                // sprites, default target with a source reading
        SameNameRebind,             // (3000,5) same-named, queue < 3000
        AuthoredNameRebind,         // placeholder rebound to its preferred, differently named shader
        PropertyMatchRebind,        // (3000,5) same-named, properties found on an ordinary name
        /// <summary>
        /// The only verdict that copies a Valheim material's properties and queue after the write.
        /// </summary>
        VanillaCopy,                // prefab-proven placeholder copy cut onto a structural target
        ArmorToPlayer,              // Custom/VFX_Armor body wear, Player source
        /// <summary>
        /// After the write, this verdict takes the shipped state rather than having its own queue
        /// restored.
        /// </summary>
        VanillaPairRebind,          // the material's proven twin names the shader, and the target
                                    // is a ShippedRows row
        ImageEffectPassThrough,     // Hidden/BlitCopy* target with a both-proven known source:
                                    // a pass-through shader, rebind changes nothing at the pixel
    }
}

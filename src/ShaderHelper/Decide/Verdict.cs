namespace ShaderHelper.Decide
{
    /// <summary>
    /// One verdict per material instance.
    /// </summary>
    internal enum Verdict
    {
        /// <summary>
        /// Summary lists in-scope verdicts in this declaration order. ShaderWriter tests
        /// VanillaNameRebind, VanillaCopy and VanillaPairRebind by member.
        /// </summary>
        Valheim,
        VanillaAltered,
        CaseAllowed,
        VanillaNameRebind,
        Ambiguous,
        VanillaUnpaired,
        Discrepancy,
        TargetRefused,
        AuthoredUnknown,
        AmbiguousName,
        CopyChanged,
        AlreadyCorrect,
        MeshRebind,
        EquipmentPieceToCreature,
        MeshFallbackCreature,
        ParticleRebind,
        ParticleUndecided,
        KindConflict,
        KindUnknown,
        Unreadable,
        MeshFallbackPiece,
        ParticlePairRebind,
        ParticleDefault,
        SameNameRebind,
        PropertyMatchRebind,
        VanillaCopy,
        ArmorToPlayer,
        VanillaPairRebind,
        ImageEffectPassThrough
    }
}

/*
 * Groups Verdict values for callers. WouldWrite lists the verdicts that rewrite the material, and
 * ChangesShaderName is the subset that also changes the shader name. LandsOpaque covers the three
 * verdicts that Decider only issues with a Custom/Creature or Custom/Piece target. Decider uses
 * WouldWrite to decide whether to keep a mod reading of an ambiguous vanilla name.
 */
namespace ShaderHelper.Decide;

internal static class Verdicts
{
    /// <summary>Verdicts that change the material itself.</summary>
    internal static bool WouldWrite(Verdict v)
    {
        return v == Verdict.VanillaNameRebind
            || v == Verdict.MeshRebind
            || v == Verdict.EquipmentPieceToCreature || v == Verdict.MeshFallbackCreature || v == Verdict.MeshFallbackPiece
            || v == Verdict.ParticleRebind || v == Verdict.ParticlePairRebind || v == Verdict.ParticleDefault
            || v == Verdict.SameNameRebind || v == Verdict.AuthoredNameRebind || v == Verdict.PropertyMatchRebind || v == Verdict.VanillaCopy
            || v == Verdict.ArmorToPlayer || v == Verdict.VanillaPairRebind
            || v == Verdict.ImageEffectPassThrough;
    }

    /// <summary>Verdicts that change the target shader name.</summary>
    internal static bool ChangesShaderName(Verdict v)
    {
        return v == Verdict.EquipmentPieceToCreature || v == Verdict.MeshFallbackCreature || v == Verdict.MeshFallbackPiece
            || v == Verdict.ParticlePairRebind || v == Verdict.ParticleDefault || v == Verdict.AuthoredNameRebind || v == Verdict.PropertyMatchRebind || v == Verdict.ArmorToPlayer
            || v == Verdict.VanillaPairRebind;
    }

    internal static bool LandsOpaque(Verdict v)
    {
        return v == Verdict.EquipmentPieceToCreature || v == Verdict.MeshFallbackCreature || v == Verdict.MeshFallbackPiece;
    }
}

/*
 * Lists the results ShaderWriter.Consider can return for one decision; Summary counts each except
 * NotInScope, which is never tallied.
 */
namespace ShaderHelper.Apply
{
    /// <summary>What happened to one write decision.</summary>
    internal enum WriteOutcome
    {
        NotInScope,
        Written,
        RefusedVanillaName,
        RefusedEquipmentToPiece,
        RefusedNotSameName,
        RefusedTargetTier,
        RefusedBoundIntact,
        RefusedTransparent,
        RefusedGone,
        RefusedChanged,
        Failed
    }
}

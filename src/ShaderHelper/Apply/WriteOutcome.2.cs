namespace ShaderHelper.Apply
{
    // An ordinal per final outcome, order immaterial.
    internal enum WriteOutcome
    {
        /// <summary>
        /// Consider increments one tally per value, and Summary reads them by name.
        /// </summary>
        NotInScope, Written,
        RefusedVanillaName, RefusedEquipmentToPiece, RefusedNotSameName,
        RefusedTargetTier, RefusedBoundIntact, RefusedTransparent,
        RefusedGone, RefusedChanged,
        Failed
    }
}

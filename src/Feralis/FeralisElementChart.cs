/*
 * Maps attacker and defender element types to the damage multiplier that
 * FeralisCombatCalculator.CalculateDamage applies.
 */
namespace SelroFen.Feralis
{
    /// <summary>
    /// Element advantage chart: 1.25 when the attacker has the advantage,
    /// 0.8 when the defender has it and 1 otherwise.
    /// </summary>
    public static class FeralisElementChart
    {
        public const float AdvantageMultiplier = 1.25f;
        public const float DisadvantageMultiplier = 0.8f;

        /// <summary>
        /// Advantage is checked in both directions: Fire against Nature gives 1.25, and Nature
        /// against Fire gives 0.8. Pairs with no listed relation, such as Holy against Fire, give
        /// 1.
        /// </summary>
        public static float GetDamageMultiplier(FeralisElementType attacker, FeralisElementType defender)
        {
            if (attacker == defender) return 1f;
            if (HasAdvantage(attacker, defender)) return AdvantageMultiplier;
            if (HasAdvantage(defender, attacker)) return DisadvantageMultiplier;
            return 1f;
        }

        /// <summary>
        /// Holy and Dark each beat the other, and the attacker check runs first, so either one
        /// attacking the other gets 1.25. Types without an arm have no advantage.
        /// </summary>
        private static bool HasAdvantage(FeralisElementType attacker, FeralisElementType defender) => attacker switch
        {
            FeralisElementType.Fire => defender is FeralisElementType.Nature or FeralisElementType.Ice,
            FeralisElementType.Water => defender is FeralisElementType.Fire or FeralisElementType.Rock,
            FeralisElementType.Nature => defender is FeralisElementType.Water or FeralisElementType.Ground,
            FeralisElementType.Ice => defender is FeralisElementType.Nature or FeralisElementType.Ground,
            FeralisElementType.Holy => defender is FeralisElementType.Dark,
            FeralisElementType.Dark => defender is FeralisElementType.Holy,
            FeralisElementType.Ground => defender is FeralisElementType.Fire or FeralisElementType.Electricity,
            FeralisElementType.Electricity => defender is FeralisElementType.Water or FeralisElementType.Steel,
            FeralisElementType.Rock => defender is FeralisElementType.Ice or FeralisElementType.Electricity,
            FeralisElementType.Steel => defender is FeralisElementType.Ice or FeralisElementType.Rock,
            _ => false
        };
    }
}

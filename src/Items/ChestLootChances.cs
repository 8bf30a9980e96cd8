namespace SelroFen.Items
{
    public static class ChestLootChances
    {
        /// <summary>
        /// Rejects NaN, infinities and values outside 0 to 100.
        /// </summary>
        public static bool IsValid(double percent) =>
            !double.IsNaN(percent) && !double.IsInfinity(percent) && percent >= 0d && percent <= 100d;

        /// <summary>
        /// Evaluates one independent roll. A result percentage is the probability that
        /// <paramref name="unitRoll"/>, sampled as U in [0,1), is less than result/100.
        /// This function has no side effects and does not depend on call order.
        /// </summary>
        public static bool Passes(double percent, double unitRoll) =>
            IsValid(percent) && !double.IsNaN(unitRoll) && !double.IsInfinity(unitRoll)
            && unitRoll >= 0d && unitRoll < 1d
            && (percent == 100d || percent > 0d && unitRoll < percent / 100d);
    }
}

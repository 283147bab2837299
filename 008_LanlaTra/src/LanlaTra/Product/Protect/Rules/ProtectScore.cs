/*
 * Defines impact levels as consecutive ints, each one more than the one before, so ImpactNone is
 * 0, ImpactMedium is 2 and ImpactCritical is 4.
 */
namespace LanlaTra.Product.Protect.Rules
{
    public static class ProtectScore
    {
        public const int ImpactNone = 0;
        public const int ImpactLow = ImpactNone + 1;
        public const int ImpactMedium = ImpactLow + 1;
        public const int ImpactHigh = ImpactMedium + 1;
        public const int ImpactCritical = ImpactHigh + 1;
    }
}

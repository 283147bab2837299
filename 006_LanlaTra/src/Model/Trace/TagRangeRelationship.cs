/*
 * Explicitly numbered relationship kinds for tag ranges; RangeUnknown is zero, so it is the
 * default value.
 */
namespace LanlaTra.Model.Trace
{
    public enum TagRangeRelationship
    {
        RangeUnknown = 0,
        RangeBelow = 1,
        RangeLowspan = 2,
        RangeWithin = 3,
        RangeWithout = 4,
        RangeHighspan = 5,
        RangeAbove = 6,
        RangeEqual = 7,
    }
}

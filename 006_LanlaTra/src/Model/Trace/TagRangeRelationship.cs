namespace LanlaTra.Model.Trace
{
    public enum TagRangeRelationship
    {
        /// <summary>
        /// Zero means the relation was not computed, so a default value never reads as a real
        /// relation.
        /// </summary>
        RANGE_UNKNOWN = 0,
        RANGE_BELOW = 1,
        RANGE_LOWSPAN = 2,
        RANGE_WITHIN = 3,
        RANGE_WITHOUT = 4,
        RANGE_HIGHSPAN = 5,
        RANGE_ABOVE = 6,
        RANGE_EQUAL = 7,
    }
}

using System.Collections.Concurrent;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// A unique Schema/Table/Column and XSS value triad stored in an sql table.
    /// </summary>
    public record StoredValue(
        string Column,
        string Table,
        string Schema,
        string Value)
    {
        /// <summary>
        /// Overrides the record's generated ToString so log output shows a dotted
        /// Schema.Table.Column path; a null schema prints as "&lt;unknown&gt;", while a null table
        /// or column becomes an empty segment.
        /// </summary>
        public override string ToString()
        {
            return $"{Schema ?? "<unknown>"}.{Table}.{Column} (Value: {Value})";
        }
    }
}

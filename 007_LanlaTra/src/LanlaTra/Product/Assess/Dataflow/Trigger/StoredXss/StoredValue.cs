namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// Represents a value we believe was stored in the database based on
    /// sinks observed during execution
    /// </summary>
    public record StoredValue(
        string Column,
        string Table,
        string Schema,
        string Value)
    {
        /// <summary>
        /// Schema may be null; it prints as "&lt;unknown&gt;" so the dotted name keeps three parts.
        /// The value is printed raw without quoting or escaping.
        /// </summary>
        public override string ToString()
        {
            return $"{Schema ?? "<unknown>"}.{Table}.{Column} (Value: {Value})";
        }
    }
}

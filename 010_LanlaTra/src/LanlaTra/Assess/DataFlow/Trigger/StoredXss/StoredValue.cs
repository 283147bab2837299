namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// This is a value which has been stored in the database
    /// </summary>
    /// <param name="Column">The name of the column which was stored into</param>
    /// <param name="Table">The name of the table the column belongs to</param>
    /// <param name="Schema">The name of the schema the table belongs to</param>
    /// <param name="Value">The value which was stored</param>
    public record StoredValue(string Column, string Table, string Schema, string Value)
    {
        /// <inheritdoc />
        public override string ToString()
        {
            // Only Schema falls back to "<unknown>"; a null Table or Column interpolates as empty
            // text. The stored Value is written in full, so a long value gives a long string.
            return $"{Schema ?? "<unknown>"}.{Table}.{Column} (Value: {Value})";
        }
    }
}

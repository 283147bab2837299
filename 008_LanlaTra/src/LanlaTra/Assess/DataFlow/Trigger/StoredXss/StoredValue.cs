/*
 * Holds one value that a query writes, with the column, table and schema it goes into.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

public record StoredValue(string Column, string Table, string Schema, string Value)
{
    public override string ToString() =>
        $"{Schema ?? "<unknown>"}.{Table}.{Column} (Value: {Value})";
}

/*
 * Pairs a column, identified by schema and table, with a string value; a null schema prints as
 * <unknown>.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss;

public record StoredValue(string Column, string Table, string Schema, string Value)
{
    public override string ToString() => $"{Schema ?? "<unknown>"}.{Table}.{Column} (Value: {Value})";
}

/*
 * Record grouping column references with values, usable wherever an IStoredXssSqlConstruct is
 * expected.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
    public record WriteStatementConstruct(IReadOnlyCollection<WriteColumnReference> Columns, IReadOnlyCollection<WriteColumnValue> Values) : IStoredXssSqlConstruct;
}

/*
 * Wraps the column references read by one SQL statement as a stored-XSS SQL construct.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
#nullable enable
    public record ReadStatementConstruct(IReadOnlyCollection<ReadColumnReference> ColumnReferences) : IStoredXssSqlConstruct;
#nullable restore
}

/*
 * Groups the column references gathered for one read statement into a stored-XSS construct.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
	public record ReadStatementConstruct(IReadOnlyCollection<ReadColumnReference> ColumnReferences) : IStoredXssSqlConstruct;
}

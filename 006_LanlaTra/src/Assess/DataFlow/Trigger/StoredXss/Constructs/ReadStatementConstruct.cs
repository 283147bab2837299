/*
 * Record that carries the column references collected from one read statement, as a stored-XSS SQL
 * construct.
 */
using System.Collections.Generic;
using LanlaTra.Antlr;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs
{
    public record ReadStatementConstruct(IReadOnlyCollection<ReadColumnReference> ColumnReferences) : IStoredXssSqlConstruct;
}

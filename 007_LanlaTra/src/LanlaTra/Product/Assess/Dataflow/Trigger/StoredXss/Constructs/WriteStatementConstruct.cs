/*
 * Pairs a write statement's target columns with the values written to them, exposed as a stored
 * XSS SQL construct.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;

public record WriteStatementConstruct(
	IReadOnlyCollection<WriteColumnReference> Columns,
	IReadOnlyCollection<WriteColumnValue> Values)
	: IStoredXssSqlConstruct;

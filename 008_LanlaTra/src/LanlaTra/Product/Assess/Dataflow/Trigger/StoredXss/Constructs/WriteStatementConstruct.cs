/*
 * Bundles a write statement's column references with its indexed values as one stored-XSS SQL
 * construct.
 */
using System.Collections.Generic ;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs ;

public record WriteStatementConstruct( IReadOnlyCollection<WriteColumnReference> Columns ,
                                       IReadOnlyCollection<WriteColumnValue> Values )
  : IStoredXssSqlConstruct
  { }

/*
 * Describes a SQL write statement as the columns it writes and the values written to them, for the
 * stored XSS SQL analysis.
 */
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

public record WriteStatementConstruct(IReadOnlyCollection<WriteColumnReference> Columns,
                                      IReadOnlyCollection<WriteColumnValue> Values) : IStoredXssSqlConstruct;

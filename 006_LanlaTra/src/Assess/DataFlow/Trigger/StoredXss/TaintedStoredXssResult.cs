/*
 * Stored-XSS finding that extends StoredXssResult with the full name of the tainted table and the
 * tainted column.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
	public record TaintedStoredXssResult(
		string ReadSqlText,
		string WriteSqlText,
		DateTimeOffset WriteTimestamp,
		string WriteRequestUrl,
		string TaintedTableFullName,
		string TaintedColumnName
	) : StoredXssResult(
		ReadSqlText,
		WriteSqlText,
		WriteRequestUrl,
		WriteTimestamp
	);
}

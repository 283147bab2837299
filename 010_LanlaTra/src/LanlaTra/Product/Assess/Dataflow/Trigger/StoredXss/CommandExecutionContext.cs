/*
 * Holds the analysis outcome of a command together with the command text and database key that
 * triggered it.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;

public record CommandExecutionContext(
	IReadOnlyCollection<AccessedValue> AnalysisOutcome,
	string TriggeringCommandText,
	string TriggeringDatabaseKey);

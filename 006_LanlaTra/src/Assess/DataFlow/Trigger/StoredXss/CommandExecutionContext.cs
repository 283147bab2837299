using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Represents the outcome of an SQL analysis for current tabular
    /// scope (generally, the same time as DbCommand.ExecuteReader is called)
    /// </summary>
    public record CommandExecutionContext(IReadOnlyCollection<AccessedValue> AnalysisOutcome, string TriggeringCommandText, string TriggeringDatabaseKey);
}

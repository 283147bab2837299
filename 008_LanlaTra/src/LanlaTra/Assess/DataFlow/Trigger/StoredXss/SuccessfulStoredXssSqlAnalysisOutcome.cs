using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

/// <summary>
/// A record representing a successful query analysis, including the stored values themselves, the
/// accessed values from the results themselves, and the SQL parsing context.
/// </summary>
/// <param name="StoredValues">A collection of values written in the given query.</param>
/// <param name="AccessedValues">A collection of values read from the database.</param>
/// <param name="ParseContext">The native SQL AST in string form.</param>
public record SuccessfulStoredXssSqlAnalysisOutcome(IReadOnlyCollection<StoredValue> StoredValues,
                                                    IReadOnlyCollection<AccessedValue> AccessedValues,
                                                    string ParseContext)
    : StoredXssSqlAnalysisOutcome;

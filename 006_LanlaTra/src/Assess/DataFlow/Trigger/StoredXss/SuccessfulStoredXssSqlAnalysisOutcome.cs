/*
 * Success outcome carrying the stored and accessed column values gathered from one SQL text.
 */
#nullable enable
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

public record SuccessfulStoredXssSqlAnalysisOutcome(IReadOnlyCollection<StoredValue> StoredValues, IReadOnlyCollection<AccessedValue> AccessedValues) : StoredXssSqlAnalysisOutcome;

/*
 * Tells whether a column holds tainted data. Callers tell the cases apart by the derived type. The
 * tainted case records the SQL text, request URL and time of its source, and the untainted case
 * carries no data.
 */
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

[SuppressMessage("Design", "CA1050:Declare types in namespaces", Justification = "We want this type to be public.")]
public record TaintedColumnResult
{
    /// <summary>
    /// Shared instance, so callers can return the untainted case without creating a new one.
    /// </summary>
    public static NotTaintedColumnResult NotTainted { get; } = new();
}

[SuppressMessage("Design", "CA1050:Declare types in namespaces", Justification = "We want this type to be public.")]
public record IsTaintedColumnResult(string SourceSqlText, string SourceRequestUrl, DateTimeOffset SourceTimestamp) : TaintedColumnResult;

[SuppressMessage("Design", "CA1050:Declare types in namespaces", Justification = "We want this type to be public.")]
public record NotTaintedColumnResult : TaintedColumnResult;

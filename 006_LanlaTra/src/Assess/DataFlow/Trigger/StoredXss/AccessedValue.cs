/*
 * Identifies a column that a read statement accesses, with its position in the result.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

[SuppressMessage("Design", "CA1050:Declare types in namespaces", Justification = "We want this type to be public.")]
public record AccessedValue(string? Column, string? Table, string? Schema, int ColumnIndex);

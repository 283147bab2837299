/*
 * Pairs a literal value with the column, table and schema that a write statement targets.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

[SuppressMessage("Design", "CA1050:Declare types in namespaces", Justification = "We want this type to be public.")]
public record StoredValue(string? Column, string? Table, string? Schema, string Value);

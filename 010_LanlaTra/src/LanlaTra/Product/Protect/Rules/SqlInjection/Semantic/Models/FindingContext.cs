/*
 * Holds a finding's matched text with the start and end positions it covers, and renders both as
 * "(Start..End): Text" for reporting.
 */
using Antlr4.Runtime.Misc;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

public readonly struct FindingContext
{
    public string Text { get; }

    public FindingInterval Interval { get; }

    public FindingContext(string text, FindingInterval interval)
    {
        Text     = text;
        Interval = interval;
    }

    public override string ToString() => $"{Interval}: {Text}";
}

public struct FindingInterval
{
    public long Start { get; }

    public long End { get; }

    public FindingInterval(long start, long end)
    {
        Start = start;
        End   = end;
    }

    /// <summary>
    /// Builds the interval from an ANTLR Interval, taking its a as Start and its b as End.
    /// </summary>
    public FindingInterval(Interval interval)
    {
        Start = interval.a;
        End   = interval.b;
    }

    public override string ToString() => $"({Start}..{End})";
}

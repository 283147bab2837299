using System;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

/// <summary>
/// Record tying a tainted read query to the earlier write query that stored the value, with the
/// write's time, request URL, table and column.
/// </summary>
public record TaintedStoredXssResult : StoredXssResult
{
    /// <summary>
    /// Returns a tainted StoredXSS trigger result.
    /// </summary>
    /// <param name="ReadSqlText">The read-query of this result.</param>
    /// <param name="WriteSqlText">The write-query of this result.</param>
    /// <param name="WriteTimestamp">The timestamp of <paramref name="WriteSqlText"/>'s execution.</param>
    /// <param name="WriteRequestUrl">The web-request URL on the write query.</param>
    /// <param name="TaintedTableFullName">The tainted table name.</param>
    /// <param name="TaintedColumnName">The tainted column name.</param>
    public TaintedStoredXssResult(
        string ReadSqlText,
        string WriteSqlText,
        DateTimeOffset WriteTimestamp,
        string WriteRequestUrl,
        string TaintedTableFullName,
        string TaintedColumnName)
    {
        this.ReadSqlText = ReadSqlText;
        this.WriteSqlText = WriteSqlText;
        this.WriteTimestamp = WriteTimestamp;
        this.WriteRequestUrl = WriteRequestUrl;
        this.TaintedTableFullName = TaintedTableFullName;
        this.TaintedColumnName = TaintedColumnName;
    }

    public string ReadSqlText { get; init; }

    public string WriteSqlText { get; init; }

    public DateTimeOffset WriteTimestamp { get; init; }

    public string WriteRequestUrl { get; init; }

    public string TaintedTableFullName { get; init; }

    public string TaintedColumnName { get; init; }

    /// <summary>
    /// Positional deconstruction in constructor order, so a result can be unpacked into a
    /// six-element tuple; keep the out parameters in step with the constructor if either changes.
    /// </summary>
    public void Deconstruct(
        out string ReadSqlText,
        out string WriteSqlText,
        out DateTimeOffset WriteTimestamp,
        out string WriteRequestUrl,
        out string TaintedTableFullName,
        out string TaintedColumnName)
    {
        ReadSqlText = this.ReadSqlText;
        WriteSqlText = this.WriteSqlText;
        WriteTimestamp = this.WriteTimestamp;
        WriteRequestUrl = this.WriteRequestUrl;
        TaintedTableFullName = this.TaintedTableFullName;
        TaintedColumnName = this.TaintedColumnName;
    }
}

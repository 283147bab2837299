namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects;

/// <summary>
/// Represents the result from visiting a column (typically used for actions that read).
/// </summary>
public record TaintedColumnResult()
{
    /// <summary>
    /// Represents a not tainted result.
    /// </summary>
    public static NotTaintedColumnResult NotTainted { get; } = new();
}

/// <summary>
/// Represents a result where the column was not tainted.
/// </summary>
public record NotTaintedColumnResult() : TaintedColumnResult();
